/*
 * Keeps a running eco saving in the action history without separate state. Accrue, RecordAction
 * and RecordEnd each first rebuild the totals by reading every snapshot entry through Summarize,
 * then may append one new entry built by ToEntry. The latest snapshot carries the totals forward.
 * The latest action not followed by an end marks the open phase, and its before and after readings
 * set the saving rate. Share turns that rate into watt-hours and bytes for the time since the last
 * snapshot. Numbers and times are stored as invariant-culture strings so they parse back
 * unchanged.
 */
using System.Globalization;
using CalvaVo.Core.History;

namespace CalvaVo.Core.Eco;

/// <summary>
/// Writes eco measurements into the action history as snapshot entries, in three roles: the
/// before/after pair around an action, periodic samples that carry the elapsed saving, and the end
/// of a saving phase. Each entry holds the readings, the savings compared by
/// <c>EcoCalculator</c> (`wattsSaved`, `degreesOff`, `wakeupsCalmed`,
/// `bytesPerSecondAvoided`) and the running totals `totWh` and `totBytes`.
/// </summary>
internal static class EcoSnapshots
{
    /// <summary>
    /// Upper bound on the interval Share credits: a two-hour gap since the last snapshot counts as
    /// 30 minutes, so a long pause is not accrued in full at the current rate.
    /// </summary>
    internal static readonly TimeSpan MaxInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Values of the "role" key: Summarize opens a phase on an action entry and closes it on an end
    /// entry, while samples only carry totals forward.
    /// </summary>
    internal const string RoleAction = "action";
    internal const string RoleSample = "sample";
    internal const string RoleEnd = "end";

    /// <summary>
    /// Marks the before reading's keys in an action entry, so the after reading keeps bare keys and
    /// both fit in one flat dictionary.
    /// </summary>
    private const string BeforePrefix = "b.";

    /// <summary>
    /// Round-trip format with invariant culture, so D reads back the same double whatever the
    /// machine's locale.
    /// </summary>
    private static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing key or unparsable text yields null rather than zero, which keeps an absent reading
    /// apart from a measured zero.
    /// </summary>
    private static double? D(IReadOnlyDictionary<string, string> d, string key)
        => d.TryGetValue(key, out string? v)
            && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double p)
                ? p : null;

    /// <summary>
    /// RoundtripKind keeps the offset written by the "O" format.
    /// </summary>
    private static DateTimeOffset? T(IReadOnlyDictionary<string, string> d, string key)
        => d.TryGetValue(key, out string? v)
            && DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                out DateTimeOffset t) ? t : null;

    /// <summary>
    /// Writes only measured fields, so a null value leaves no key and GetReading reads it back as
    /// null; the timestamp is always written.
    /// </summary>
    private static void PutReading(Dictionary<string, string> entry, TelemetryReading v, string prefix)
    {
        void Put(string key, double? value)
        {
            if (value is { } x) entry[prefix + key] = N(x);
        }

        Put("irq", v.InterruptsPerSecond);
        Put("timerMs", v.TimerMs);
        Put("timerDefaultMs", v.DefaultTimerMs);
        Put("acpiK", v.ThermalZoneKelvin);
        Put("driveK", v.DriveKelvin);
        Put("writeBps", v.WriteBytesPerSecond);
        Put("busy", v.BusyShare);
        // GetReading reads "1" as true and any other stored text as false.
        if (v.OnBattery is { } b) entry[prefix + "battery"] = b ? "1" : "0";
        entry[prefix + "at"] = v.At.ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Inverse of PutReading; fallbackAt supplies the time when no timestamp is stored, and
    /// Summarize passes the entry's own When.
    /// </summary>
    private static TelemetryReading GetReading(
        IReadOnlyDictionary<string, string> values, string prefix, DateTimeOffset fallbackAt)
        => new()
        {
            At = T(values, prefix + "at") ?? fallbackAt,
            InterruptsPerSecond = D(values, prefix + "irq"),
            TimerMs = D(values, prefix + "timerMs"),
            DefaultTimerMs = D(values, prefix + "timerDefaultMs"),
            ThermalZoneKelvin = D(values, prefix + "acpiK"),
            DriveKelvin = D(values, prefix + "driveK"),
            WriteBytesPerSecond = D(values, prefix + "writeBps"),
            BusyShare = D(values, prefix + "busy"),
            OnBattery = values.TryGetValue(prefix + "battery", out string? b) ? b == "1" : null,
        };

    /// <summary>
    /// Builds one snapshot from the carried totals plus this entry's share. Example: carried
    /// WattHours 1.5 and wattHours 0.25 give totWh 1.75; a missing carried total counts as 0, and
    /// with no share the carried total is copied unchanged, or left out when both are null.
    /// </summary>
    internal static HistoryEntry ToEntry(
        string role,
        DateTimeOffset at,
        EcoTotals carried,
        TelemetryReading? before = null,
        TelemetryReading? after = null,
        double? wattHours = null,
        double? bytesAvoided = null)
    {
        Dictionary<string, string> d = new() { ["role"] = role };
        void Put(string key, double? value)
        {
            if (value is { } x) d[key] = N(x);
        }

        // Readings and the compared savings are stored only when both readings are given, as
        // RecordAction does; samples and ends carry totals only.
        if (before is not null && after is not null)
        {
            PutReading(d, after, "");
            PutReading(d, before, BeforePrefix);
            // Set when every drive log in the after reading failed; an empty log list sets
            // nothing.
            if (after.DriveLogs.Count > 0 && after.DriveLogs.All(l => !l.Ok)) d["nolog"] = "1";
            EcoComparison c = EcoCalculator.Compare(
                EcoCalculator.Resolve(before), EcoCalculator.Resolve(after));
            Put("wattsSaved", c.WattsSaved.Value);
            Put("degreesOff", c.DegreesOff.Value);
            Put("wakeupsCalmed", c.WakeupsCalmed.Value);
            Put("bytesPerSecondAvoided", c.WriteBytesPerSecondAvoided.Value);
        }

        Put("wh", wattHours);
        Put("bytesAvoided", bytesAvoided);
        double? totWh = wattHours is { } h ? (carried.WattHours ?? 0) + h : carried.WattHours;
        double? totBytes = bytesAvoided is { } b ? (carried.BytesAvoided ?? 0) + b : carried.BytesAvoided;
        Put("totWh", totWh);
        Put("totBytes", totBytes);

        // Only sample entries add one to the count; action and end entries copy the carried count.
        d["n"] = (carried.Samples + (role == RoleSample ? 1 : 0))
            .ToString(CultureInfo.InvariantCulture);
        // The start is carried from snapshot to snapshot; with no earlier snapshot, this entry's
        // time becomes the start.
        d["since"] = (carried.Since ?? at).ToString("O", CultureInfo.InvariantCulture);

        HistoryEntry e = new()
        {
            Kind = HistoryKind.EcoSnapshot,
            When = at,
            Origin = ActionHistory.Origin,
            Summary = role == RoleAction ? "Eco reading around an action"
                : role == RoleEnd ? "Eco saving ended" : "Eco snapshot",
            Reversible = Reversibility.No,
            Outcome = HistoryOutcome.Ok,
            After = d,
        };
        if (after?.InterruptsPerSecond is { } irq)
            e.Evidence.Add(new HistoryEvidence("interrupts/s", N(Math.Round(irq)),
                EvidenceLevel.Direct, EvidenceSourceKind.WindowsApi));
        if (after?.WriteBytesPerSecond is { } wps)
            e.Evidence.Add(new HistoryEvidence("bytes written/s", N(Math.Round(wps)),
                EvidenceLevel.Direct, EvidenceSourceKind.WindowsApi));
        // The thermal zone reading is preferred; the drive temperature is used only when the zone
        // reading is null.
        if ((after?.ThermalZoneKelvin ?? after?.DriveKelvin) is { } zone)
            e.Evidence.Add(new HistoryEvidence("temperature K", N(zone),
                EvidenceLevel.Direct, EvidenceSourceKind.DriverOrFirmware));
        return e;
    }

    /// <summary>
    /// Only eco snapshots holding an "n" key count, in time order. Totals, count, start and last
    /// time come from the latest such entry even with no open phase, while the readings come from
    /// the open action.
    /// </summary>
    internal static EcoTotals Summarize(IEnumerable<HistoryRecord> records, DateTimeOffset bootedAt)
    {
        List<HistoryEntry> ecos = records
            .Select(r => r.Entry)
            .OfType<HistoryEntry>()
            .Where(e => e.Kind == HistoryKind.EcoSnapshot && e.After.ContainsKey("n"))
            .OrderBy(e => e.When)
            .ToList();

        // The open phase: the last action that was not ended afterwards. An action from before
        // this session's boot does not count as open.
        HistoryEntry? action = null;
        foreach (HistoryEntry e in ecos)
        {
            string? role = e.After.GetValueOrDefault("role");
            if (role == RoleAction) action = e;
            else if (role == RoleEnd) action = null;
        }

        if (action is not null && action.When < bootedAt) action = null;

        HistoryEntry? final = ecos.LastOrDefault();
        TelemetryReading? before = action is null ? null : GetReading(action.After, BeforePrefix, action.When);
        TelemetryReading? after = action is null ? null : GetReading(action.After, "", action.When);
        DateTimeOffset? actionAt = action?.When;
        bool nolog = action?.After.ContainsKey("nolog") ?? false;
        DateTimeOffset? since = final is null ? null : T(final.After, "since");
        DateTimeOffset? last = final?.When;
        double? totWh = final is null ? null : D(final.After, "totWh");
        double? totBytes = final is null ? null : D(final.After, "totBytes");
        // The count is parsed as a double and truncated to int; a missing value gives 0.
        int n = final is null ? 0 : (int)(D(final.After, "n") ?? 0);
        return new(before, after, actionAt, nolog, since, last, totWh, totBytes, n);
    }

    /// <summary>The open phase's power and write savings, never below zero; none without an open phase.</summary>
    private static (double? Watts, double? Bps) Rate(EcoTotals t)
    {
        if (!t.Active) return (null, null);
        EcoComparison c = EcoCalculator.Compare(
            EcoCalculator.Resolve(t.Before), EcoCalculator.Resolve(t.After));
        // Negative savings, where the after reading uses more, clamp to zero so an accrued share
        // is never negative.
        double? watts = c.WattsSaved.Value is { } w ? Math.Max(0, w) : null;
        double? bps = c.WriteBytesPerSecondAvoided.Value is { } b ? Math.Max(0, b) : null;
        return (watts, bps);
    }

    /// <summary>
    /// Example: 3 W saved over 20 minutes gives 3 × 1/3 = 1 Wh, and 1000 B/s over the same time
    /// gives 1,200,000 bytes. With no earlier snapshot or a clock that went back, the interval is
    /// zero.
    /// </summary>
    private static (double? WattHours, double? Bytes) Share(EcoTotals t, DateTimeOffset at)
    {
        (double? watts, double? bps) = Rate(t);
        TimeSpan dt = t.LastAt is { } lastAt ? at - lastAt : TimeSpan.Zero;
        if (dt < TimeSpan.Zero) dt = TimeSpan.Zero;
        if (dt > MaxInterval) dt = MaxInterval;
        double? wh = watts is { } w ? w * dt.TotalHours : null;
        double? bytes = bps is { } b ? b * dt.TotalSeconds : null;
        return (wh, bytes);
    }

    /// <summary>
    /// Appends the share of saving elapsed since the last snapshot. No open phase, no line.
    /// </summary>
    internal static bool Accrue(ActionHistory history, DateTimeOffset at, DateTimeOffset bootedAt)
    {
        EcoTotals t = Summarize(history.Read(), bootedAt);
        // Returns false without an open phase, otherwise whatever Append reports.
        if (!t.Active) return false;
        (double? wh, double? bytes) = Share(t, at);
        return history.Append(ToEntry(RoleSample, at, t, wattHours: wh, bytesAvoided: bytes));
    }

    /// <summary>
    /// Credits the open phase's share up to the new action's time, then writes the new action. An
    /// open phase keeps its first before reading, so the saving stays measured against the state
    /// before the first action and only the after reading moves.
    /// </summary>
    internal static void RecordAction(
        ActionHistory history,
        TelemetryReading before,
        TelemetryReading after,
        DateTimeOffset bootedAt)
    {
        EcoTotals t = Summarize(history.Read(), bootedAt);
        (double? wh, double? bytes) = t.Active ? Share(t, after.At) : (null, null);
        history.Append(ToEntry(RoleAction, after.At, t,
            t.Before ?? before, after, wh, bytes));
    }

    /// <summary>
    /// Credits the last share up to at and writes an end entry, after which Summarize finds no open
    /// phase; with no open phase nothing is written.
    /// </summary>
    internal static void RecordEnd(ActionHistory history, DateTimeOffset at, DateTimeOffset bootedAt)
    {
        EcoTotals t = Summarize(history.Read(), bootedAt);
        if (!t.Active) return;
        (double? wh, double? bytes) = Share(t, at);
        history.Append(ToEntry(RoleEnd, at, t, wattHours: wh, bytesAvoided: bytes));
    }
}
