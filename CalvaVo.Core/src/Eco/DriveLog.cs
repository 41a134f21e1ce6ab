using System;

namespace CalvaVo.Core.Eco
{
    /// <summary>
    /// Outcome of a storage reliability query for a single drive.
    /// </summary>
    internal sealed record DriveLogRead(
        int Disk,
        DriveLogPage? Page,
        int Error,
        string Step)
    {
        /// <summary>
        /// True when the log page was decoded successfully.
        /// </summary>
        internal bool Ok => Page != null;
    }

    /// <summary>
    /// Decoded NVMe Health Information log page.
    /// </summary>
    internal sealed record DriveLogPage(
        byte CriticalWarning,
        int? TemperatureKelvin,
        byte AvailableSpare,
        byte PercentageUsed,
        UInt128 DataUnitsRead,
        UInt128 DataUnitsWritten,
        UInt128 PowerOnHours,
        UInt128 UnsafeShutdowns,
        UInt128 MediaErrors)
    {
        /// <summary>
        /// Bytes represented by one NVMe data unit of 1,000 x 512 bytes.
        /// </summary>
        internal const double BytesPerDataUnit = 512_000;
    }

    /// <summary>
    /// Snapshot of the performance counters of a physical drive.
    /// </summary>
    internal readonly record struct DiskCounterSample(
        int Disk,
        long BytesRead,
        long BytesWritten,
        long ReadTime,
        long WriteTime,
        long IdleTime,
        uint ReadCount,
        uint WriteCount,
        uint QueueDepth,
        long QueryTime);
}
