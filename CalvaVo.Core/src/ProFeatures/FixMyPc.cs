using CalvaVo.Core.Drivers;
using CalvaVo.Core.Knowledge;
using CalvaVo.Core.Runtimes;
using CalvaVo.Core.Scanning;

namespace CalvaVo.Core.ProFeatures;

/// <summary>What one click of Fix My PC did and found.</summary>
public sealed class FixReport
{
    public bool IsServer { get; init; }
    public long FreedBytes { get; init; }
    public int Removed { get; init; }
    /// <summary>-1 when Windows Update could not be asked.</summary>
    public int DriverUpdates { get; init; }
    public int RuntimesMissing { get; init; }
    public int RecentCrashReports { get; init; }
}

/// <summary>One click: cleans the safe findings, then counts driver updates and missing runtimes (nothing is installed).</summary>
public static class FixMyPc
{
    public static FixReport Run(RainEngine engine)
    {
        if (engine.Machine.AdviseOnly) return new FixReport { IsServer = true };
        var findings = engine.Scan().Findings;
        var safe = findings.Where(f => f.Action == ActionKind.DeleteFiles && f.Blocker == null && f.Risk == RiskLevel.Safe).ToList();
        var result = engine.Execute(safe, dryRun: false);
        // The crash-dump finding carries "crash-evidence:N" when dumps were written recently.
        var crashes = findings.Select(f => f.Notice).OfType<string>().Where(n => n.StartsWith("crash-evidence:"))
            .Sum(n => int.TryParse(n["crash-evidence:".Length..], out var c) ? c : 0);
        int drivers;
        try { drivers = WindowsUpdateDrivers.Search().Count; }
        catch { drivers = -1; }
        int runtimes;
        try { runtimes = GamingEssentials.Check().Count(r => !r.IsInstalled); }
        catch { runtimes = 0; }
        return new FixReport
        {
            FreedBytes = result.FreedBytes, Removed = result.RemovedCount,
            DriverUpdates = drivers, RuntimesMissing = runtimes, RecentCrashReports = crashes,
        };
    }
}
