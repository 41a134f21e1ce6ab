using System;

namespace CalvaVo.Core.Rescue;

/// <summary>One driver package already staged in the Windows driver store (`oem*.inf`).</summary>
public sealed class DriverPackage
{
    public required string PublishedName { get; init; }
    public string OriginalName { get; init; } = "";
    public string Provider { get; init; } = "";
    public string Class { get; init; } = "";
    public DateTime? Date { get; init; }
    public string Version { get; init; } = "";

    /// <summary>
    /// A substring match, so any class containing "Net" counts as network, in any casing.
    /// </summary>
    public bool IsNetwork => Class.Contains("Net", StringComparison.OrdinalIgnoreCase);
}

/// <summary>How a rescue install went — or why it could not start at all.</summary>
public sealed class RescueResult
{
    public int Installed { get; set; }
    public int Failed { get; set; }
    public bool RebootRequired { get; set; }

    /// <summary>The local folder a catalog download landed in, when there was one.</summary>
    public string? Folder { get; set; }

    /// <summary>
    /// Lines are only appended; the list itself can never be replaced.
    /// </summary>
    public System.Collections.Generic.List<string> Log { get; } = new();
}
