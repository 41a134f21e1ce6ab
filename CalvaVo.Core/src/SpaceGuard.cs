using CalvaVo.Core.Hardware;
using CalvaVo.Core.Knowledge;
using CalvaVo.Core.Scanning;
using CalvaVo.Core.Scheduling;

namespace CalvaVo.Core;

/// <summary>
/// Watches the system drive's free space; when it runs low, cleans the findings the schedule would
/// (safe ones, mild ones too when it includes them) through the engine it is handed, at most once a day.
/// </summary>
public static class SpaceGuard
{
    public static readonly TimeSpan MinInterval = TimeSpan.FromDays(1);
    private static DateTimeOffset? _lastClean;

    /// <summary>Total and free bytes of the Windows drive, or null when it can't be read.</summary>
    public static (long Total, long Free)? SystemDrive()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new DriveInfo(root);
            return drive.IsReady ? (drive.TotalSize, drive.AvailableFreeSpace) : null;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Low by the same rule as the hardware page's capacity warning.</summary>
    public static bool IsLow(long total, long free) =>
        free < HardwareInventory.CapacityWarnFreeBytes || free * 100.0 / total < 100 - HardwareInventory.CapacityWarnUsedPercent;

    /// <summary>A line for the agent's log when it cleaned, or null when space is fine or it cleaned too recently.</summary>
    public static string? RunIfDue(ScheduleConfig schedule, Func<RainEngine> engineFactory, CancellationToken cancellation)
    {
        if (SystemDrive() is not { } drive || drive.Total <= 0 || !IsLow(drive.Total, drive.Free)) return null;
        if (_lastClean is { } last && DateTimeOffset.UtcNow - last < MinInterval) return null;
        _lastClean = DateTimeOffset.UtcNow;
        var engine = engineFactory();
        if (engine.Machine.AdviseOnly) return "space guard: system drive low, but this machine is a server - nothing was cleaned";
        var safe = engine.Scan(cancellation).Findings
            .Where(f => f.Action == ActionKind.DeleteFiles && f.Blocker == null 
                        && (f.Risk == RiskLevel.Safe || (schedule.IncludeMildRisk && f.Risk == RiskLevel.Mild))).ToList();
        if (safe.Count == 0) return $"space guard: system drive low ({RainEngine.FormatSize(drive.Free)} free), nothing safe to clean";
        var result = engine.Execute(safe, false, cancellation);
        return $"space guard: system drive low ({RainEngine.FormatSize(drive.Free)} free), freed {RainEngine.FormatSize(result.FreedBytes)} in {result.RemovedCount} items";
    }
}
