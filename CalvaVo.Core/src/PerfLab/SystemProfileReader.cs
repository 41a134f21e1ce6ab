/*
 * Builds a profile of the running Windows machine from a fixed sequence of WMI queries and a few
 * registry reads, then returns it as a SystemProfile in which readings that never arrived stay
 * null. Read reports progress from step 0 to step 8 of eight around its stages. Every WMI call
 * goes through Query, which swallows failures and returns an empty list, so a class that fails
 * only leaves its fields null. Text and Number turn a missing or unconvertible property into "" or
 * 0, so callers treat empty and zero as "not reported". WorstDiskHealth runs three storage probes
 * and hands them to the pure CombineDiskHealth, and DiskMedia supplies both the system drive's
 * media and HasSsd.
 */
using System.Management;
using CalvaVo.Core.Hardware;
using Microsoft.Win32;

namespace CalvaVo.Core.PerfLab;

/// <summary>
/// Reads the machine's own account of its hardware through WMI and the
/// registry. The figures are what the computer says about itself.
/// </summary>
public static class SystemProfileReader
{
    /// <summary>
    /// The wear percentage from which an SSD counts as worn.
    /// </summary>
    internal const int WornSsdPercent = 90;

    public static SystemProfile Read()
    {
        OperationProgress.Report(OperationProgress.Text("progress.profile.checks"), 0, 8, OperationProgress.Text("progress.profile.system-identity"));
        // Null means the machine did not say. ram starts at 0 and is turned back into null at the
        // end if no module reported a positive size.
        string? maker = null, model = null, cpu = null, ramType = null,
                ramForm = null, gpu = null;
        bool? portable = null;
        int? cores = null, threads = null, speed = null, slots = null;
        long ram = 0;
        long? maxBytes = null, vram = null;
        var modules = new List<long>();
        string? systemMedia = null;
        // If several rows come back, the last one wins.
        foreach (var o in Query(null, "SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem"))
        {
            maker = Text(o, "Manufacturer");
            model = Text(o, "Model");
            // PCSystemType 2 and 8 count as portable, 1 and 3-7 as not;
            // anything else is left open.
            portable = Number(o, "PCSystemType") switch
            {
                2 or 8 => true,
                1 or 3 or 4 or 5 or 6 or 7 => false,
                _ => null,
            };
        }
        // When PCSystemType left the question open, the chassis type decides.
        if (portable == null)
            foreach (var o in Query(null, "SELECT ChassisTypes FROM Win32_SystemEnclosure"))
            {
                // Only the first chassis code is used. If the property is not a ushort array,
                // portable stays null.
                var types = o["ChassisTypes"] as ushort[];
                if (types is { Length: > 0 })
                    portable = ChassisIsPortable(types[0]);
            }

        OperationProgress.Report(OperationProgress.Text("progress.profile.checks"), 1, 8, OperationProgress.Text("progress.profile.processor"));
        // Cores and threads are summed across sockets, while the name is taken from the last row.
        // For example, two 8-core, 16-thread processors give 16 cores and 32 threads.
        foreach (var o in Query(null, "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
        {
            cpu = Text(o, "Name").Trim();
            cores = (cores ?? 0) + (int)Number(o, "NumberOfCores");
            threads = (threads ?? 0) + (int)Number(o, "NumberOfLogicalProcessors");
        }

        OperationProgress.Report(OperationProgress.Text("progress.profile.checks"), 2, 8, OperationProgress.Text("progress.profile.memory-modules"));
        foreach (var o in Query(null, "SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, FormFactor FROM Win32_PhysicalMemory"))
        {
            long size = Number(o, "Capacity");
            if (size <= 0) continue; // an empty array socket reports nothing
            modules.Add(size);
            ram += size;
            // Any result other than "RAM", null included, overwrites ramType, so the last such
            // module decides.
            string? memoryType = HardwareInventory.MemoryType(Number(o, "SMBIOSMemoryType"));
            if (memoryType != "RAM") ramType = memoryType;
            int moduleSpeed = (int)Number(o, "Speed");
            // The slowest positive module speed is kept. For example, modules at 3200 and 2666
            // give 2666.
            if (moduleSpeed > 0) speed = speed == null ? moduleSpeed : Math.Min(speed.Value, moduleSpeed);
            long form = Number(o, "FormFactor");
            // Only codes 8 and 12 are mapped. Any other code keeps the earlier value, so one
            // unrecognised module does not erase a known form factor.
            ramForm = form is 8 ? "DIMM" : form is 12 ? "SO-DIMM" : ramForm;
        }

        OperationProgress.Report(OperationProgress.Text("progress.profile.checks"), 3, 8, OperationProgress.Text("progress.profile.memory-slots"));
        // Slot counts and maximum capacities are summed over every array that matches Use = 3.
        foreach (var o in Query(null, "SELECT MemoryDevices, MaxCapacityEx, MaxCapacity FROM Win32_PhysicalMemoryArray WHERE Use = 3"))
        {
            int devices = (int)Number(o, "MemoryDevices");
            if (devices > 0) slots = (slots ?? 0) + devices;
            long capacity = Number(o, "MaxCapacityEx");
            if (capacity <= 0) capacity = Number(o, "MaxCapacity");
            // For example, 33554432 KB × 1024 = 34359738368 bytes, which is 32 GiB.
            if (capacity > 0) maxBytes = (maxBytes ?? 0) + capacity * 1024; // both are in KB
        }

        OperationProgress.Report(OperationProgress.Text("progress.profile.checks"), 4, 8, OperationProgress.Text("progress.profile.graphics"));
        foreach (var o in Query(null, "SELECT Name, PNPDeviceID FROM Win32_VideoController"))
        {
            string adapter = Text(o, "Name");
            // Adapters whose names start with "Microsoft" are skipped, so they can never become
            // gpu.
            if (adapter.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) continue;
            long? adapterVram = VideoMemoryFromRegistry(adapter);
            // The first adapter is taken, and a later one replaces it only with strictly more
            // registry VRAM, where unknown counts as 0. An adapter with no VRAM reading followed
            // by one reporting 4 GB ends on the second.
            if (gpu == null || (adapterVram ?? 0) > (vram ?? 0)) { gpu = adapter; vram = adapterVram; }
        }

        OperationProgress.Report(OperationProgress.Text("progress.profile.checks"), 5, 8, OperationProgress.Text("progress.profile.storage"));
        var diskMedia = DiskMedia();
        // A root of "C:\" becomes "C", the form of the keys DiskMedia uses; its dictionary ignores
        // case.
        string? drive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\', ':');
        string? media = null;
        if (drive != null && diskMedia.TryGetValue(drive, out string? m)) media = m;
        long? free = null, total = null;
        try
        {
            // If DriveInfo throws, free and total stay null.
            var info = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            free = info.AvailableFreeSpace;
            total = info.TotalSize;
        }
        catch { }

        OperationProgress.Report(OperationProgress.Text("progress.profile.checks"), 6, 8, OperationProgress.Text("progress.profile.display"));
        int? width = null, height = null, refresh = null;
        // The first adapter that reports a positive width supplies all three display values, and
        // the loop stops there.
        foreach (var o in Query(null, "SELECT CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
        {
            int w = (int)Number(o, "CurrentHorizontalResolution");
            if (w <= 0) continue;
            width = w;
            height = (int)Number(o, "CurrentVerticalResolution");
            int rate = (int)Number(o, "CurrentRefreshRate"); // 0 or 1 mean "default, not reported"
            refresh = rate > 1 ? rate : null;
            break;
        }

        OperationProgress.Report(OperationProgress.Text("progress.profile.checks"), 7, 8, OperationProgress.Text("progress.profile.windows-version"));
        string? windows = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // Any exception while reading the key leaves windows null.
            windows = $"{key?.GetValue("DisplayVersion")} (build {key?.GetValue("CurrentBuild")}.{key?.GetValue("UBR")})";
        }
        catch { }
        OperationProgress.Report(OperationProgress.Text("progress.profile.checks"), 8, 8, OperationProgress.Text("progress.profile.profile-read"));

        // HasSsd is null when DiskMedia mapped no drive letter. Otherwise it is true if any
        // lettered drive is an SSD.
        return new SystemProfile
        {
            Manufacturer = Blank(maker), Model = Blank(model), IsLaptop = portable,
            CpuName = Blank(cpu), CpuCores = cores, CpuThreads = threads,
            RamBytes = ram > 0 ? ram : null, RamType = ramType, RamSpeedMHz = speed, RamFormFactor = ramForm,
            RamModules = modules, RamSlots = slots, RamMaxBytes = maxBytes,
            GpuName = gpu, VramBytes = vram,
            SystemDriveMedia = media, SystemDriveFreeBytes = free, SystemDriveTotalBytes = total,
            HasSsd = diskMedia.Count == 0 ? null : diskMedia.Values.Contains("SSD"),
            ScreenWidth = width, ScreenHeight = height, RefreshHz = refresh,
            WindowsBuild = windows,
        };
    }

    /// <summary>
    /// 0 good, 1 worn, 2 failing, null when the drives report nothing (a
    /// virtual machine, or an OS without the storage WMI classes).
    /// </summary>
    public static int? WorstDiskHealth()
    {
        // Each Query runs at once, but the Select projections are lazy, so the Number conversions
        // happen inside CombineDiskHealth.
        OperationProgress.Report(OperationProgress.Text("progress.drive.checks"), 0, 3, OperationProgress.Text("progress.drive.drive-reported-status"));
        // The reported status, the failure prediction and the wear count
        // are combined; the worst reading wins.
        var healthStatus = Query("\\\\.\\root\\microsoft\\windows\\storage",
            "SELECT HealthStatus FROM MSFT_PhysicalDisk").Select(o => (int)Number(o, "HealthStatus"));
        OperationProgress.Report(OperationProgress.Text("progress.drive.checks"), 1, 3, OperationProgress.Text("progress.drive.failure-prediction"));
        var predictFailure = Query("\\\\.\\root\\wmi",
            "SELECT PredictFailure FROM MSStorageDriver_FailurePredictStatus").Select(o =>
            o["PredictFailure"] is bool b ? (bool?)b : null);
        OperationProgress.Report(OperationProgress.Text("progress.drive.checks"), 2, 3, OperationProgress.Text("progress.drive.drive-wear"));
        var wear = Query("\\\\.\\root\\microsoft\\windows\\storage",
            "SELECT Wear FROM MSFT_StorageReliabilityCounter").Select(o => (int)Number(o, "Wear"));
        OperationProgress.Report(OperationProgress.Text("progress.drive.checks"), 3, 3, OperationProgress.Text("progress.drive.drive-readings-returned"));
        return CombineDiskHealth(healthStatus, predictFailure, wear);
    }

    /// <summary>
    /// The three drive-health probes resolved into Good (0), Worn (1) or
    /// Failing (2) — the worst reading wins, and null means nothing
    /// answered. Split out of <see cref="WorstDiskHealth"/> because the
    /// combination is pure and the probes are not.
    /// </summary>
    internal static int? CombineDiskHealth(
        IEnumerable<int> healthStatus,
        IEnumerable<bool?> predictFailure,
        IEnumerable<int> wearPercent)
    {
        // The result stays null until some reading is accepted, and any accepted reading makes it
        // at least 0. For example, status {0}, prediction {false} and wear {95} give 1, while
        // status 5 or wear 120 are dropped.
        int? worst = null;
        // A value outside the known bands is not a reading.
        foreach (int status in healthStatus)
            if (status is >= 0 and <= 2) worst = Math.Max(worst ?? 0, status);
        // A prediction of false is still a reading. It counts as Good, so the result is no longer
        // null.
        foreach (bool? p in predictFailure)
            if (p is { } predicted) worst = Math.Max(worst ?? 0, predicted ? 2 : 0);
        // Wear from WornSsdPercent to 100 can raise the level to Worn but never to Failing. Wear
        // below that band is not counted, so wear of 50 on its own still returns null.
        foreach (int pct in wearPercent)
            if (pct is >= WornSsdPercent and <= 100) worst = Math.Max(worst ?? 0, 1);
        return worst;
    }

    /// <summary>
    /// SMBIOS enclosure codes: portable cases (laptops, notebooks,
    /// handhelds, tablets, convertibles, detachables) read as portable,
    /// desktop cases as desktops, and the rest stays unknown.
    /// </summary>
    internal static bool? ChassisIsPortable(ushort type) => type switch
    {
        8 or 9 or 10 or 11 or 14 or 30 or 31 or 32 => true,
        3 or 4 or 5 or 6 or 7 or 13 or 15 or 16 or 35 or 36 => false,
        _ => null,
    };

    /// <summary>
    /// Physical disk number → media type, and then drive letter → media
    /// type through the partitions that name both.
    /// </summary>
    internal static Dictionary<string, string> DiskMedia()
    {
        // Keys are the DeviceId text. MediaType 3 maps to HDD and 4 to SSD, and every other code
        // is dropped.
        var byNumber = new Dictionary<string, string>();
        foreach (var o in Query("\\\\.\\root\\microsoft\\windows\\storage",
            "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"))
        {
            string? media = Number(o, "MediaType") switch { 3 => "HDD", 4 => "SSD", _ => null };
            if (media != null) byNumber[Text(o, "DeviceId")] = media;
        }

        var byDrive = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in Query("\\\\.\\root\\microsoft\\windows\\storage",
            "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
        {
            // A '\0' character means the partition has no letter.
            string? letter = o["DriveLetter"] is char c and not '\0' ? c.ToString() : null;
            // DiskNumber is turned into a string so it matches the DeviceId key, for example 0
            // becomes "0". If a letter repeats, the last partition wins.
            if (letter != null && byNumber.TryGetValue(Number(o, "DiskNumber").ToString(), out string? media))
                byDrive[letter] = media;
        }
        return byDrive;
    }

    /// <summary>
    /// Win32_VideoController's AdapterRAM is a 32-bit field and tops out
    /// at 4 GB; the display adapter class key's
    /// "HardwareInformation.qwMemorySize" does not.
    /// </summary>
    static long? VideoMemoryFromRegistry(string adapter)
    {
        try
        {
            using var classKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (classKey == null) return null;
            // Only numeric subkey names are treated as adapter instances.
            foreach (string name in classKey.GetSubKeyNames())
            {
                if (!name.All(char.IsDigit)) continue;
                using var instance = classKey.OpenSubKey(name);
                // The instance is matched to the WMI adapter name through DriverDesc, ignoring
                // case. A match without a usable size lets the search go on to later instances.
                if (!string.Equals(instance?.GetValue("DriverDesc") as string, adapter,
                        StringComparison.OrdinalIgnoreCase)) continue;
                object? raw = instance!.GetValue("HardwareInformation.qwMemorySize");
                if (raw is long v && v > 0) return v; // REG_QWORD reads back as a long
                // A binary value is read from its first 8 bytes in the machine's byte order.
                if (raw is byte[] bytes && bytes.Length >= 8) return BitConverter.ToInt64(bytes, 0);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Empty text and the placeholder phrases become null; anything else is trimmed.
    /// </summary>
    static string? Blank(string? s)
        => string.IsNullOrWhiteSpace(s) || s.Contains("To be filled", StringComparison.OrdinalIgnoreCase)
            || s.Contains("System Product Name", StringComparison.OrdinalIgnoreCase) ? null : s.Trim();

    /// <summary>
    /// Every failure here reads as "nothing answered" rather than
    /// stopping the read behind it.
    /// </summary>
    static List<ManagementBaseObject> Query(string? scope, string wql)
    {
        // The tests run in order on the query text. For example, Win32_PhysicalMemoryArray gives
        // "memory", MSFT_StorageReliabilityCounter gives "drive health and storage", and
        // Win32_ComputerSystem gives "system details".
        string area = wql.Contains("Processor") ? "processor" : wql.Contains("Memory") ? "memory" : wql.Contains("Video") ? "graphics" : wql.Contains("Disk") || wql.Contains("Storage") || wql.Contains("Partition") ? "drive health and storage" : "system details";
        OperationProgress.WaitForSystem(OperationProgress.Text("progress.message.read-hardware-information"), OperationProgress.Text("progress.message.reading") + area + OperationProgress.Text("progress.message.windows-is-answering-d6e20e"));
        var rows = new List<ManagementBaseObject>();
        try
        {
            // With no scope, the searcher uses the default WMI namespace.
            using var searcher = scope == null
                ? new ManagementObjectSearcher(wql)
                : new ManagementObjectSearcher(scope, wql);
            // Each query may wait up to eight seconds.
            searcher.Options.Timeout = TimeSpan.FromSeconds(8);
            using var results = searcher.Get();
            // Rows are collected before the searcher and results are disposed. Rows added before
            // an exception during enumeration are still returned.
            foreach (var o in results) rows.Add(o);
        }
        catch { }
        return rows;
    }

    static string Text(ManagementBaseObject o, string name)
    {
        // A missing property or a failed read gives "".
        try { return Convert.ToString(o[name]) ?? ""; }
        catch { return ""; }
    }

    // WMI returns CIM_UINT64 as a string; the rest as native ints.
    static long Number(ManagementBaseObject o, string name)
    {
        // Null or unconvertible values give 0, so 0 doubles as "absent" for every caller.
        try { return o[name] == null ? 0 : Convert.ToInt64(o[name]); }
        catch { return 0; }
    }
}
