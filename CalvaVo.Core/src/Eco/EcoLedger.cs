using CalvaVo.Core.History;
using System.Globalization;

namespace CalvaVo.Core.Eco;

/// <summary>
/// Action sampler for the eco report. Each feature action brackets its run
/// with <see cref="Before"/> and <see cref="After"/>, which capture a
/// <see cref="TelemetryReading"/>. Those frames land in the
/// <see cref="ActionHistory"/>, alongside what
/// <see cref="EcoSnapshots.Accrue"/> integrates between samples.
/// </summary>
public static class EcoLedger
{
    /// <summary>
    /// How long cleanup gets to settle before the ledger re-reads free space:
    /// the OS releases a closed handle's space asynchronously, so reading
    /// immediately after a cleaner returns reports bytes still minutes away
    /// from reclaimable.
    /// </summary>
    public const int SettleMs = 3000;

    /// <summary>
    /// Formats a number with the invariant culture.
    /// </summary>
    private static string F(double v, string format)
        => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// When the OS came up, recomputed from the present instant and the
    /// millisecond uptime.
    /// </summary>
    internal static DateTimeOffset BootedAt()
        => DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Captures the reading before an action; null when the capture fails.
    /// </summary>
    public static EcoMark? Before()
    {
        // Any failure in the capture yields null, which After and AfterSettled treat as "skip
        // recording" instead of throwing into the feature action.
        try { return new EcoMark(TelemetryCapture.Capture(TelemetryCapture.DefaultPauseMs, false)); }

        catch { return null; }
    }

    /// <summary>
    /// Captures the reading after an action and records the pair.
    /// </summary>
    public static bool After(ActionHistory history, EcoMark? mark)
    {
        // With no before-capture there is nothing to pair, so no action is recorded and the result
        // is false.
        if (mark is null)
        {
            return false;
        }
        try
        {
            EcoSnapshots.RecordAction(history, mark.Before,
                TelemetryCapture.Capture(TelemetryCapture.DefaultPauseMs, true), BootedAt());
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Records the action once <see cref="SettleMs"/> has passed.
    /// </summary>
    public static void AfterSettled(ActionHistory history, EcoMark? mark)
    {
        if (mark is null)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            // Waits off the caller's thread, so the caller returns at once and any failure in
            // After is dropped along with the discarded task.
            await Task.Delay(SettleMs).ConfigureAwait(false);
            // The capture runs only after the delay, so it reads free space once the released
            // handles have had time to settle.
            _ = After(history, mark);
        });
    }

    /// <summary>
    /// Records the end of the session.
    /// </summary>
    public static void Ended(ActionHistory history)
    {
        // A failure while recording the end is swallowed so that shutting the session never
        // throws.
        try
        {
            EcoSnapshots.RecordEnd(history, DateTimeOffset.Now, BootedAt());
        }
        catch { }
    }

    /// <summary>
    /// Accrues a sample into the history.
    /// </summary>
    public static bool Sample(ActionHistory history) => EcoSnapshots.Accrue(history, DateTimeOffset.Now, BootedAt());

    /// <summary>
    /// Accrues a final sample and builds the report from the history.
    /// </summary>
    public static EcoReport Run(ActionHistory history)
    {
        // The boot time is taken once so the accrual and the summary share the same reference
        // instant.
        DateTimeOffset boot = BootedAt();
        // A final accrual brings the integrated energy up to now before the totals are read; its
        // result is ignored.
        _ = EcoSnapshots.Accrue(history, DateTimeOffset.Now, boot);
        return Build(EcoSnapshots.Summarize(history.Read(), boot));
    }

    /// <summary>
    /// Input totals to the report rows, one derivation each. The counterfactual
    /// rows take their Before and After from <see cref="EcoCalculator"/>. The measured
    /// rows take the averaged rate and the actions folded together.
    /// </summary>
    internal static EcoReport Build(EcoTotals totals)
    {
        EcoValue none = EcoValue.NoData();
        // The comparison needs both readings; when either is missing, every comparison row falls
        // back to NoData and the report is flagged idle.
        EcoComparison? compare = totals.Active
            ? EcoCalculator.Compare(EcoCalculator.Resolve(totals.Before!), EcoCalculator.Resolve(totals.After!))
            : null;
        EcoInput[] since =
        [
            new("matrix.in.since", totals.Since?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "-",
                EvidenceTag.Measured),
            new("matrix.in.samples", totals.Samples.ToString(CultureInfo.InvariantCulture), EvidenceTag.Measured),
        ];
        EcoInput energy = new("matrix.in.wh", F(totals.WattHours.GetValueOrDefault(), "G3") + " Wh",
            EvidenceTag.Estimated(EvidenceSourceKind.WindowsApi));
        EcoInput grid = new("matrix.in.grid", F(EcoConstants.GRID_G_CO2_PER_KWH, "0") + " g/kWh",
            EvidenceTag.FromVendor);
        EcoInput tree = new("matrix.in.tree", F(EcoConstants.TREE_KG_CO2_PER_YEAR, "0") + " kg/year",
            EvidenceTag.FromVendor);
        EvidenceTag estimated = EvidenceTag.Estimated(EvidenceSourceKind.WindowsApi);
        // Carbon rests on the energy figure, so without watt-hours it carries only the window
        // inputs and no value.
        EcoValue kgCo2 = totals.KgCo2 is { } kg
        ? new EcoValue(kg, estimated, [.. since, energy, grid])
        : EcoValue.NoData([.. since]);
        // Tree-years reuses the carbon row's evidence and inputs and adds the tree rate; when
        // carbon has no value the NoData row passes through unchanged.
        EcoValue treeYears = kgCo2.HasValue
            ? kgCo2 with
            {
                Value = totals.TreeYears,
                Inputs = [.. kgCo2.Inputs, tree],
            }
            : kgCo2;
        // Avoided bytes cite the comparison's write-rate inputs when a comparison exists,
        // otherwise only the window inputs.
        EcoValue bytesAvoided = totals.BytesAvoided is { } b
            ? new EcoValue(b, estimated,
                [.. since, .. compare?.WriteBytesPerSecondAvoided.Inputs ?? []])
            : EcoValue.NoData([.. since]);
        return new EcoReport(compare is null, totals.Since,
            compare?.WattsSaved ?? none,
            compare?.Bulbs ?? none,
            kgCo2,
            treeYears,
            compare?.DegreesOff ?? none,
            compare?.WakeupsCalmed ?? none,
            bytesAvoided,
            compare?.WearPercentPerHourSpared ?? none,
            totals.DriveLogMissing);
    }
}

/// <summary>
/// The telemetry reading captured before an action.
/// </summary>
public sealed class EcoMark
{
    internal EcoMark(TelemetryReading before)
    {
        Before = before;
    }

    /// <summary>
    /// The reading captured before the action ran.
    /// </summary>
    internal TelemetryReading Before { get; }
}
