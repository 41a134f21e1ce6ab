namespace CalvaVo.Core.Knowledge;

/// <summary>The plain-language explanation of one scan item in one language.</summary>
public sealed class KnowledgeEntry
{
    /// <summary>
    /// Every language of one id carries the same risk.
    /// </summary>
    public RiskLevel Risk { get; init; }
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string What { get; init; } = "";
    public string Why { get; init; } = "";
    public string Cost { get; init; } = "";
    public string Caution { get; init; } = "";
}
