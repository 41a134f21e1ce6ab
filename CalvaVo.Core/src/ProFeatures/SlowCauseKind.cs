namespace CalvaVo.Core.ProFeatures;

/// <summary>Why the machine is slow.</summary>
public enum SlowCauseKind
{
    DiskFailing,
    DiskFull,
    Memory,
    Startup,
    Crashes,
}

/// <summary>What the app can do about a slow cause.</summary>
public enum SlowFix
{
    /// <summary>
    /// None is zero, so an unset fix means nothing to run.
    /// </summary>
    None,
    Clean,
    Startup,
}
