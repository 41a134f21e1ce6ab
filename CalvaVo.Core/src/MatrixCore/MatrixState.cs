using System.Text.Json;

namespace CalvaVo.Core.MatrixCore;

/// <summary>
/// A measured state of the system's coefficient tensors, plus the source of the temperature reading. Tensors that cannot be measured stay NoData.
/// </summary>
internal sealed record MatrixState
{
    /// <summary>
    /// Estimated from interrupts per second at 0.42 mW per wake-up, in watts.
    /// </summary>
    public required MatrixValue WakeupWatts { get; init; }
    /// <summary>
    /// Extra wake-ups per second caused by a timer finer than the default; never negative.
    /// </summary>
    public required MatrixValue TimerExtraWakeups { get; init; }
    public required MatrixValue InterruptsPerSecond { get; init; }
    /// <summary>
    /// Absolute temperature; KelvinSource tells which sensor it came from, and is null exactly when
    /// this stays NoData.
    /// </summary>
    public required MatrixValue Kelvin { get; init; }
    public required MatrixValue AgeingFactor { get; init; }
    public required MatrixValue WriteBytesPerSecond { get; init; }
    /// <summary>
    /// Drive wear points per byte written, pooled over all drives that report both figures.
    /// </summary>
    public required MatrixValue WearPercentPerByte { get; init; }
    public required MatrixValue WriteLatencyMs { get; init; }
    public required MatrixValue QueueDepth { get; init; }
    /// <summary>acpi | drive | null.</summary>
    public string? KelvinSource { get; init; }
}

/// <summary>
/// Difference between two readings of the same system: "before − now".
/// Bulbs counts the saved watts in bulbs of 7 W each.
/// Wear spared is the hourly wear of the avoided writes.
/// </summary>
internal sealed record MatrixComparison
{
    public required MatrixValue WattsSaved { get; init; }
    public required MatrixValue Bulbs { get; init; }
    public required MatrixValue DegreesOff { get; init; }
    /// <summary>
    /// Interrupts per second before minus now; like the other deltas it may be negative.
    /// </summary>
    public required MatrixValue WakeupsCalmed { get; init; }
    public required MatrixValue WriteBytesPerSecondAvoided { get; init; }
    /// <summary>
    /// Uses the wear rate of the later reading only.
    /// </summary>
    public required MatrixValue WearPercentPerHourSpared { get; init; }
}
