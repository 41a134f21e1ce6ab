namespace CalvaVo.Core.History;

/// <summary>One recorded action: what was done, by whom, how it went and how to take it back.</summary>
public sealed class HistoryEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset When { get; set; } = DateTimeOffset.Now;
    public HistoryKind Kind { get; set; }
    /// <summary>"app" or "agent": which process recorded it.</summary>
    public string Origin { get; set; } = "";
    public string Summary { get; set; } = "";
    public HistoryOutcome Outcome { get; set; }
    public Reversibility Reversible { get; set; }
    public string? RevertHint { get; set; }
    public List<string> Details { get; set; } = new();
    public int DetailsOmitted { get; set; }
    public Dictionary<string, string> Before { get; init; } = new();
    public Dictionary<string, string> After { get; set; } = new();
    public List<HistoryEvidence> Evidence { get; init; } = new();
    /// <summary>The undo action ("action" key) and its parameters, read by History → Undo.</summary>
    public Dictionary<string, string> Undo { get; init; } = new();
}

/// <summary>One figure behind an entry, with how it is known.</summary>
public sealed record HistoryEvidence(string Label, string? Value, EvidenceLevel Level, EvidenceSourceKind Source);
