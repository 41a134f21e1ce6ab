using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace CalvaVo.Core.MatrixCore;

/// <summary>
/// Resolves the matrix subsystem's coefficient tensors from a telemetry reading. Each tensor stands on its own; one that cannot be measured stays NoData.
/// </summary>
internal static class TensorCoefficientResolver
{
    private const double ActivationOverBoltzmann = 8123.16268522191; // 0.70 eV / k, in K
    private const double ReferenceKelvin = 308.15;

    private static string F(double v, string format = "0.##") => v.ToString(format, CultureInfo.InvariantCulture);

    internal static MatrixState Resolve(TelemetryVector v)
    {
        // Built once and shared by the interrupt and wake-up-power values, so both cite the same
        // input.
        MatrixInput? ints = v.InterruptsPerSecond is { } a
            ? new MatrixInput("matrix.in.interrupts", F(a, "0") + " /s", EvidenceTag.FromWindows) : null;
        var interrupts = v.InterruptsPerSecond is { } i
            ? new MatrixValue(i, EvidenceTag.FromWindows, new[] { ints! }) : MatrixValue.NoData();
        // 0.42 mW per interrupt: 2,000 /s gives 2000 × 0.42 / 1000 = 0.84 W.
        var wakeupWatts = v.InterruptsPerSecond is { } ie
            ? new MatrixValue(ie * 0.42 / 1000.0, EvidenceTag.Estimated(EvidenceSourceKind.WindowsApi), new[] { ints! }) : MatrixValue.NoData();

        MatrixValue timer = MatrixValue.NoData();
        if (v.TimerMs is { } tm && tm > 0)
        {
            // A missing or non-positive default falls back to 15.625 ms, the 64 Hz tick.
            double def = v.DefaultTimerMs is { } d && d > 0 ? d : 15.625;
            MatrixInput[] isrc = [
                new MatrixInput("matrix.in.timer", F(tm, "0.###") + " ms", EvidenceTag.FromWindows),
                new MatrixInput("matrix.in.timerdefault", F(def, "0.###") + " ms", EvidenceTag.FromWindows),
            ];
            // Ticks per second at the current period minus those at the default: 1 ms against
            // 15.625 ms gives 1000 − 64 = 936 extra wake-ups per second; a coarser timer clamps to
            // 0.
            timer = new MatrixValue(System.Math.Max(0, 1000.0 / tm - 1000.0 / def), EvidenceTag.Estimated(EvidenceSourceKind.WindowsApi), isrc);
        }

        // The thermal zone wins over the drive sensor when both are present.
        double? kelvin = v.ThermalZoneKelvin ?? v.DriveKelvin;
        string? ksrc = v.ThermalZoneKelvin is not null ? "acpi" : v.DriveKelvin is not null ? "drive" : null;
        var kMv = MatrixValue.NoData();
        var afV = MatrixValue.NoData();
        if (kelvin is { } kk)
        {
            MatrixInput[] isrc = [new MatrixInput(ksrc == "acpi" ? "matrix.in.thermalzone" : "matrix.in.drivetemp", F(kk - 273.15, "0.#") + " °C", EvidenceTag.FromDevice)];
            kMv = new MatrixValue(kk, EvidenceTag.FromDevice, isrc);
            afV = new MatrixValue(AgeingFactorAt(kk), EvidenceTag.Estimated(EvidenceSourceKind.DriverOrFirmware), isrc);
        }

        MatrixValue writeBps = v.WriteBytesPerSecond is { } w
            ? new MatrixValue(w, EvidenceTag.FromWindows, new[] { new MatrixInput("matrix.in.writes", RainEngine.FormatSize((long)w) + "/s", EvidenceTag.FromWindows) }) : MatrixValue.NoData();

        MatrixValue latency = v.WriteLatencyMs is { } lt
            ? new MatrixValue(lt, EvidenceTag.Estimated(EvidenceSourceKind.WindowsApi), new[] { new MatrixInput("matrix.in.latency", F(lt, "0.##") + " ms", EvidenceTag.FromWindows) }) : MatrixValue.NoData();

        MatrixValue queue = v.QueueDepth is { } qu
            ? new MatrixValue(qu, EvidenceTag.FromWindows, new[] { new MatrixInput("matrix.in.queue", F(qu, "0"), EvidenceTag.FromWindows) }) : MatrixValue.NoData();

        // Wear per byte written: Σ PercentageUsed / Σ bytes written (data units of 512,000 bytes),
        // over the drives that report both.
        var wearInputs = new List<MatrixInput>();
        // Summed over drives rather than averaged per drive, so drives that have written more
        // weigh more.
        double wearPoints = 0, wearBytes = 0;
        foreach (var log in v.DriveLogs)
        {
            if (log.Page is { } p)
            {
                // Cast to double before multiplying so large counters cannot overflow.
                double writtenBytes = (double)p.DataUnitsWritten * 512_000.0;
                wearInputs.Add(new MatrixInput("matrix.in.driveused", $"#{log.Disk}: {p.PercentageUsed}%", EvidenceTag.FromDevice));
                // Clamped because a byte count beyond long.MaxValue would not convert to long
                // sensibly.
                wearInputs.Add(new MatrixInput("matrix.in.drivewritten", $"#{log.Disk}: {RainEngine.FormatSize((long)Math.Min(writtenBytes, long.MaxValue))}", EvidenceTag.FromDevice));
                // Drives at 0% used or with no writes are listed as inputs but left out of the
                // ratio, which would otherwise be 0 or a division by zero.
                if (p.PercentageUsed > 0 && writtenBytes > 0) { wearPoints += p.PercentageUsed; wearBytes += writtenBytes; }
            }
            else
            {
                wearInputs.Add(new MatrixInput("matrix.in.drivenolog", $"#{log.Disk}", EvidenceTag.None));
            }
        }
        // With no usable drive the inputs are still passed on so the reader can see why there is
        // no value.
        var wear = wearBytes > 0
            ? new MatrixValue(wearPoints / wearBytes, EvidenceTag.Estimated(EvidenceSourceKind.DriverOrFirmware), wearInputs)
            : MatrixValue.NoData(wearInputs.ToArray());

        return new MatrixState
        {
            WakeupWatts = wakeupWatts,
            TimerExtraWakeups = timer,
            InterruptsPerSecond = interrupts,
            Kelvin = kMv,
            AgeingFactor = afV,
            WriteBytesPerSecond = writeBps,
            WearPercentPerByte = wear,
            WriteLatencyMs = latency,
            QueueDepth = queue,
            KelvinSource = ksrc,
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
    internal static MatrixComparison Compare(MatrixState before, MatrixState now)
    {
        MatrixValue watts = Delta(before.WakeupWatts, now.WakeupWatts);
        // Saved watts expressed as bulbs of 7 W.
        MatrixValue bulbs = watts.Value is { } bw ? watts with { Value = bw / 7.0 } : watts;
        // A temperature difference only when both readings come from the same source.
        MatrixValue deg = before.KelvinSource is not null && before.KelvinSource == now.KelvinSource
            ? Delta(before.Kelvin, now.Kelvin)
            : MatrixValue.NoData(before.Kelvin.Inputs.Select(i => i with { Moment = "first" })
                .Concat(now.Kelvin.Inputs.Select(i => i with { Moment = "now" })).ToArray());
        MatrixValue bx = Delta(before.WriteBytesPerSecond, now.WriteBytesPerSecond);
        // Avoided bytes per second × 3600 × wear per byte = wear points per hour: 1 MB/s avoided
        // at 1e-12 %/byte gives 1,000,000 × 3600 × 1e-12 = 0.0036 % per hour.
        MatrixValue hr = bx.Value is { } bLost && now.WearPercentPerByte.Value is { } pct
            ? new MatrixValue(bLost * 3600.0 * pct, EvidenceTag.Estimated(EvidenceSourceKind.DriverOrFirmware),
                bx.Inputs.Concat(now.WearPercentPerByte.Inputs).ToArray())
            : MatrixValue.NoData(now.WearPercentPerByte.Inputs.ToArray());
        return new MatrixComparison
        {
            WattsSaved = watts,
            Bulbs = bulbs,
            DegreesOff = deg,
            WakeupsCalmed = Delta(before.InterruptsPerSecond, now.InterruptsPerSecond),
            WriteBytesPerSecondAvoided = bx,
            WearPercentPerHourSpared = hr,
        };
    }

    /// <summary>CO2 conversion: Wh → kg CO2 at 242 g per kWh.</summary>
    internal static double KgCo2(double wattHours) => wattHours / 1000.0 * 242.0 / 1000.0;

    /// <summary>Tree-years for a CO2 amount, at 21 kg per tree and year.</summary>
    internal static double TreeYears(double kgCo2) => kgCo2 / 21.0;

    /// <summary>Generic "before − now" difference. scale, when given, is applied to the difference.</summary>
    internal static MatrixValue Delta(MatrixValue b, MatrixValue n, Func<double, double>? scale = null)
    {
        // Inputs are tagged with the reading they came from so both sides stay traceable.
        MatrixInput[] inputs = b.Inputs.Select(i => i with { Moment = "first" })
            .Concat(n.Inputs.Select(i => i with { Moment = "now" })).ToArray();
        // Either side missing makes the whole difference NoData.
        if (b.Value is not { } bv || n.Value is not { } nv)
        {
            return MatrixValue.NoData(inputs);
        }
        // A negative difference is kept as it is.
        return new MatrixValue(scale is null ? bv - nv : scale(bv - nv),
            EvidenceTag.Estimated(n.Tag.Source), inputs);
    }
}
