namespace CalvaVo.Core.PerfLab;

/// <summary>One game a launcher has installed, as its local library records it.</summary>
/// <param name="Launcher">"Steam" or "Epic Games".</param>
/// <param name="Location">The install folder.</param>
/// <param name="SizeBytes">0 when the launcher did not record a size.</param>
public sealed record InstalledGame(string Name, string Launcher, string Location, long SizeBytes)
{
    /// <summary>The drive letter of the install folder ("D"), the key of SystemProfileReader.DiskMedia;
    /// empty for a path without one.</summary>
    public string Drive => Location.Length >= 2 && Location[1] == ':' ? Location[..1].ToUpperInvariant() : "";

    /// <summary>"HDD" or "SSD" for the drive the game sits on; null when not reported.</summary>
    public string? DriveMedia { get; set; }
}
