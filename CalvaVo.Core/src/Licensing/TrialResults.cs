using System.Globalization;
using System.Text.Json;
using CalvaVo.Core.History;

namespace CalvaVo.Core.Licensing;

/// <summary>What a trial week produced, counted from the history: the space freed, the cleanups
/// started here and by the agent, the startup changes, the drivers installed and the undos.</summary>
public sealed record TrialResults(long FreedBytes, int Cleanups, int AutomaticCleanups, int StartupChanges, int DriversInstalled, int Undos)
{
    /// <summary>The free week the licence server hands out.</summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);

    /// <summary>The key an undo entry carries in <see cref="HistoryEntry.After"/>: the id of the entry it took back.</summary>
    public const string UndoneKey = "undone";

    public bool Any => FreedBytes > 0 || Cleanups > 0 || AutomaticCleanups > 0 || StartupChanges > 0 || DriversInstalled > 0 || Undos > 0;

    /// <summary>Counts the entries of the week before <paramref name="expires"/> that did something;
    /// failed ones are left out.</summary>
    public static TrialResults ForTrialEnding(IEnumerable<HistoryEntry> entries, DateTimeOffset expires)
    {
        var week = entries.Where(e => e.When >= expires - TrialLength && e.When <= expires && e.Outcome != HistoryOutcome.Failed).ToList();
        // A clean run carries its "freed" figure; other Clean entries (schedule changes, Autopilot
        // extras) do not, and are not cleanups.
        var cleans = week.Where(e => e.Kind == HistoryKind.Clean && e.Evidence.Any(x => x.Label == "freed")).ToList();
        return new TrialResults(
            cleans.Sum(Freed),
            cleans.Count(e => e.Origin != "agent"),
            cleans.Count(e => e.Origin == "agent"),
            week.Count(e => e.Kind == HistoryKind.StartupChange),
            week.Count(e => e.Kind == HistoryKind.DriverInstall),
            week.Count(e => e.After.ContainsKey(UndoneKey)));
    }

    /// <summary>The exact count from the run's journal; without it, the rounded "freed" size read back.</summary>
    private static long Freed(HistoryEntry entry)
    {
        try
        {
            if (entry.After.TryGetValue("journal", out var journal))
            {
                using var json = JsonDocument.Parse(File.ReadAllText(journal));
                return json.RootElement.GetProperty("FreedBytes").GetInt64();
            }
        }
        catch { /* a journal that is gone or damaged leaves the evidence line */ }

        // RainEngine.FormatSize wrote it: "1.5 GB" in the current culture.
        var parts = entry.Evidence.First(x => x.Label == "freed").Value?.Split(' ');
        if (parts is not { Length: 2 } || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.CurrentCulture, out var value)) return 0;
        var unit = Array.IndexOf(new[] { "B", "KB", "MB", "GB", "TB" }, parts[1]);
        return unit < 0 ? 0 : (long)(value * Math.Pow(1024, unit));
    }
}
