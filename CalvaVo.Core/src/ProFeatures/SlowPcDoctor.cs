using CalvaVo.Core.Doctor;
using CalvaVo.Core.PerfLab;
using CalvaVo.Core.Startup;

namespace CalvaVo.Core.ProFeatures;

/// <summary>Reads what makes a PC slow and ranks the causes, heaviest first.</summary>
public static class SlowPcDoctor
{
    /// <summary>More enabled startup programs than this slow the sign-in down.</summary>
    public const int StartupLimit = 10;
    /// <summary>Less free memory than this share (percent) means the PC is swapping.</summary>
    public const double MemoryFreePercent = 15;

    /// <summary>Each reading on its own; one that fails stays null.</summary>
    public static SlowInputs Measure()
    {
        var drive = SpaceGuard.SystemDrive();
        int? health = Try(SystemProfileReader.WorstDiskHealth);
        var memory = GC.GetGCMemoryInfo();
        int? startup = Try<int?>(() => StartupManager.Read().Count(e => e.IsEnabled));
        int? crashes = Try<int?>(() => CrashDecoder.Recent(DateTime.Now.AddDays(-30), int.MaxValue).Count);
        return new SlowInputs(drive?.Total, drive?.Free, health,
            memory.TotalAvailableMemoryBytes, memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes,
            startup, crashes);
    }

    /// <summary>
    /// A failing drive weighs most, then a full system drive, recent blue screens, short memory and
    /// a crowded startup; Value is what the cause's text shows (percent free, percent used, a count).
    /// </summary>
    public static IReadOnlyList<SlowCause> Rank(SlowInputs inputs)
    {
        var causes = new List<SlowCause>();
        if (inputs.DiskHealth is >= 1 and var health)
            causes.Add(new SlowCause(SlowCauseKind.DiskFailing, health >= 2 ? 100 : 60, health, SlowFix.None));
        if (inputs.SystemTotal is > 0 and var total && inputs.SystemFree is { } free && SpaceGuard.IsLow(total, free))
        {
            var freePercent = free * 100.0 / total;
            causes.Add(new SlowCause(SlowCauseKind.DiskFull, freePercent < 5 ? 90 : 70, freePercent, SlowFix.Clean));
        }
        if (inputs.RecentCrashes is > 0 and var crashes)
            causes.Add(new SlowCause(SlowCauseKind.Crashes, crashes >= 3 ? 80 : 50, crashes, SlowFix.None));
        if (inputs.MemoryTotal is > 0 and var memory && inputs.MemoryAvailable is { } available
            && available * 100.0 / memory < MemoryFreePercent)
            causes.Add(new SlowCause(SlowCauseKind.Memory, 55, 100 - available * 100.0 / memory, SlowFix.None));
        if (inputs.StartupPrograms is > StartupLimit and var startup)
            causes.Add(new SlowCause(SlowCauseKind.Startup, startup > 2 * StartupLimit ? 50 : 30, startup, SlowFix.Startup));
        return causes.OrderByDescending(c => c.Weight).ToList();
    }

    private static T? Try<T>(Func<T?> read)
    {
        try { return read(); }
        catch { return default; }
    }
}
