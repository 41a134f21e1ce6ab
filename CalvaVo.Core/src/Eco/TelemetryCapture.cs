using System.Diagnostics;
using System.Management;

namespace CalvaVo.Core.Eco;

/// <summary>Turns two machine frames taken a short interval apart into a <see cref="TelemetryReading"/>.</summary>
/// <remarks>
/// <para>A reading comes from <i>two</i> frames, not one. Rates, shares and latencies are
/// differences between two observations, divided by the elapsed time that
/// <see cref="Stopwatch"/> measures between them. A <see cref="RawFrame"/> is the machine
/// at one instant.</para>
/// </remarks>
internal static class TelemetryCapture
{
    /// <summary>Default interval between the two frames of a capture.</summary>
    internal const int DefaultPauseMs = 450;

    /// <summary>Number of disk indices probed for counters.</summary>
    private const int MaxDisks = 16;

    /// <summary>Runs the capture on the current thread. It sleeps between the two frames.</summary>
    internal static TelemetryReading Capture(int pauseMs = DefaultPauseMs, bool readDriveLogs = true)
    {
        // Both frames must come from the same process run, because Transform subtracts their
        // Stopwatch ticks and per-core counters.
        var a = Sample();
        Thread.Sleep(pauseMs);
        var b = Sample();
        var logs = new List<DriveLogRead>();
        if (readDriveLogs)
            foreach (var d in b.Disks)
                logs.Add(NativeBridge.ReadDriveLog(d.Disk));

        // Drive logs are read after the second frame, so their time falls outside the measured
        // window.
        return Transform(a, b, logs);
    }

    /// <summary>Reads one frame. The timestamp is the first constructor argument evaluated
    /// after the thermal zone and disk counters have been read.</summary>
    internal static RawFrame Sample()
    {
        var thermal = ReadThermalZoneKelvin();
        var disks = new List<DiskCounterSample>();
        for (var i = 0; i < MaxDisks; i++)
            if (NativeBridge.ReadDiskCounters(i) is { } disk)
                disks.Add(disk);
        // The timestamp is evaluated before clocks, CPU times and timer are read. Those readings
        // therefore fall slightly after the instant the frame is stamped with.
        return new RawFrame(Stopwatch.GetTimestamp(), NativeBridge.ReadCoreClocks(), NativeBridge.ReadCoreTimes(),
                            NativeBridge.ReadTimer(), disks.ToArray(), NativeBridge.ReadOnBattery(), thermal);
    }

    /// <summary>Hottest plausible Windows thermal zone, in Kelvin. Returns null when no zone
    /// answers or the query fails.</summary>
    internal static double? ReadThermalZoneKelvin()
    {
        // MSAcpi_ThermalZoneTemperature publishes tenths of a Kelvin.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"\\.\root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            using var results = searcher.Get();
            double? best = null;
            foreach (ManagementObject mo in results)
                using (mo)
                {
                    if (mo["CurrentTemperature"] == null) continue;
                    // Tenths of a Kelvin: a reading of 3031 becomes 303.1 K.
                    var kelvin = Convert.ToDouble(mo["CurrentTemperature"]) / 10.0;
                    // Only readings above 0 °C and up to 150 °C count. Anything outside is
                    // discarded rather than reported.
                    if (kelvin is > 273.15 and <= 423.15)
                        best = best is null ? kelvin : Math.Max(best.Value, kelvin);
                }
            return best;
        }
        catch { return null; }
    }

    /// <summary>The labeled difference of two frames.</summary>
    internal static TelemetryReading Transform(RawFrame a, RawFrame b,
                                              IReadOnlyList<DriveLogRead>? logs = null)
    {
        // Example: ticks differing by 4,500,000 at a frequency of 10,000,000 give 0.45 s.
        var seconds = (b.Ticks - a.Ticks) / (double)Stopwatch.Frequency;
        var v = new TelemetryReading
        {
            WindowSeconds = seconds,
            OnBattery = b.OnBattery,
            ThermalZoneKelvin = b.ThermalZoneKelvin,
            DriveLogs = logs ?? Array.Empty<DriveLogRead>(),
            DriveKelvin = logs?.Where(l => l.Page?.TemperatureKelvin is not null)
                               .Select(l => (double?)l.Page!.TemperatureKelvin!.Value).Max(),
        };
        // A zero or negative window would divide by zero below. The reading then keeps only the
        // battery, thermal and drive-log fields, and every rate stays null.
        if (seconds <= 0) return v;

        var clocks = b.Clocks;
        // Every core must report a nonzero maximum so ClockShare never divides by zero. For
        // example, an average of 2400 MHz over 3200 MHz gives 0.75.
        if (clocks is { Length: > 0 } && clocks.All(c => c.MaxMhz != 0))
        {
            var current = clocks.Average(c => (double)c.CurrentMhz);
            var max = clocks.Average(c => (double)c.MaxMhz);
            v = v with
            {
                CurrentMhz = current,
                MaxMhz = max,
                ClockShare = current / max,
                Cores = clocks.Length,
            };
        }

        var startTimes = a.Times;
        // Per-core deltas pair cores by index, so both frames must list the same number of cores.
        if (startTimes is { Length: > 0 } && b.Times is { } endTimes && startTimes.Length == endTimes.Length)
        {
            long idle = 0, busy = 0, interrupt = 0;
            ulong interrupts = 0;
            for (var i = 0; i < startTimes.Length; i++)
            {
                idle += endTimes[i].Idle - startTimes[i].Idle;
                busy += (endTimes[i].Kernel - startTimes[i].Kernel) + (endTimes[i].User - startTimes[i].User);
                interrupt += (endTimes[i].Interrupt - startTimes[i].Interrupt) + (endTimes[i].Dpc - startTimes[i].Dpc);
                interrupts += endTimes[i].InterruptCount - startTimes[i].InterruptCount;
            }

            // Idle is subtracted from busy, so busy is taken to include idle. The shares are set
            // only when busy is positive and idle lies within it, which keeps BusyShare between 0
            // and 1. Example: idle 300 of busy 1000 gives 0.7.
            if (!((busy <= 0 || idle < 0 || idle > busy)))
                v = v with
                {
                    BusyShare = 1.0 - (double)idle / busy,
                    InterruptTimeShare = Math.Clamp((double)interrupt / busy, 0, 1),
                    Cores = v.Cores ?? startTimes.Length,
                };
            // The interrupt rate is set even when the share check above rejects the deltas.
            v = v with { InterruptsPerSecond = interrupts / seconds };
        }

        if (b.Timer is { } timer)
            v = v with
            {
                TimerMs = timer.Current / 10_000.0,
                DefaultTimerMs = timer.Coarsest / 10_000.0,
            };

        // Only disks present in both frames count; rates and queue depth add up across them.
        var pairs = a.Disks.Join(b.Disks, x => x.Disk, y => y.Disk, (x, y) => (x, y)).ToList();
        if (pairs.Count > 0)
        {
            long writeBytes = 0, readBytes = 0, cost = 0, ops = 0;
            double queue = 0;
            foreach (var (before, after) in pairs)
            {
                // Clamping at zero keeps a counter that went backwards from producing a negative
                // rate.
                writeBytes += Math.Max(0, after.BytesWritten - before.BytesWritten);
                readBytes += Math.Max(0, after.BytesRead - before.BytesRead);
                cost += Math.Max(0, after.WriteTime - before.WriteTime);
                ops += after.WriteCount - before.WriteCount;
                // Queue depth is the second frame's instantaneous value, summed over disks, not a
                // delta.
                queue += after.QueueDepth;
            }

            v = v with
            {
                WriteBytesPerSecond = writeBytes / seconds,
                ReadBytesPerSecond = readBytes / seconds,
                WriteLatencyMs = ops > 0 ? cost / 10_000.0 / ops : null,
                QueueDepth = queue,
                DisksAnswered = pairs.Count,
            };
        }
        return v;
    }
}
