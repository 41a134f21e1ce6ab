using System.Text.Json;

namespace CalvaVo.Core.Scheduling;

/// <summary>
/// The cleaning schedule the Settings page writes and the agent reads, stored machine-wide in
/// ProgramData\CalvaVo\schedule.json beside the other settings.
/// </summary>
public sealed class ScheduleConfig
{
    public ScheduleCadence Cadence { get; set; }
    /// <summary>Hour of the day (0-23) a run is due, in local time.</summary>
    public int Hour { get; set; } = 3;
    public bool IncludeMildRisk { get; set; }
    public DateTimeOffset? LastRunUtc { get; set; }
    public bool SpaceGuard { get; set; }
    public bool AutopilotDrivers { get; set; }
    public bool AutopilotReport { get; set; }
    /// <summary>Empty means the default report folder.</summary>
    public string ReportFolder { get; set; } = "";
    public string ReportLanguage { get; set; } = "en";
    /// <summary>Services Turbo Mode must not pause.</summary>
    public List<string> TurboExclusions { get; set; } = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaVo", "schedule.json");

    /// <summary>A missing or unreadable file gives the defaults (cadence Off).</summary>
    public static ScheduleConfig Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<ScheduleConfig>(File.ReadAllText(FilePath)) ?? new ScheduleConfig()
                : new ScheduleConfig();
        }
        catch { return new ScheduleConfig(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* Best effort, like the other settings files. */ }
    }

    /// <summary>
    /// Due once the hour has come on the day the cadence asks for: the first run on the first day
    /// the hour has passed, later runs a day, a week or a month after the last run's day.
    /// </summary>
    public bool IsDue(DateTimeOffset now) => Slot(now) is { } slot && now >= slot;

    /// <summary>The next time a run is due, never before <paramref name="from"/>; null when Off.</summary>
    public DateTimeOffset? NextRun(DateTimeOffset from)
    {
        if (Slot(from) is not { } slot) return null;
        if (slot >= from) return slot;
        // An overdue or first run is already due (IsDue), so it runs now.
        return from;
    }

    private DateTimeOffset? Slot(DateTimeOffset now)
    {
        if (Cadence == ScheduleCadence.Off) return null;
        if (LastRunUtc is not { } last) return At(now.Date, now.Offset);
        var lastDay = last.ToOffset(now.Offset).Date;
        return At(Cadence switch
        {
            ScheduleCadence.Daily => lastDay.AddDays(1),
            ScheduleCadence.Weekly => lastDay.AddDays(7),
            _ => lastDay.AddMonths(1),
        }, now.Offset);
    }

    private DateTimeOffset At(DateTime day, TimeSpan offset) => new(day.Year, day.Month, day.Day, Math.Clamp(Hour, 0, 23), 0, 0, offset);
}
