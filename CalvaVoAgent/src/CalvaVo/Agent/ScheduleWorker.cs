using CalvaVo.Core;
using CalvaVo.Core.History;
using CalvaVo.Core.Knowledge;
using CalvaVo.Core.Licensing;
using CalvaVo.Core.Eco;
using CalvaVo.Core.ProFeatures;
using CalvaVo.Core.Scheduling;
using CalvaVo.Core.Scanning;
using CalvaVo.Core.Shield;
using CalvaVo.Guard;
using Microsoft.Extensions.Hosting;

namespace CalvaVo.Agent;

/// <summary>
/// Wakes up once a minute, asks the schedule whether a cleaning is due,
/// and performs the same safe pipeline scan + execute as the GUI.
/// It is also where the always-on protection is kept running.
/// </summary>
public sealed class ScheduleWorker : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CleanEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan EcoEvery = TimeSpan.FromMinutes(25);
    /// <summary>
    /// MinValue makes the first loop pass run the schedule check straight away.
    /// </summary>
    private DateTimeOffset _lastCleanCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Starting from now rather than MinValue delays the first energy snapshot by a full interval
    /// after start.
    /// </summary>
    private DateTimeOffset _lastEco = DateTimeOffset.UtcNow;
    private readonly string _logPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaVo", "agent.log");
    private ShieldService? _shield;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Log("agent started");
        while (!stoppingToken.IsCancellationRequested)
        {
            // Each part of the loop has its own try so that one failure does not stop the others
            // or end the service.
            try { KeepGuardRunning(); }
            catch (Exception e) { Log("guard tick failed: " + e.Message); }
            try
            {
                // The schedule file is only read every few minutes - it cannot
                // change more often than the settings screen allows - while the
                // guard logic runs on every tick so its catches are all live.
                if (DateTimeOffset.UtcNow - _lastCleanCheck >= CleanEvery)
                {
                    // The stamp is set before the work, so a run that throws is not retried until
                    // the next five-minute window.
                    _lastCleanCheck = DateTimeOffset.UtcNow;
                    RunIfDue(stoppingToken);
                    RunSpaceGuard(stoppingToken);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { Log("tick failed: " + e.Message); }
            try
            {
                if (DateTimeOffset.UtcNow - _lastEco >= EcoEvery)
                {
                    _lastEco = DateTimeOffset.UtcNow;
                    EcoLedger.Sample(ActionHistory.Default);
                }
            }
            catch (Exception e) { Log("eco snapshot failed: " + e.Message); }
            try { await Task.Delay(Tick, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
        // The shield is stopped and disposed only after the loop has ended, and may still be null
        // if the first guard tick failed.
        _shield?.Stop();
        _shield?.Dispose();
        Log("agent stopped");
    }

    /// <summary>Starts the always-on guard when its configuration says so and stops it when it is switched off, so a settings change takes effect without restarting the service.</summary>
    private void KeepGuardRunning()
    {
        ShieldConfig config = ShieldConfig.Load();
        // The service is built once with the first config; later ticks only switch it on or off.
        _shield ??= new ShieldService(config);
        if (config.Enabled && !_shield.Watching)
        {
            _shield.Start();
            Log("guard on");
        }
        else if (!config.Enabled && _shield.Watching)
        {
            _shield.Stop();
            Log("guard off");
        }
    }

    private void RunSpaceGuard(CancellationToken cancellation)
    {
        ScheduleConfig schedule = ScheduleConfig.Load();
        if (!schedule.SpaceGuard) return;
        if (!ProGate.Active(new LicenseService())) return;
        string? result = SpaceGuard.RunIfDue(schedule, () => new RainEngine(), cancellation);
        if (result != null) Log(result);
    }

    private void RunIfDue(CancellationToken cancellation)
    {
        ScheduleConfig schedule = ScheduleConfig.Load();
        if (!schedule.IsDue(DateTimeOffset.Now)) return;

        // The record is loaded once so that the Pro and Plus checks both use the same state.
        LicenseState license = new LicenseService().Load();
        if (!ProGate.Active(license))
        {
            Log("a run was due but this machine is not on Pro - skipped");
            // LastRunUtc is saved even when skipped, so the same due run does not repeat on every
            // check.
            schedule.LastRunUtc = DateTimeOffset.UtcNow;   // record anyway to avoid retry loops
            schedule.Save();
            return;
        }

        RainEngine engine = new();
        // Servers stop before scanning, and the run is still recorded as done.
        if (engine.Machine.AdviseOnly)
        {
            Log("this machine is a server - scheduled cleaning stays advisory, nothing was executed");
            schedule.LastRunUtc = DateTimeOffset.UtcNow;
            schedule.Save();
            return;
        }
        ScanReport scan = engine.Scan(cancellation);
        // Only file deletes with no blocker qualify; mild-risk items are added only when
        // the schedule opts in.
        List<ScanFinding> safe = scan.Findings
            .Where(f => f.Action == ActionKind.DeleteFiles
                        && f.Blocker == null
                        && (f.Risk == RiskLevel.Safe
                            || (schedule.IncludeMildRisk && f.Risk == RiskLevel.Mild)))
            .ToList();
        string summary = "nothing to clean";
        if (safe.Count == 0)
        {
            Log("nothing to do");
        }
        else
        {
            // The false argument is passed through unchanged to Execute for every scheduled run.
            Core.Execution.CleanResult result = engine.Execute(safe, false, cancellation);
            summary = $"cleaned {RainEngine.FormatSize(result.FreedBytes)} in {result.RemovedCount} items";
            Log($"freed {RainEngine.FormatSize(result.FreedBytes)} in {result.RemovedCount} items"
                + (result.Skipped.Count > 0 ? $", skipped {result.Skipped.Count}" : "")
                + (result.JournalPath != null ? ", journal " + result.JournalPath : ""));
        }

        // Pro+ extra - runs every time the schedule fires, even when there
        // was nothing to clean, because driver checks and the drive forecast
        // are about future work rather than this run's cleaning.
        if (ProGate.ActivePlus(license))
        {
            string? extras = AutopilotPlus.RunExtras(schedule, summary);
            if (extras != null) Log(extras);
        }
        schedule.LastRunUtc = DateTimeOffset.UtcNow;
        schedule.Save();
    }

    private void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
        }
        catch { }
    }
}
