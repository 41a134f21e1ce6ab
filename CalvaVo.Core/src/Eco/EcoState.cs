using System.Text.Json;

namespace CalvaVo.Core.Eco;

/// <summary>
/// The eco figures of one reading of the system, plus the source of the temperature reading. Figures that cannot be measured stay NoData.
/// </summary>
internal sealed record EcoState
{
    /// <summary>
    /// Estimated from interrupts per second at 0.42 mW per wake-up, in watts.
    /// </summary>
    public required EcoValue WakeupWatts { get; init; }
    /// <summary>
    /// Extra wake-ups per second caused by a timer finer than the default; never negative.
    /// </summary>
    public required EcoValue TimerExtraWakeups { get; init; }
    public required EcoValue InterruptsPerSecond { get; init; }
    /// <summary>
    /// Absolute temperature; KelvinSource tells which sensor it came from, and is null exactly when
    /// this stays NoData.
    /// </summary>
    public required EcoValue Kelvin { get; init; }
    public required EcoValue AgeingFactor { get; init; }
    public required EcoValue WriteBytesPerSecond { get; init; }
    /// <summary>
    /// Drive wear points per byte written, pooled over all drives that report both figures.
    /// </summary>
    public required EcoValue WearPercentPerByte { get; init; }
    public required EcoValue WriteLatencyMs { get; init; }
    public required EcoValue QueueDepth { get; init; }
    /// <summary>acpi | drive | null.</summary>
    public string? KelvinSource { get; init; }
}

/// <summary>
/// Difference between two readings of the same system: "before − now".
/// Bulbs counts the saved watts in bulbs of 7 W each.
/// Wear spared is the hourly wear of the avoided writes.
/// </summary>
internal sealed record EcoComparison
{
    public required EcoValue WattsSaved { get; init; }
    public required EcoValue Bulbs { get; init; }
    public required EcoValue DegreesOff { get; init; }
    /// <summary>
    /// Interrupts per second before minus now; like the other deltas it may be negative.
    /// </summary>
    public required EcoValue WakeupsCalmed { get; init; }
    public required EcoValue WriteBytesPerSecondAvoided { get; init; }
    /// <summary>
    /// Uses the wear rate of the later reading only.
    /// </summary>
    public required EcoValue WearPercentPerHourSpared { get; init; }
}
