namespace CalvaVo.Core.Scanning;

/// <summary>
/// How much a cleanup should cover. Progressive — see the member docs.
/// </summary>
public enum CleanProfile
{
    /// <summary>The ordinary run: files that are always safe to remove.</summary>
    Quick,
    /// <summary>Everything <see cref="Quick"/> does, and more.</summary>
    Deep,
    /// <summary>
    /// <see cref="Deep"/>, plus traces the user would not want a buyer to see.
    /// </summary>
    BeforeSale,
}
