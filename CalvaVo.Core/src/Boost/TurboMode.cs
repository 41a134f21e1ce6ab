namespace CalvaVo.Core.Boost;

using System.IO;
using System.Management;
using System.Text.Json;
using CalvaVo.Core.History;
using CalvaVo.Core.Eco;

/// <summary>
/// Stops the services nobody asked for, for as long as you are playing, and
/// puts back exactly the ones it stopped: it remembers.
/// </summary>
public sealed class TurboMode
{
    /// <summary>
    /// These are Win32_Service short names; exclusions match them case-insensitively.
    /// </summary>
    public static readonly IReadOnlyList<string> Candidates =
    [
        "WSearch", // Windows Search
        "SysMain", // Superfetch
        "DiagTrack", // telemetry
        "WerSvc", // error reporting
        "PcaSvc", // program-compatibility assistant
        "MapsBroker",
        "Fax",
        "RetailDemo",
    ];

    private readonly string _sessionPath;
    private readonly Func<string, bool> _isRunning;
    private readonly Func<string, bool, bool> _setRunning;
    private readonly bool _record;

    public TurboMode(
        string? sessionPath = null,
        Func<string, bool>? isRunning = null,
        Func<string, bool, bool>? setRunning = null,
        bool record = true)
    {
        _record = record;
        _sessionPath = sessionPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CalvaVo",
            "turbo.json");

        _isRunning = isRunning ?? IsRunning;
        _setRunning = setRunning ?? SetRunning;
    }

    /// <summary>
    /// The session file is the only state. If it survives a restart of the tool, Turbo is still on
    /// and Stop can still restore.
    /// </summary>
    public bool IsOn => File.Exists(_sessionPath);

    /// <summary>The ones it stopped; already stopped ones are left alone.</summary>
    public IReadOnlyList<string> Start(IEnumerable<string>? exclusions = null)
    {
        // When Turbo is already on, nothing is stopped again and the recorded list is returned as
        // it is.
        if (IsOn)
        {
            return Paused();
        }

        var skip = new HashSet<string>(exclusions ?? [], StringComparer.OrdinalIgnoreCase);
        // A service whose state cannot be read counts as not running, so it is never stopped.
        var running = Candidates.Where(s => !skip.Contains(s) && _isRunning(s)).ToList();

        // Recorded before the first Stop: dying between them only has to be
        // undone, never lost.
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
        File.WriteAllText(_sessionPath, JsonSerializer.Serialize(running));

        // Turning Turbo on is its own operation: the services it stops do not
        // belong to the repair that preceded it, and a scan opened now must
        // read clean.
        var eco = _record ? EcoLedger.Before() : null;

        // Only what actually stopped is recorded: a service that refused (a
        // policy, or one that vanished) is not this session's to restart.
        var stopped = running.Where(s => _setRunning(s, false)).ToList();
        // This narrows the pre-stop list to the services that really stopped. Until this write, a
        // crash leaves the wider list. Restarting a service that never stopped returns 10, which
        // still counts as success.
        File.WriteAllText(_sessionPath, JsonSerializer.Serialize(stopped));

        if (stopped.Count > 0)
        {
            EcoLedger.AfterSettled(ActionHistory.Default, eco);
        }

        if (_record)
        {
            ActionHistory.Note(
                HistoryKind.Boost,
                $"Turbo Mode on: {stopped.Count} background services paused",
                true,
                Reversibility.Yes,
                "Turn Turbo Mode off, or restart the PC.",
                stopped,
                null,
                null,
                new Dictionary<string, string> { ["action"] = "turbo.stop" });
        }

        return stopped;
    }

    public int Stop()
    {
        if (!IsOn)
        {
            return 0;
        }

        var paused = Paused();
        // Services are restarted before the file is deleted, so a crash here leaves Turbo on and
        // Stop can run again.
        var back = paused.Count(s => _setRunning(s, true));
        File.Delete(_sessionPath);

        if (_record)
        {
            EcoLedger.Ended(ActionHistory.Default);
        }

        if (_record)
        {
            // The entry counts as successful only when every paused service came back.
            ActionHistory.Note(
                HistoryKind.Boost,
                $"Turbo Mode off: {back} of {paused.Count} background services started again",
                back == paused.Count,
                Reversibility.No,
                notes: paused);
        }

        return back;
    }

    /// <summary>
    /// Name to display name, read once for the whole candidate set.
    /// </summary>
    public static IReadOnlyDictionary<string, string> DisplayNames()
    {
        // Every candidate starts out mapped to itself, so a failed or partial WMI query still
        // yields a name for each one.
        var names = Candidates.ToDictionary(n => n, n => n, StringComparer.OrdinalIgnoreCase);

        try
        {
            var query = "SELECT Name, DisplayName FROM Win32_Service WHERE " +
                        string.Join(
                            " OR ",
                            Candidates.Select(n => "Name='" + n + "'"));

            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementBaseObject row in searcher.Get())
            {
                using (row)
                {
                    if (row["Name"] is string name
                        && row["DisplayName"] is string display
                        && display.Length > 0)
                    {
                        names[name] = display;
                    }
                }
            }
        }
        catch
        {
            /* the name is all this is; the service is what matters */
        }

        return names;
    }

    public IReadOnlyList<string> Paused()
    {
        try
        {
            // A missing or unreadable session file reads as nothing paused. Stop then restarts
            // nothing but still deletes the file.
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_sessionPath))
                   ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    private bool IsRunning(string name)
    {
        try
        {
            using var service = new ManagementObject("Win32_Service.Name='" + Escape(name) + "'");
            service.Get();
            // Any WMI failure, including an unknown service name, reads as not running.
            return (string)service["State"] == "Running";
        }
        catch
        {
            return false;
        }
    }

    private bool SetRunning(string name, bool run)
    {
        try
        {
            using var service = new ManagementObject("Win32_Service.Name='" + Escape(name) + "'");

            // 10 is already in the state asked for, which is exactly what is wanted
            var code = Convert.ToInt32(service.InvokeMethod(run ? "StartService" : "StopService", null));

            // Any other return code, or an exception, counts as failure and keeps the service out
            // of the stopped list.
            return code == 0 || code == 10;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslash added before a quote is not doubled again.
    /// </summary>
    private static string Escape(string name) =>
        name.Replace("\\", "\\\\").Replace("'", "\\'");
}
