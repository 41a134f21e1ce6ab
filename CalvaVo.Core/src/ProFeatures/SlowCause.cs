/*
 * Declares immutable records: one cause with its weight, value and fix, and a set of optional
 * system readings.
 */
namespace CalvaVo.Core.ProFeatures
{
    public sealed record SlowCause(SlowCauseKind Kind, int Weight, double Value, SlowFix Fix);

    /// <summary>
    /// Every reading is nullable, so any measurement may be absent.
    /// </summary>
    public sealed record SlowInputs(
        long? SystemTotal,
        long? SystemFree,
        int? DiskHealth,
        long? MemoryTotal,
        long? MemoryAvailable,
        int? StartupPrograms,
        int? RecentCrashes);
}
