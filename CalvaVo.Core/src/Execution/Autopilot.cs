using CalvaVo.Core.Cleaning;
using CalvaVo.Core.Drivers;
using CalvaVo.Core.Runtimes;
using CalvaVo.Core.Scanning;
using CalvaVo.Core.Startup;

namespace CalvaVo.Core.Execution;

/// <summary>One check of an Autopilot run. The id is the step's string key; Detail is shown as it is.</summary>
public sealed record AutopilotStep(string Id, StepState State, string Detail = "");

/// <summary>What an Autopilot run did: its steps in order, and what the clean freed and where it wrote its journal.</summary>
public sealed class AutopilotReport
{
    public IReadOnlyList<AutopilotStep> Steps { get; init; } = [];
    public long FreedBytes { get; init; }
    public string? JournalPath { get; init; }
}

/// <summary>
/// The Autopilot page: scans, checks the system drive, the drivers Windows Update offers, the game
/// runtimes and the startup programs, and with cleanNow cleans the findings the Quick profile takes.
/// A server is only checked.
/// </summary>
public sealed class Autopilot(RainEngine engine)
{
    private const string Scan = "autopilot.step.scan", Space = "autopilot.step.space", Drivers = "autopilot.step.drivers",
        Runtimes = "autopilot.step.runtimes", Startup = "autopilot.step.startup", Clean = "autopilot.step.clean";

    public AutopilotReport Run(bool cleanNow, IProgress<AutopilotStep>? progress)
    {
        var ids = new List<string> { Scan, Space, Drivers, Runtimes, Startup };
        if (cleanNow) ids.Add(Clean);
        // Every step is listed as waiting first, so the page shows the whole run in its order.
        foreach (var id in ids) progress?.Report(new AutopilotStep(id, StepState.Waiting));

        var steps = new List<AutopilotStep>();
        void Step(string id, Func<AutopilotStep> check)
        {
            progress?.Report(new AutopilotStep(id, StepState.Working));
            AutopilotStep step;
            try { step = check(); }
            catch (Exception e) { step = new AutopilotStep(id, StepState.Failed, e.Message); }
            steps.Add(step);
            progress?.Report(step);
        }

        ScanReport? scan = null;
        CleanResult? clean = null;
        Step(Scan, () =>
        {
            scan = engine.Scan();
            return new(Scan, StepState.Done, $"{scan.Findings.Count} findings · {RainEngine.FormatSize(scan.TotalBytes)}");
        });
        Step(Space, () => SpaceGuard.SystemDrive() is { Total: > 0 } drive
            ? new(Space, StepState.Done, $"{RainEngine.FormatSize(drive.Free)} free of {RainEngine.FormatSize(drive.Total)}"
                                         + (SpaceGuard.IsLow(drive.Total, drive.Free) ? " · low" : ""))
            : new(Space, StepState.Skipped, "the system drive can't be read"));
        // Search throws when Windows Update can't be asked: that is a failed check, not "none offered".
        Step(Drivers, () => new(Drivers, StepState.Done, $"{WindowsUpdateDrivers.Search().Count} driver updates offered"));
        Step(Runtimes, () =>
        {
            var missing = GamingEssentials.Check().Where(r => !r.IsInstalled).Select(r => r.Name).ToList();
            return new(Runtimes, StepState.Done, missing.Count == 0 ? "all installed" : "missing: " + string.Join(", ", missing));
        });
        Step(Startup, () => new(Startup, StepState.Done, $"{StartupManager.Read().Count(e => e.IsEnabled)} programs start with Windows"));
        if (cleanNow)
            Step(Clean, () =>
            {
                if (engine.Machine.Kind == MachineKind.Server) return new(Clean, StepState.Skipped, "server: checks only");
                if (scan is null) return new(Clean, StepState.Skipped, "no scan to clean from");
                var safe = scan.Findings.Where(f => f.Action == ActionKind.DeleteFiles && f.Blocker == null
                                                    && CleanProfiles.Selects(CleanProfile.Quick, f)).ToList();
                if (safe.Count == 0) return new(Clean, StepState.Skipped, "nothing safe to clean");
                clean = engine.Execute(safe, dryRun: false);
                var detail = $"{RainEngine.FormatSize(clean.FreedBytes)} freed · {clean.RemovedCount} items";
                if (clean.Skipped.Count > 0) detail += $" · {clean.Skipped.Count} skipped";
                if (clean.Errors.Count > 0) detail += $" · {clean.Errors.Count} errors";
                return new(Clean, clean.Errors.Count > 0 && clean.RemovedCount == 0 ? StepState.Failed : StepState.Done, detail);
            });

        return new AutopilotReport { Steps = steps, FreedBytes = clean?.FreedBytes ?? 0, JournalPath = clean?.JournalPath };
    }
}
