using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace CalvaVo.Core.Eco;

/// <summary>
/// Works out the eco figures from a telemetry reading. Each figure stands on its own; one that cannot be measured stays NoData.
/// </summary>
internal static class EcoCalculator
{
    private const double ActivationOverBoltzmann = EcoConstants.ACTIVATION_ENERGY_EV / EcoConstants.KB_EV_PER_K; // 0.70 eV / k, in K
    private const double ReferenceKelvin = EcoConstants.REFERENCE_KELVIN;

    private static string F(double v, string format = "0.##") => v.ToString(format, CultureInfo.InvariantCulture);

    internal static EcoState Resolve(TelemetryReading v)
    {
        // Built once and shared by the interrupt and wake-up-power values, so both cite the same
        // input.
        EcoInput? interruptsInput = v.InterruptsPerSecond is { } a
            ? new EcoInput("matrix.in.interrupts", F(a, "0") + " /s", EvidenceTag.FromWindows) : null;
        var interrupts = v.InterruptsPerSecond is { } i
            ? new EcoValue(i, EvidenceTag.FromWindows, new[] { interruptsInput! }) : EcoValue.NoData();
        // 0.42 mW per interrupt: 2,000 /s gives 2000 × 0.42 / 1000 = 0.84 W.
        var wakeupWatts = v.InterruptsPerSecond is { } ie
            ? new EcoValue(ie * EcoConstants.WAKEUP_COST_MW / 1000.0, EvidenceTag.Estimated(EvidenceSourceKind.WindowsApi), new[] { interruptsInput! }) : EcoValue.NoData();

        EcoValue timer = EcoValue.NoData();
        if (v.TimerMs is { } tm && tm > 0)
        {
            // A missing or non-positive default falls back to 15.625 ms, the 64 Hz tick.
            double def = v.DefaultTimerMs is { } d && d > 0 ? d : EcoConstants.DEFAULT_TIMER_MS;
            EcoInput[] timerInputs = [
                new EcoInput("matrix.in.timer", F(tm, "0.###") + " ms", EvidenceTag.FromWindows),
                new EcoInput("matrix.in.timerdefault", F(def, "0.###") + " ms", EvidenceTag.FromWindows),
            ];
            // Ticks per second at the current period minus those at the default: 1 ms against
            // 15.625 ms gives 1000 − 64 = 936 extra wake-ups per second; a coarser timer clamps to
            // 0.
            timer = new EcoValue(System.Math.Max(0, 1000.0 / tm - 1000.0 / def), EvidenceTag.Estimated(EvidenceSourceKind.WindowsApi), timerInputs);
        }

        // The thermal zone wins over the drive sensor when both are present.
        double? kelvin = v.ThermalZoneKelvin ?? v.DriveKelvin;
        string? kelvinSource = v.ThermalZoneKelvin is not null ? "acpi" : v.DriveKelvin is not null ? "drive" : null;
        var kelvinValue = EcoValue.NoData();
        var ageingFactor = EcoValue.NoData();
        if (kelvin is { } measuredKelvin)
        {
            EcoInput[] temperatureInputs = [new EcoInput(kelvinSource == "acpi" ? "matrix.in.thermalzone" : "matrix.in.drivetemp", F(measuredKelvin - 273.15, "0.#") + " °C", EvidenceTag.FromDevice)];
            kelvinValue = new EcoValue(measuredKelvin, EvidenceTag.FromDevice, temperatureInputs);
            ageingFactor = new EcoValue(AgeingFactorAt(measuredKelvin), EvidenceTag.Estimated(EvidenceSourceKind.DriverOrFirmware), temperatureInputs);
        }

        EcoValue writeBps = v.WriteBytesPerSecond is { } w
            ? new EcoValue(w, EvidenceTag.FromWindows, new[] { new EcoInput("matrix.in.writes", RainEngine.FormatSize((long)w) + "/s", EvidenceTag.FromWindows) }) : EcoValue.NoData();

        EcoValue latency = v.WriteLatencyMs is { } lt
            ? new EcoValue(lt, EvidenceTag.Estimated(EvidenceSourceKind.WindowsApi), new[] { new EcoInput("matrix.in.latency", F(lt, "0.##") + " ms", EvidenceTag.FromWindows) }) : EcoValue.NoData();

        EcoValue queue = v.QueueDepth is { } qu
            ? new EcoValue(qu, EvidenceTag.FromWindows, new[] { new EcoInput("matrix.in.queue", F(qu, "0"), EvidenceTag.FromWindows) }) : EcoValue.NoData();

        // Wear per byte written: Σ PercentageUsed / Σ bytes written (data units of 512,000 bytes),
        // over the drives that report both.
        var wearInputs = new List<EcoInput>();
        // Summed over drives rather than averaged per drive, so drives that have written more
        // weigh more.
        double wearPoints = 0, wearBytes = 0;
        foreach (var log in v.DriveLogs)
        {
            if (log.Page is { } p)
            {
                // Cast to double before multiplying so large counters cannot overflow.
                double writtenBytes = (double)p.DataUnitsWritten * DriveLogPage.BytesPerDataUnit;
                wearInputs.Add(new EcoInput("matrix.in.driveused", $"#{log.Disk}: {p.PercentageUsed}%", EvidenceTag.FromDevice));
                // Clamped because a byte count beyond long.MaxValue would not convert to long
                // sensibly.
                wearInputs.Add(new EcoInput("matrix.in.drivewritten", $"#{log.Disk}: {RainEngine.FormatSize((long)Math.Min(writtenBytes, long.MaxValue))}", EvidenceTag.FromDevice));
                // Drives at 0% used or with no writes are listed as inputs but left out of the
                // ratio, which would otherwise be 0 or a division by zero.
                if (p.PercentageUsed > 0 && writtenBytes > 0) { wearPoints += p.PercentageUsed; wearBytes += writtenBytes; }
            }
            else
            {
                wearInputs.Add(new EcoInput("matrix.in.drivenolog", $"#{log.Disk}", EvidenceTag.None));
            }
        }
        // With no usable drive the inputs are still passed on so the reader can see why there is
        // no value.
        var wear = wearBytes > 0
            ? new EcoValue(wearPoints / wearBytes, EvidenceTag.Estimated(EvidenceSourceKind.DriverOrFirmware), wearInputs)
            : EcoValue.NoData(wearInputs.ToArray());

        return new EcoState
        {
            WakeupWatts = wakeupWatts,
            TimerExtraWakeups = timer,
            InterruptsPerSecond = interrupts,
            Kelvin = kelvinValue,
            AgeingFactor = ageingFactor,
            WriteBytesPerSecond = writeBps,
            WearPercentPerByte = wear,
            WriteLatencyMs = latency,
            QueueDepth = queue,
            KelvinSource = kelvinSource,
        };
    }

    /// <summary>
    /// Acceleration factor at a temperature in Kelvin: AF = exp(Ea/k·(1/Tref − 1/T)), with Ea/k = 8123.16 K (0.70 eV) and Tref = 308.15 K.
    /// </summary>
    internal static double AgeingFactorAt(double kelvin)
        => Math.Exp(ActivationOverBoltzmann * (1.0 / ReferenceKelvin - 1.0 / kelvin));

    /// <summary>
    /// Each figure is "before − now", so a positive value means an improvement.
    /// </summary>
    internal static EcoComparison Compare(EcoState before, EcoState now)
    {
        EcoValue watts = Delta(before.WakeupWatts, now.WakeupWatts);
        // Saved watts expressed as bulbs of 7 W.
        EcoValue bulbs = watts.Value is { } bw ? watts with { Value = bw / EcoConstants.BULB_WATTS } : watts;
        // A temperature difference only when both readings come from the same source.
        EcoValue degreesOff = before.KelvinSource is not null && before.KelvinSource == now.KelvinSource
            ? Delta(before.Kelvin, now.Kelvin)
            : EcoValue.NoData(before.Kelvin.Inputs.Select(i => i with { Moment = "first" })
                .Concat(now.Kelvin.Inputs.Select(i => i with { Moment = "now" })).ToArray());
        EcoValue writesAvoided = Delta(before.WriteBytesPerSecond, now.WriteBytesPerSecond);
        // Avoided bytes per second × 3600 × wear per byte = wear points per hour: 1 MB/s avoided
        // at 1e-12 %/byte gives 1,000,000 × 3600 × 1e-12 = 0.0036 % per hour.
        EcoValue wearSpared = writesAvoided.Value is { } bytesAvoided && now.WearPercentPerByte.Value is { } wearPerByte
            ? new EcoValue(bytesAvoided * 3600.0 * wearPerByte, EvidenceTag.Estimated(EvidenceSourceKind.DriverOrFirmware),
                writesAvoided.Inputs.Concat(now.WearPercentPerByte.Inputs).ToArray())
            : EcoValue.NoData(now.WearPercentPerByte.Inputs.ToArray());
        return new EcoComparison
        {
            WattsSaved = watts,
            Bulbs = bulbs,
            DegreesOff = degreesOff,
            WakeupsCalmed = Delta(before.InterruptsPerSecond, now.InterruptsPerSecond),
            WriteBytesPerSecondAvoided = writesAvoided,
            WearPercentPerHourSpared = wearSpared,
        };
    }

    /// <summary>CO2 conversion: Wh → kg CO2 at 242 g per kWh.</summary>
    internal static double KgCo2(double wattHours) => wattHours / 1000.0 * EcoConstants.GRID_G_CO2_PER_KWH / 1000.0;

    /// <summary>Tree-years for a CO2 amount, at 21 kg per tree and year.</summary>
    internal static double TreeYears(double kgCo2) => kgCo2 / EcoConstants.TREE_KG_CO2_PER_YEAR;

    /// <summary>Generic "before − now" difference. scale, when given, is applied to the difference.</summary>
    internal static EcoValue Delta(EcoValue b, EcoValue n, Func<double, double>? scale = null)
    {
        // Inputs are tagged with the reading they came from so both sides stay traceable.
        EcoInput[] inputs = b.Inputs.Select(i => i with { Moment = "first" })
            .Concat(n.Inputs.Select(i => i with { Moment = "now" })).ToArray();
        // Either side missing makes the whole difference NoData.
        if (b.Value is not { } bv || n.Value is not { } nv)
        {
            return EcoValue.NoData(inputs);
        }
        // A negative difference is kept as it is.
        return new EcoValue(scale is null ? bv - nv : scale(bv - nv),
            EvidenceTag.Estimated(n.Tag.Source), inputs);
    }
}
