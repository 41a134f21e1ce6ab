namespace CalvaVo.Core.Shield;

/// <summary>
/// A hit found during a scan: signature-based or heuristic.
/// </summary>
public sealed class ScanHit
{
    /// <summary>
    /// Required values must be set when the object is created; the optional Detail and Sha256
    /// default to empty strings.
    /// </summary>
    public required string Id { get; init; }
    public required Severity Level { get; init; }
    public required string Path { get; init; }
    public string Detail { get; init; } = "";
    public bool CanQuarantine { get; init; }
    public string Sha256 { get; init; } = "";
}
