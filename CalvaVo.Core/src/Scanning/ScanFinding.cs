using CalvaVo.Core.Knowledge;

namespace CalvaVo.Core.Scanning;

/// <summary>One path (file or folder) a finding would remove, with its size at scan time.</summary>
public sealed record ScanTarget(string Path, long Bytes, bool IsDirectory);

/// <summary>What a scanner found: what it is (KnowledgeId), what to do about it and how risky that is.</summary>
public sealed class ScanFinding
{
    public string KnowledgeId { get; set; } = "";
    public ActionKind Action { get; set; }
    public RiskLevel Risk { get; set; }
    public long Bytes { get; set; }
    public int ItemCount { get; set; }
    public IReadOnlyList<ScanTarget> Targets { get; set; } = Array.Empty<ScanTarget>();
    /// <summary>The program line a SystemCommand finding runs.</summary>
    public string? Command { get; set; }
    public bool RequiresAdmin { get; set; }
    public bool RecommendedByDefault { get; set; }
    /// <summary>Why the finding may not run now; the executor skips it while this is set.</summary>
    public string? Blocker { get; set; }
    public string? Notice { get; set; }
    public EvidenceTag Evidence { get; set; } = EvidenceTag.None;
}

/// <summary>What a scanner is given: the machine and the cancellation of the whole scan.</summary>
public sealed class ScanContext
{
    public ScanContext(MachineProfile machine, CancellationToken cancellation)
    {
        Machine = machine;
        Cancellation = cancellation;
    }

    public MachineProfile Machine { get; }
    public CancellationToken Cancellation { get; }
}

/// <summary>All findings of one scan.</summary>
public sealed class ScanReport
{
    public ScanReport(IReadOnlyList<ScanFinding> findings) => Findings = findings;

    public IReadOnlyList<ScanFinding> Findings { get; }
    public long TotalBytes => Findings.Sum(f => f.Bytes);
}
