namespace CalvaVo.Core.Licensing;

/// <summary>
/// The switches the Pro licensing and entitlement code keys off.
/// </summary>
public static class Pro
{
    /// <summary>
    /// Unlocked does not read ComingSoon; only the license decides.
    /// </summary>
    public const bool ComingSoon = false;

    /// <summary>Whether Pro content is shown at all: decided by the license.</summary>
    public static bool Unlocked(bool licensed) => licensed;
}
