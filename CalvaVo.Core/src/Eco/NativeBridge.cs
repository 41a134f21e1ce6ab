/*
 * Reads processor clocks, per-core times, timer resolution, power source, disk counters and the
 * NVMe health log through P/Invoke, and maps each native struct or raw byte buffer into a sample
 * record. The methods share no state and can be called in any order. Each one checks for Windows
 * first, then makes its call. A missing DLL or entry point becomes "no reading", but any other
 * exception reaches the caller. The two disk reads open \\.\PhysicalDriveN on every call and
 * dispose the handle when they return.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CalvaVo.Core.Eco;

/// <summary>
/// The Windows calls behind a <see cref="RawFrame"/>. Where Windows can't answer (another OS, a
/// missing entry point, a refused device) each read gives its "no reading": an empty array, null,
/// or a <see cref="DriveLogRead"/> without a page that names the failed step.
/// </summary>
internal static class NativeBridge
{
    private const int ProcessorInformation = 11;                // POWER_INFORMATION_LEVEL
    private const int SystemProcessorPerformanceInformation = 8;
    private const uint IoctlDiskPerformance = 0x70020;
    private const uint IoctlStorageQueryProperty = 0x2D1400;
    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;

    internal static CoreClockSample[] ReadCoreClocks()
    {
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            // The buffer holds one struct per logical processor, and its byte length is that count
            // times the marshalled struct size. A non-zero status is a failure and gives an empty
            // array.
            var info = new ProcessorPowerInformation[Environment.ProcessorCount];
            if (CallNtPowerInformation(ProcessorInformation, IntPtr.Zero, 0, info,
                    (uint)(info.Length * Marshal.SizeOf<ProcessorPowerInformation>())) != 0) return [];
            return info.Select(p => new CoreClockSample((int)p.Number, p.MaxMhz, p.CurrentMhz, p.MhzLimit)).ToArray();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return []; }
    }

    internal static CoreTimeSample[] ReadCoreTimes()
    {
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            var info = new ProcessorPerformanceInformation[Environment.ProcessorCount];
            // The call reports how many bytes it wrote, and dividing by the struct size gives the
            // number of filled entries. With the 48-byte struct, 384 written bytes keep 8 cores
            // and drop any unfilled slots.
            if (NtQuerySystemInformation(SystemProcessorPerformanceInformation, info,
                    info.Length * Marshal.SizeOf<ProcessorPerformanceInformation>(), out var written) != 0) return [];
            // Kernel time includes idle time, as Transform expects.
            return info.Take(written / Marshal.SizeOf<ProcessorPerformanceInformation>())
                .Select(p => new CoreTimeSample(p.Idle, p.Kernel, p.User, p.Dpc, p.Interrupt, p.InterruptCount)).ToArray();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return []; }
    }

    /// <summary>Timer resolution in 100 ns units; null when it can't be read.</summary>
    internal static TimerSample? ReadTimer()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // A status of 0 is success. The native maximum and minimum map to coarsest and finest
            // in that order.
            return NtQueryTimerResolution(out var coarsest, out var finest, out var current) == 0
                ? new TimerSample(coarsest, finest, current) : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    /// <summary>True on battery, false on mains, null when Windows doesn't know.</summary>
    internal static bool? ReadOnBattery()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            if (!GetSystemPowerStatus(out var status)) return null;
            // ACLineStatus 0 is offline, so the machine is on battery, and 1 is online. Any other
            // value, such as the unknown marker, gives null.
            return status.ACLineStatus switch { 0 => true, 1 => false, _ => null };
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    /// <summary>IOCTL_DISK_PERFORMANCE on \\.\PhysicalDrive{disk}; null when the disk doesn't answer.</summary>
    internal static DiskCounterSample? ReadDiskCounters(int disk)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Access 0 asks for no read or write rights, which is enough for this query.
            using var h = Open(disk, 0);
            var b = new byte[88]; // DISK_PERFORMANCE
            // The last field read is the 8-byte value at offset 56, so fewer than 64 returned
            // bytes cannot fill the sample.
            if (h.IsInvalid || !DeviceIoControl(h, IoctlDiskPerformance, null, 0, b, b.Length, out var n, IntPtr.Zero) || n < 64)
                return null;
            long L(int at) => BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(at));
            uint U(int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
            return new DiskCounterSample(disk, L(0), L(8), L(16), L(24), L(32), U(40), U(44), U(48), L(56));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    /// <summary>
    /// The NVMe SMART / health information log page (log 02h) through IOCTL_STORAGE_QUERY_PROPERTY
    /// with StorageDeviceProtocolSpecificProperty.
    /// </summary>
    internal static DriveLogRead ReadDriveLog(int disk)
    {
        // The last argument names the step that ended the read. The error is 0 when there is no
        // Win32 code to report.
        if (!OperatingSystem.IsWindows()) return new(disk, null, 0, "platform");
        try
        {
            // The log query opens the drive with read and write access, unlike the counter read.
            using var h = Open(disk, GenericRead | GenericWrite);
            if (h.IsInvalid) return new(disk, null, Marshal.GetLastWin32Error(), "open");
            // STORAGE_PROPERTY_QUERY (8 bytes) + STORAGE_PROTOCOL_SPECIFIC_DATA (40) + the 512-byte page.
            var b = new byte[8 + 40 + 512];
            // The request starts with the property id at 0 and the query type at 4. The
            // protocol-specific data follows at 8, so its offset of 40 puts the page at byte 48,
            // and 48 + 512 fills the 560-byte buffer.
            void Put(int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at), value);
            Put(0, 50);     // StorageDeviceProtocolSpecificProperty
            Put(4, 0);      // PropertyStandardQuery
            Put(8, 3);      // ProtocolTypeNvme
            Put(12, 2);     // NVMeDataTypeLogPage
            Put(16, 2);     // NVME_LOG_PAGE_HEALTH_INFO
            Put(24, 40);    // ProtocolDataOffset, from the start of the protocol data
            Put(28, 512);   // ProtocolDataLength
            // The same buffer is passed as input and output, so the answer overwrites the request.
            if (!DeviceIoControl(h, IoctlStorageQueryProperty, b, b.Length, b, b.Length, out _, IntPtr.Zero))
                return new(disk, null, Marshal.GetLastWin32Error(), "query");
            // The answer is a STORAGE_PROTOCOL_DATA_DESCRIPTOR: Version, Size, then the protocol data.
            int offset = 8 + BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(24));
            // In the answer, the protocol data again starts after 8 bytes, so its offset field
            // sits at 24 and its length field at 28.
            int length = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(28));
            // The last field read spans bytes 160 to 175 of the page, so at least 176 bytes must
            // be present. An offset field of 40 gives offset 48, and 48 + 176 = 224 fits in 560.
            if (length < 176 || offset < 8 || offset + 176 > b.Length) return new(disk, null, 0, "decode");
            UInt128 W(int at) => BinaryPrimitives.ReadUInt128LittleEndian(b.AsSpan(offset + at, 16));
            // The offsets follow the NVMe health log: critical warning at 0, composite temperature
            // in kelvin at 1, available spare at 3, percentage used at 5, then data units read and
            // written, power-on hours, unsafe shutdowns and media errors. A temperature of 0 is
            // taken as no reading.
            int kelvin = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(offset + 1));
            return new(disk, new DriveLogPage(b[offset], kelvin == 0 ? null : kelvin, b[offset + 3], b[offset + 5],
                W(32), W(48), W(128), W(144), W(160)), 0, "ok");
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return new(disk, null, 0, "platform");
        }
    }

    /// <summary>
    /// Share mode 3 lets other handles keep reading and writing the drive. Callers must check
    /// IsInvalid themselves.
    /// </summary>
    private static SafeFileHandle Open(int disk, uint access)
        => CreateFile($@"\\.\PhysicalDrive{disk}", access, 3 /* share read | write */, IntPtr.Zero,
            3 /* OPEN_EXISTING */, 0, IntPtr.Zero);

    /// <summary>
    /// Field order and types must match the native layout, because the array is filled by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessorPowerInformation
    {
        public uint Number, MaxMhz, CurrentMhz, MhzLimit, MaxIdleState, CurrentIdleState;
    }

    /// <summary>SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION with its reserved fields named.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessorPerformanceInformation
    {
        public long Idle, Kernel, User, Dpc, Interrupt;
        public uint InterruptCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        /// <summary>
        /// Four bytes followed by two ints, in the native order.
        /// </summary>
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("powrprof.dll")]
    private static extern uint CallNtPowerInformation(int level, IntPtr input, uint inputLength,
        [Out] ProcessorPowerInformation[] output, uint outputLength);

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass,
        [Out] ProcessorPerformanceInformation[] info, int length, out int returnLength);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint maximum, out uint minimum, out uint current);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    /// <summary>
    /// SetLastError is what lets ReadDriveLog report Marshal.GetLastWin32Error after a failed open
    /// or query.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// The input may be null, as in the disk counter query, which sends no request data.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? input, int inputLength,
        [Out] byte[] output, int outputLength, out int returned, IntPtr overlapped);
}
