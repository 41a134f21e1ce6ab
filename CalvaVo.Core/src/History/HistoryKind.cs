using System.Text.Json.Serialization;

namespace CalvaVo.Core.History;

/// <summary>
/// Kinds of recorded action. Members carry no explicit values, so inserting one renumbers every
/// member after it.
/// </summary>
public enum HistoryKind
{
    Clean,
    DnsChange,
    NetTweak,
    /// <summary>Priority and CPU affinity.</summary>
    Boost,
    DriverInstall,
    StartupChange,
    Uninstall,
    /// <summary>A Shield response.</summary>
    ShieldAction,
    SoftwareInstall,
    /// <summary>Defrag, TRIM, chkdsk.</summary>
    DiskMaintenance,
    /// <summary>An ECO power-plan engagement or release.</summary>
    EcoSnapshot,
}

/// <summary>Whether a recorded action can be undone.</summary>
public enum Reversibility
{
    Yes,
    No,
    Partial,
}

/// <summary>
/// Ok is zero, so an unset outcome reads as success.
/// </summary>
public enum HistoryOutcome { Ok, Partial, Failed }
