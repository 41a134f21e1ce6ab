/*
 * Tests for the eco ledger. Recording an action writes a before and an after telemetry reading
 * into a temporary action history, which opens a phase. Later samples accrue savings into that
 * phase, and an end record closes it. Summarize folds the history into totals, and Build turns
 * those totals into rows: watts saved, CO2, tree years and bytes avoided. Each row carries the
 * inputs it came from, even when it has no value. EcoCalculator compares two readings directly, so
 * some rows are checked without any history at all.
 */
using CalvaVo.Core;
using CalvaVo.Core.History;
using CalvaVo.Core.Eco;

namespace CalvaVo.Tests;

public sealed class EcoTests
{
    /// <summary>
    /// A fixed UTC instant keeps the accrued durations exact.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Pipeline_runs_on_a_temp_history_and_reports_idle_then_no_data_without_windows()
    {
        using var dir = new TempDir();
        var history = new ActionHistory(dir.Path);

        // With no phase open, Sample returns false.
        Assert.False(EcoLedger.Sample(history));
        var idle = EcoLedger.Run(history);
        Assert.True(idle.Idle);
        Assert.False(idle.WattsSaved.HasValue);
        // An idle report carries only the since and samples inputs on its rows.
        Assert.Equal(["matrix.in.since", "matrix.in.samples"], idle.KgCo2.Inputs.Select(i => i.LabelKey));
        // Record equality: when idle, the tree-years row is the same empty row as the CO2 one.
        Assert.Equal(idle.KgCo2, idle.TreeYears);

        // Before/After open a phase; the sample accrues into it and Ended closes it again.
        Assert.True(EcoLedger.After(history, EcoLedger.Before()));
        Assert.True(EcoLedger.Sample(history));
        var open = EcoLedger.Run(history);
        Assert.False(open.Idle);
        // Off Windows no telemetry can be read, so every row is tagged None yet still lists its
        // inputs.
        if (!OperatingSystem.IsWindows())
        {
            Assert.All(new[] { open.WattsSaved, open.WakeupsCalmed, open.DegreesOff, open.BytesAvoided, open.KgCo2 },
                v => Assert.Equal(EvidenceTag.None, v.Tag));
            // The sample count still shows as text "2" on a row that has no value.
            Assert.Contains(open.BytesAvoided.Inputs, i => i.LabelKey == "matrix.in.samples" && i.Text == "2");
        }
        EcoLedger.Ended(history);
        // After Ended closes the phase, the ledger is idle again.
        Assert.True(EcoLedger.Run(history).Idle);
    }

    [Fact]
    public void History_sync_accrues_the_open_phase_capped_per_interval_and_summarizes_the_totals()
    {
        using var dir = new TempDir();
        var history = new ActionHistory(dir.Path);
        var boot = T0.AddHours(-1);
        // The boot time is an hour before the action, so this phase belongs to the current boot.
        EcoSnapshots.RecordAction(history, new TelemetryReading { At = T0, InterruptsPerSecond = 3000, WriteBytesPerSecond = 5000 },
            new TelemetryReading { At = T0, InterruptsPerSecond = 1000, WriteBytesPerSecond = 1000 }, boot);

        // 2000 interrupts/s fewer at 0.42 mW = 0.84 W; 4000 B/s fewer writes.
        Assert.True(EcoSnapshots.Accrue(history, T0.AddMinutes(15), boot));
        Assert.True(EcoSnapshots.Accrue(history, T0.AddHours(5), boot)); // the gap counts 30 minutes at most
        var t = EcoSnapshots.Summarize(history.Read(), boot);

        Assert.True(t.Active);
        // The first accrual adds 15 minutes, and the 4 h 45 min gap is capped at 30 minutes. That
        // makes 0.75 h, times 0.84 W.
        Assert.Equal(0.84 * 0.75, t.WattHours!.Value, 9);
        // 4000 B/s over 2700 s, which is the same 45 counted minutes.
        Assert.Equal(4000 * 2700.0, t.BytesAvoided!.Value, 3);
        // LastAt is the latest accrual time even though only 30 minutes of that gap counted.
        Assert.Equal((2, T0, T0.AddHours(5)), (t.Samples, t.Since, t.LastAt));
        Assert.Equal(3000, t.Before!.InterruptsPerSecond);

        // An action from before this boot leaves no phase open; an end closes it and keeps the totals.
        Assert.False(EcoSnapshots.Accrue(history, T0.AddHours(6), T0.AddHours(5.5)));
        // The end accrues the remaining 15 minutes from 5 h to 5.25 h, bringing the total to 1.0
        // h.
        EcoSnapshots.RecordEnd(history, T0.AddHours(5.25), boot);
        var ended = EcoSnapshots.Summarize(history.Read(), boot);
        Assert.False(ended.Active);
        Assert.Equal(0.84 * 1.0, ended.WattHours!.Value, 9);
        Assert.False(EcoSnapshots.Accrue(history, T0.AddHours(6), boot));
    }

    [Fact]
    public void Resolver_compares_where_both_sides_read_and_leaves_NoData_with_inputs_where_one_lacks()
    {
        var page = new DriveLogPage(0, 310, 100, 5, 0, 1_000_000, 0, 0, 0);
        var before = EcoCalculator.Resolve(new TelemetryReading
            { InterruptsPerSecond = 2000, ThermalZoneKelvin = 320, WriteBytesPerSecond = 2_000_000 });
        var now = EcoCalculator.Resolve(new TelemetryReading
        {
            InterruptsPerSecond = 500, WriteBytesPerSecond = 1_000_000, TimerMs = 1, DefaultTimerMs = 15.625,
            DriveLogs = [new DriveLogRead(0, page, 0, "ok"), new DriveLogRead(1, null, 5, "open")],
        });

        // 1000/1 ms minus 1000/15.625 ms gives 1000 − 64 = 936 extra wakeups per second.
        Assert.Equal(936, now.TimerExtraWakeups.Value!.Value, 9);
        // Drive 1 returned no log page, and it appears in the inputs as "#1".
        Assert.Contains(now.WearPercentPerByte.Inputs, i => i.LabelKey == "matrix.in.drivenolog" && i.Text == "#1");

        var c = EcoCalculator.Compare(before, now);
        // 2000 − 500 = 1500 fewer interrupts per second.
        Assert.Equal(1500, c.WakeupsCalmed.Value);
        Assert.Equal(["first", "now"], c.WakeupsCalmed.Inputs.Select(i => i.Moment));
        // 1500 × 0.42 mW = 0.63 W.
        Assert.Equal(0.63, c.WattsSaved.Value!.Value, 9);
        Assert.Equal(0.09, c.Bulbs.Value!.Value, 9);
        // The reading drops from 2e6 to 1e6 B/s of writes, so 1e6 B/s is spared over 3600 s. The
        // wear per byte comes from drive 0's page.
        Assert.Equal(1e6 * 3600 * 5 / (1e6 * 512_000), c.WearPercentPerHourSpared.Value!.Value, 12);
        // Only the first reading had a temperature: no value, but its input stays, marked "first".
        Assert.False(c.DegreesOff.HasValue);
        Assert.Equal(("matrix.in.thermalzone", "first"), (c.DegreesOff.Inputs.Single().LabelKey, c.DegreesOff.Inputs.Single().Moment));

        // A capture where one drive returned no log page keeps the other drive's temperature.
        var frame = new RawFrame(0, [], [], null, [], null, null);
        // Drive 0's 310 is kept even though drive 1 gave no page.
        Assert.Equal(310, TelemetryCapture.Transform(frame, frame, [new DriveLogRead(0, page, 0, "ok"), new DriveLogRead(1, null, 5, "open")]).DriveKelvin);
    }

    [Fact]
    public void Build_turns_totals_into_rows()
    {
        // All-null totals with no samples build an idle report, with no values and "-" as the
        // first input text.
        var idle = EcoLedger.Build(new EcoTotals(null, null, null, false, null, null, null, null, 0));
        Assert.True(idle.Idle);
        Assert.All(new[] { idle.WattsSaved, idle.KgCo2, idle.BytesAvoided, idle.WearPercentPerHourSpared }, v => Assert.False(v.HasValue));
        Assert.Equal("-", idle.BytesAvoided.Inputs[0].Text);

        var report = EcoLedger.Build(new EcoTotals(
            new TelemetryReading { InterruptsPerSecond = 1500, WriteBytesPerSecond = 3000 },
            new TelemetryReading { InterruptsPerSecond = 500, WriteBytesPerSecond = 1000 },
            T0, true, T0, T0.AddHours(1), 1000, 5e6, 3));
        Assert.False(report.Idle);
        Assert.True(report.DriveLogMissing);
        // 1500 − 500 = 1000 interrupts per second at 0.42 mW gives 0.42 W.
        Assert.Equal(0.42, report.WattsSaved.Value!.Value, 9);
        // The 1000 Wh in the totals is 1 kWh, reported as 0.242 kg CO2. Tree years divide that by
        // 21.
        Assert.Equal(0.242, report.KgCo2.Value!.Value, 9);
        Assert.Equal(0.242 / 21, report.TreeYears.Value!.Value, 9);
        Assert.Equal("matrix.in.tree", report.TreeYears.Inputs[^1].LabelKey);
        Assert.Equal(5e6, report.BytesAvoided.Value);
        // The two "writes" inputs are the write rates of the before and after readings.
        Assert.Equal(["matrix.in.since", "matrix.in.samples", "matrix.in.writes", "matrix.in.writes"],
            report.BytesAvoided.Inputs.Select(i => i.LabelKey));
    }
}
