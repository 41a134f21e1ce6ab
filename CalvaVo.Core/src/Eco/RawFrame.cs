/*
 * Raw counters captured at one tick: per-core, timer, disk, power and thermal.
 */
namespace CalvaVo.Core.Eco;

internal sealed record RawFrame(
    long Ticks,
    CoreClockSample[] Clocks,
    CoreTimeSample[] Times,
    TimerSample? Timer,
    DiskCounterSample[] Disks,
    bool? OnBattery,
    double? ThermalZoneKelvin);
