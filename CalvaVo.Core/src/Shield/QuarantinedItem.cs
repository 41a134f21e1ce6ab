namespace CalvaVo.Core.Shield;

/// <summary>One entry of the quarantine's index.json: what the file was and the hash it must restore to.</summary>
public sealed class QuarantinedItem
{
    public string Id { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public DateTimeOffset TakenUtc { get; set; }
    public string Reason { get; set; } = "";
}
