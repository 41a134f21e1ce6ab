/*
 * Plain value records for per-core clock, per-core time and timer resolution readings; they carry
 * data only, with no logic.
 */
namespace CalvaVo.Core.Eco;

internal readonly record struct CoreClockSample(
    int Core,
    uint MaxMhz,
    uint CurrentMhz,
    uint LimitMhz);

internal readonly record struct CoreTimeSample(
    long Idle,
    long Kernel,
    long User,
    long Dpc,
    long Interrupt,
    uint InterruptCount);

internal readonly record struct TimerSample(
    uint Coarsest,
    uint Finest,
    uint Current);
