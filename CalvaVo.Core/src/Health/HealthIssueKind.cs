namespace CalvaVo.Core.Health;

/// <summary>The kinds of problem a health check reports.</summary>
public enum HealthIssueKind
{
    /// <summary>
    /// DiskFull is value zero, the default of an unset kind.
    /// </summary>
    DiskFull,
    Cleanable,
    DriverUpdates,
    DevicesWithoutDriver,
    StartupLoad,
    ProtectionOff,
    DriveHealth,
}
