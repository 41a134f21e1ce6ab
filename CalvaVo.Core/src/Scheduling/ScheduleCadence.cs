namespace CalvaVo.Core.Scheduling;

/// <summary>How often the user's scheduled scans run.</summary>
public enum ScheduleCadence
{
    /// <summary>
    /// Off is zero, so an unset cadence reads as Off.
    /// </summary>
    Off,
    Daily,
    Weekly,
    Monthly,
}
