namespace CalvaVo.Core;

/// <summary>What the scanners and the pages need to know about this PC.</summary>
public sealed class MachineProfile
{
    public MachineKind Kind { get; init; }
    public string OsCaption { get; init; } = "";
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public long TotalMemoryBytes { get; init; }
    public IReadOnlyList<DriveProfile> Drives { get; init; } = Array.Empty<DriveProfile>();

    /// <summary>A server only gets advice until the user names the actions explicitly.</summary>
    public bool AdviseOnly { get; internal set; }
}

/// <summary>One fixed drive and its free space.</summary>
public sealed class DriveProfile
{
    public string Letter { get; init; } = "";
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }

    public double FreePercent => TotalBytes > 0 ? FreeBytes * 100.0 / TotalBytes : 0;
    public bool IsCritical => FreePercent < 5;
    public bool IsTight => FreePercent < 15;
}
