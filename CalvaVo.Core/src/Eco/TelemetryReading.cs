/*
 * Immutable record of one telemetry window, covering CPU load and clock, interrupts, timer
 * resolution, disk throughput and latency, power and thermal state, and drive log reads, all set
 * through init-only properties.
 */
using System;
using System.Collections.Generic;

namespace CalvaVo.Core.Eco;

// Absent or untrusted readings are null; a zero means the counter said zero.
internal sealed record TelemetryReading
{
    /// <summary>
    /// Unless set, this takes the local time and offset when the record is created.
    /// </summary>
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Not nullable, so it reads 0 when never set.
    /// </summary>
    public double WindowSeconds { get; init; }

    // ----- CPU -----------------------------------------------------------------

    public int? Cores { get; init; }

    public double? BusyShare { get; init; }

    public double? ClockShare { get; init; }
    public double? CurrentMhz { get; init; }
    public double? MaxMhz { get; init; }

    public double? InterruptsPerSecond { get; init; }
    public double? InterruptTimeShare { get; init; }

    // ----- timer ----------------------------------------------------------------

    public double? TimerMs { get; init; }
    public double? DefaultTimerMs { get; init; }

    // ----- disk -----------------------------------------------------------------

    public double? WriteBytesPerSecond { get; init; }
    public double? ReadBytesPerSecond { get; init; }
    public double? QueueDepth { get; init; }
    public double? WriteLatencyMs { get; init; }
    /// <summary>
    /// A plain count rather than a nullable figure, so it reads 0 when unset.
    /// </summary>
    public int DisksAnswered { get; init; }

    // ----- machine climate --------------------------------------------------------

    public bool? OnBattery { get; init; }
    public double? ThermalZoneKelvin { get; init; }

    // ----- drive logs -------------------------------------------------------------

    public IReadOnlyList<DriveLogRead> DriveLogs { get; init; } = Array.Empty<DriveLogRead>();
    public double? DriveKelvin { get; init; }
}
