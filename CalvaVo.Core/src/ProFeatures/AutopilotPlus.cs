using CalvaVo.Core.History;
using CalvaVo.Core.Scheduling;

namespace CalvaVo.Core.ProFeatures;

/// <summary>Extends the existing scheduled Autopilot (background cleanup) with
/// two opt-in extras: a count of driver updates offered by Windows Update
/// (nothing is installed) and a fresh HTML health report.</summary>
public static class AutopilotPlus
{
    /// <summary>Shared folder for scheduled reports (readable from all accounts,
    /// so "System" runs are findable by desktop users).</summary>
    public static string SharedFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                                                      "CalvaVo");

    /// <summary>Runs the enabled extras after a scheduled background clean.
    /// Returns a one-line summary for History, or null when none are enabled.</summary>
    public static string? RunExtras(ScheduleConfig config, string cleanSummary,
                                    Func<IReadOnlyList<Drivers.AvailableDriverUpdate>>? driverSearch = null,
                                    Func<string, string>? saveReport = null)
    {
        // Returns before anything is logged, so a plain clean leaves no extra history entry.
        if (!config.AutopilotDrivers && !config.AutopilotReport) return null;
        var lines = new List<string> { cleanSummary };
        var ok = true;

        if (config.AutopilotDrivers)
        {
            try
            {
                // A failure in one extra is recorded in the summary and marks the entry as failed
                // without skipping the other extra.
                var drivers = driverSearch ?? (() => Drivers.WindowsUpdateDrivers.Search());
                lines.Add(drivers().Count + " driver updates offered by Windows Update (not installed)");
            }
            catch (Exception ex)
            {
                lines.Add("driver check failed: " + ex.Message);
                ok = false;
            }
        }

        if (config.AutopilotReport)
        {
            try
            {
                var strings = CalvaVo.Core.Localization.Strings.Load(config.ReportLanguage);
                var html = HealthReport.ToHtml(HealthReport.Collect(
                    c => string.Format(strings["feat.slow.c." + c.Kind.ToString().ToLowerInvariant()], c.Value.ToString("0.#"))),
                    k => strings[k]);
                // An empty configured folder falls back to the shared documents folder.
                var folder = config.ReportFolder.Length > 0 ? config.ReportFolder : SharedFolder;
                lines.Add("report saved: " + (saveReport ?? (h => HealthReport.Save(h, folder)))(html));
            }
            catch (Exception ex)
            {
                lines.Add("report failed: " + ex.Message);
                ok = false;
            }
        }

        var note = "Scheduled Autopilot: " + string.Join(" · ", lines);
        ActionHistory.Note(HistoryKind.Clean, note, ok, Reversibility.No,
            "Cleaned files are not kept. Scheduled Autopilot can be switched off in Settings.");
        return note;
    }

    /// <summary>The schedule settings a history entry stores so that a change
    /// can be undone.</summary>
    internal static Dictionary<string, string> Values(ScheduleConfig c) => new()
    {
        ["cadence"] = c.Cadence.ToString(), ["hour"] = c.Hour.ToString(),
        ["drivers"] = c.AutopilotDrivers ? "true" : "false",
        ["report"] = c.AutopilotReport ? "true" : "false",
    };

    public static bool Differs(ScheduleConfig a, ScheduleConfig b)
    {
        var av = Values(a); var bv = Values(b);
        // Only cadence, hour and the two extras are compared, so changes to other settings, such
        // as the report folder or language, are not treated as a difference.
        return av.Any(kv => bv[kv.Key] != kv.Value);
    }

    public static void RecordChange(ScheduleConfig before, ScheduleConfig after)
    {
        // The undo metadata holds the settings from before the change; Apply reads those keys
        // back.
        var metadata = Values(before);
        metadata["action"] = "autopilot.set";
        ActionHistory.Note(HistoryKind.Clean,
            $"Scheduled Autopilot settings: {after.Cadence} at {after.Hour:00}:00, " +
            $"drivers {(after.AutopilotDrivers ? "on" : "off")}, report {(after.AutopilotReport ? "on" : "off")}",
            true, Reversibility.Yes, null, null, Values(before), Values(after), metadata);
    }

    /// <summary>Restores the schedule extras from a stored set of values.</summary>
    public static bool Restore(IReadOnlyDictionary<string, string> undo)
    {
        var config = ScheduleConfig.Load();
        if (!Apply(undo, config)) return false;
        config.Save();
        return true;
    }

    internal static bool Apply(IReadOnlyDictionary<string, string> undo, ScheduleConfig config)
    {
        // A corrupt entry must not clobber the current cadence with defaults.
        if (!Enum.TryParse<ScheduleCadence>(undo.GetValueOrDefault("cadence"), out var cadence)
            || !int.TryParse(undo.GetValueOrDefault("hour"), out var hour))
            return false;
        config.Cadence = cadence;
        config.Hour = hour;
        // Any value other than exactly "true", including a missing key, switches the extra off.
        config.AutopilotDrivers = undo.GetValueOrDefault("drivers") == "true";
        config.AutopilotReport = undo.GetValueOrDefault("report") == "true";
        return true;
    }
}
