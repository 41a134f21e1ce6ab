namespace CalvaVo.Core.History;

/// <summary>
/// One record read from the history. Entry is null when the record could not be read;
/// File and Line name where it is, and Problem says what went wrong.
/// </summary>
public sealed record HistoryRecord(HistoryEntry? Entry, string File, int Line, string Problem)
{
    /// <summary>
    /// Readability depends only on Entry; Problem is not consulted.
    /// </summary>
    public bool IsReadable => Entry is not null;
}
