namespace CalvaVo.Core.Execution;

public sealed record RemovedItem(string Path, long Bytes);

/// <summary>
/// Filled by one Execute call. In a preview, the counts and Removed describe what would go and
/// nothing is deleted; CrashEvidenceRemoved stays empty.
/// </summary>
public sealed class CleanResult
{
    public long FreedBytes { get; set; }
    public int RemovedCount { get; set; }
    public string? JournalPath { get; set; }
    public bool WasDryRun { get; init; }
    public List<string> Skipped { get; } = new();
    public List<string> Errors { get; } = new();
    public List<RemovedItem> Removed { get; } = new();
    public List<string> Commands { get; } = new();

    /// <summary>Dumps deleted this run keep their own line, so a clean can say how much crash evidence just went.</summary>
    public List<string> CrashEvidenceRemoved { get; } = new();
}
