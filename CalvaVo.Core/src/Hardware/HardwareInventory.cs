/*
 * Builds a read-only hardware inventory on Windows by querying WMI and the drive list, and turns
 * each reading into display rows. Read calls the subsystem readers in a fixed order; each one
 * appends rows to a single shared list, and a progress report is sent before and after each step.
 * The Query overloads swallow every failure and return whatever they collected, so an absent WMI
 * class or namespace removes only that subsystem's rows. The Text, Number and NumberOrNull helpers
 * turn missing or unconvertible properties into empty, zero or null values. Storage joins each
 * physical disk to its firmware reliability counters by device id, after FromRaw has discarded
 * implausible values.
 */
using System.Globalization;
using System.Management;
namespace CalvaVo.Core.Hardware;

/// <summary>
/// Any field may be null when the drive did not report it or when FromRaw rejected the value as a
/// placeholder.
/// </summary>
public sealed record DiskReliability(int? TemperatureC, int? WearPercent, long? PowerOnHours, long? ReadErrorsTotal, long? WriteErrorsTotal)
{
    /// <summary>
    /// True only when all five readings are null, for example when every field of a counter row
    /// failed FromRaw's range checks.
    /// </summary>
    public bool IsEmpty => TemperatureC is null && WearPercent is null && PowerOnHours is null && ReadErrorsTotal is null && WriteErrorsTotal is null;
}

/// <summary>
/// The scan's hardware overview working area.
/// </summary>
public sealed class HardwareInventory
{
    /// <summary>Used-space percentage at which an internal drive is flagged low on space.</summary>
    public const int CapacityWarnUsedPercent = 90;

    /// <summary>Free bytes below which an internal drive is flagged low on space.</summary>
    public const long CapacityWarnFreeBytes = 10L * 1024 * 1024 * 1024;

    /// <summary>
    /// Returns rows in step order: CPU, board, memory, graphics, storage, network, battery,
    /// temperature, capacity. The count reported after each step is the running total of
    /// parts.Count, not the number of rows that step added. If all nine steps find nothing, the
    /// only row is the temperature step's placeholder.
    /// </summary>
    public static IReadOnlyList<Part> Read()
    {
        var parts = new List<Part>();
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 0, 9, OperationProgress.Text("progress.message.reading-cpu-windows-does-not-expose-progress-within-this-check"), true);
        Cpu(parts);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 1, 9, OperationProgress.Text("progress.message.0-readings-returned", parts.Count), true);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 1, 9, OperationProgress.Text("progress.message.reading-motherboard-windows-does-not-expose-progress-within-this-check"), true);
        Motherboard(parts);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 2, 9, OperationProgress.Text("progress.message.0-readings-returned", parts.Count), true);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 2, 9, OperationProgress.Text("progress.message.reading-memory-windows-does-not-expose-progress-within-this-check"), true);
        Memory(parts);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 3, 9, OperationProgress.Text("progress.message.0-readings-returned", parts.Count), true);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 3, 9, OperationProgress.Text("progress.message.reading-graphics-windows-does-not-expose-progress-within-this-check"), true);
        Graphics(parts);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 4, 9, OperationProgress.Text("progress.message.0-readings-returned", parts.Count), true);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 4, 9, OperationProgress.Text("progress.message.reading-storage-windows-does-not-expose-progress-within-this-check"), true);
        Storage(parts);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 5, 9, OperationProgress.Text("progress.message.0-readings-returned", parts.Count), true);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 5, 9, OperationProgress.Text("progress.message.reading-network-windows-does-not-expose-progress-within-this-check"), true);
        Network(parts);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 6, 9, OperationProgress.Text("progress.message.0-readings-returned", parts.Count), true);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 6, 9, OperationProgress.Text("progress.message.reading-battery-windows-does-not-expose-progress-within-this-check"), true);
        Battery(parts);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 7, 9, OperationProgress.Text("progress.message.0-readings-returned", parts.Count), true);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 7, 9, OperationProgress.Text("progress.message.reading-temperatures-windows-does-not-expose-progress-within-this-check"), true);
        Temperatures(parts);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 8, 9, OperationProgress.Text("progress.message.0-readings-returned", parts.Count), true);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 8, 9, OperationProgress.Text("progress.message.reading-capacity-windows-does-not-expose-progress-within-this-check"), true);
        Capacity(parts);
        OperationProgress.Report(OperationProgress.Text("progress.message.hardware-checks"), 9, 9, OperationProgress.Text("progress.message.0-readings-returned", parts.Count), true);
        return parts;
    }

    private static void Cpu(List<Part> parts)
    {
        // Adds one row per processor instance that WMI returns, so a machine with two sockets gets
        // two CPU rows.
        foreach (var o in Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, Manufacturer, SocketDesignation FROM Win32_Processor"))
        {
            var cores = Text(o, "NumberOfCores");
            var threads = Text(o, "NumberOfLogicalProcessors");
            var mhz = Text(o, "MaxClockSpeed");
            parts.Add(new Part { Group = "hw.group.cpu", Name = Text(o, "Name").Trim(), Detail = $"{cores} cores · {threads} threads · {mhz} MHz · socket {Text(o, "SocketDesignation")}" });
        }
    }

    /// <summary>
    /// Board rows come first and BIOS rows follow. Both share one group.
    /// </summary>
    private static void Motherboard(List<Part> parts)
    {
        foreach (var o in Query("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard"))
            parts.Add(new Part { Group = "hw.group.board", Name = $"{Text(o, "Manufacturer")} {Text(o, "Product")}".Trim() });
        foreach (var o in Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
        {
            // A BIOS release date that WmiDate cannot parse leaves the date and age out of the
            // detail, leaving only the manufacturer.
            var released = WmiDate(Text(o, "ReleaseDate"));
            // Age is whole years, truncated: a release 1000 days ago gives 1000 / 365.25 = 2.74,
            // shown as "2 years old".
            var age = released is null ? "" : $" · {(int)((DateTime.Now - released.Value).TotalDays / 365.25)} years old";
            parts.Add(new Part { Group = "hw.group.board", Name = "BIOS " + Text(o, "SMBIOSBIOSVersion"), Detail = Text(o, "Manufacturer") + (released is null ? "" : $" · {released:yyyy-MM-dd}{age}") });
        }
    }

    private static void Memory(List<Part> parts)
    {
        // The total and the stick count are summed across all modules before the array rows below
        // use them.
        long total = 0;
        int sticks = 0;
        foreach (var o in Query("SELECT Capacity, Speed, Manufacturer, PartNumber, SMBIOSMemoryType, DeviceLocator FROM Win32_PhysicalMemory"))
        {
            sticks++;
            // A module whose Capacity is missing counts as a stick but adds 0 bytes to the total.
            var capacity = Number(o, "Capacity");
            total += capacity;
            parts.Add(new Part { Group = "hw.group.memory", Name = RainEngine.FormatSize(capacity) + " " + MemoryType(Number(o, "SMBIOSMemoryType")), Detail = $"{Text(o, "Manufacturer").Trim()} {Text(o, "PartNumber").Trim()} · {Text(o, "Speed")} MHz · slot {Text(o, "DeviceLocator")}" });
        }
        foreach (var o in Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray"))
        {
            // An array that reports 0 or no MemoryDevices adds no summary row. With 2 sticks in 4
            // slots, the row reads "2 of 4 slots used" and carries the free-slot note.
            var slots = (int)Number(o, "MemoryDevices");
            if (slots > 0)
                parts.Add(new Part { Group = "hw.group.memory", Name = RainEngine.FormatSize(total) + " in total", Detail = $"{sticks} of {slots} slots used", NoteKey = sticks < slots ? "hw.note.freeslot" : null });
        }
    }

    private static void Graphics(List<Part> parts)
    {
        foreach (var o in Query("SELECT Name, AdapterRAM, DriverVersion, DriverDate, VideoModeDescription FROM Win32_VideoController"))
        {
            // AdapterRAM is shown only when it is positive. A missing value becomes 0 and is left
            // out of the detail.
            var ram = Number(o, "AdapterRAM");
            var driver = WmiDate(Text(o, "DriverDate"));
            // A driver date more than 1095 days old adds the old-driver note. An unparseable date
            // never does.
            var stale = driver is not null && (DateTime.Now - driver.Value).TotalDays > 1095;
            parts.Add(new Part { Group = "hw.group.gpu", Name = Text(o, "Name"), Detail = (ram > 0 ? RainEngine.FormatSize(ram) + " · " : "") + "driver " + Text(o, "DriverVersion") + (driver is null ? "" : $" · {driver:yyyy-MM-dd}"), NoteKey = stale ? "hw.note.olddriver" : null, IsWarning = false });
        }
    }

    private static void Storage(List<Part> parts)
    {
        // Loaded once before the disk loop. The map may be empty, and then every disk falls
        // through to the no-counters row.
        var counters = ReliabilityCounters();
        foreach (var o in Query("\\\\.\\root\\microsoft\\windows\\storage", "SELECT FriendlyName, MediaType, Size, HealthStatus, DeviceId, BusType FROM MSFT_PhysicalDisk"))
        {
            var media = Number(o, "MediaType");
            // Only media codes 3, 4 and 5 get a label. Any other code gives an empty string, which
            // the Where filter drops from the detail.
            var mediaName = media switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "" };
            var health = Number(o, "HealthStatus");
            var deviceId = Text(o, "DeviceId");
            // When the disk has no counter row, reliability stays null and temperature becomes 0,
            // which hides the reading.
            counters.TryGetValue(deviceId, out var reliability);
            var temperature = reliability?.TemperatureC ?? 0;
            parts.Add(new Part
            {
                Group = "hw.group.storage",
                Name = Text(o, "FriendlyName"),
                Detail = string.Join(" · ", new[] { RainEngine.FormatSize(Number(o, "Size")), mediaName, BusType(Number(o, "BusType")) }.Where(x => x.Length > 0)),
                Reading = temperature > 0 ? $"{temperature} °C" : null,
                NoteKey = health != 0 ? "hw.note.diskhealth" : temperature >= 60 ? "hw.note.diskhot" : null,
                IsWarning = health != 0 || temperature >= 60,
                Evidence = temperature > 0 ? EvidenceTag.FromDevice : null,
            });
            // Wear is shown only for solid-state media or for bus code 17, which BusType maps to
            // NVMe. The caller passes this flag because the rotating-disk case hides wear.
            var isSolidState = mediaName is "SSD" or "SCM";
            // Each disk always yields two rows: the summary row above and this reliability row,
            // even when no counters exist.
            parts.Add(ReliabilityPart(Text(o, "FriendlyName"), reliability, isSolidState || Number(o, "BusType") == 17));
        }
    }

    /// <summary>
    /// One row characterising what the drive's own firmware reported about its health, or — where
    /// it reported nothing — a row saying so rather than leaving the card unexplained.
    /// </summary>
    internal static Part ReliabilityPart(string diskName, DiskReliability? counters, bool isSolidState)
    {
        // Parts are added in a fixed order: wear, hours, read errors, write errors. For example,
        // an SSD with wear 3 and 1200 hours gives "wear 3 % · 1,200 h powered on", with digit
        // grouping from the current culture.
        var details = new List<string>();
        if (counters is not null)
        {
            // A spinning disk that reports only wear ends up with no details, so it gets the
            // no-counters row.
            if (counters.WearPercent is { } wear && isSolidState)
                details.Add($"wear {wear} %");
            if (counters.PowerOnHours is { } hours)
                details.Add($"{hours:N0} h powered on");
            if (counters.ReadErrorsTotal is { } readErrors)
                details.Add($"read errors {readErrors:N0}");
            if (counters.WriteErrorsTotal is { } writeErrors)
                details.Add($"write errors {writeErrors:N0}");
        }
        // A counters object whose fields are all null, such as a DiskReliability with IsEmpty
        // true, also takes the no-counters branch.
        return details.Count > 0
            ? new Part { Group = "hw.group.storage", Name = diskName, Detail = string.Join(" · ", details), NoteKey = "hw.note.reportedbydrive", Evidence = EvidenceTag.FromDevice }
            : new Part { Group = "hw.group.storage", Name = diskName, Detail = "", NoteKey = "hw.note.nocounters", Evidence = EvidenceTag.None };
    }

    /// <summary>
    /// The drive firmware's own reliability counters, keyed by the storage service's device id.
    /// Empty on a machine where the storage service does not run, or where a drive simply does not
    /// report these counters — the inventory degrades to temperature and SMART status rather than
    /// failing outright.
    /// </summary>
    private static Dictionary<string, DiskReliability> ReliabilityCounters()
    {
        // Ids are matched without regard to case, so a casing difference from MSFT_PhysicalDisk's
        // DeviceId still finds the row. If an id appears twice, the later row overwrites the
        // earlier one.
        var map = new Dictionary<string, DiskReliability>(StringComparer.OrdinalIgnoreCase);
        // Only this query sets a timeout: 8 seconds. On timeout, Query's catch returns whatever
        // rows were already read.
        foreach (var o in Query("\\\\.\\root\\microsoft\\windows\\storage", "SELECT DeviceId, Temperature, Wear, PowerOnHours, ReadErrorsTotal, WriteErrorsTotal FROM MSFT_StorageReliabilityCounter", TimeSpan.FromSeconds(8)))
            map[Text(o, "DeviceId")] = FromRaw(NumberOrNull(o, "Temperature"), NumberOrNull(o, "Wear"), NumberOrNull(o, "PowerOnHours"), NumberOrNull(o, "ReadErrorsTotal"), NumberOrNull(o, "WriteErrorsTotal"));
        return map;
    }

    /// <summary>
    /// Implausible readings become null rather than being shown: a temperature of 0 or 150 °C and above,
    /// negative hours, or a wear value outside 0–255 would all be the firmware's placeholders, and
    /// inventing a value for them is the one thing this inventory refuses to do anywhere.
    /// </summary>
    internal static DiskReliability FromRaw(long? temperature, long? wear, long? powerOnHours, long? readErrors, long? writeErrors) =>
        new(
            temperature is > 0 and < 150 ? (int)temperature.Value : null,
            wear is >= 0 and <= 255 ? (int)wear.Value : null,
            powerOnHours is >= 0 ? powerOnHours : null,
            readErrors is >= 0 ? readErrors : null,
            writeErrors is >= 0 ? writeErrors : null);

    /// <summary>
    /// Examples per field: temperature 0 or 150 becomes null and 45 stays 45; wear 256 becomes
    /// null; hours of -1 becomes null. A null input stays null because the patterns fail to match.
    /// </summary>
    private static void Network(List<Part> parts)
    {
        // Only adapters that are both physical and have a MAC address are listed.
        foreach (var o in Query("SELECT Name, MACAddress, Speed, AdapterType FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND MACAddress IS NOT NULL"))
        {
            // Speed is in bits per second and is divided with integer division, so 1,000,000,000
            // shows as "1000 Mbit/s". A speed of 0 or a missing speed falls back to the adapter
            // type text.
            var speed = Number(o, "Speed");
            parts.Add(new Part { Group = "hw.group.network", Name = Text(o, "Name"), Detail = speed > 0 ? $"{speed / 1_000_000} Mbit/s" : Text(o, "AdapterType") });
        }
    }

    private static void Battery(List<Part> parts)
    {
        // These values come from the root\wmi namespace and are not tied to a particular
        // Win32_Battery row. If several instances return, the last one read wins, and every
        // battery row below uses it.
        long designed = 0, full = 0;
        long? cycles = null;
        foreach (var w in Query("\\\\.\\root\\wmi", "SELECT DesignedCapacity FROM BatteryStaticData"))
            designed = Number(w, "DesignedCapacity");
        foreach (var w in Query("\\\\.\\root\\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
            full = Number(w, "FullChargedCapacity");
        foreach (var w in Query("\\\\.\\root\\wmi", "SELECT CycleCount FROM BatteryCycleCount"))
            cycles = NumberOrNull(w, "CycleCount");
        foreach (var o in Query("SELECT Name, EstimatedChargeRemaining, DesignVoltage FROM Win32_Battery"))
        {
            // Example: a designed capacity of 50000 and a full capacity of 40000 give worn = 20
            // and a reading of "80%". A full capacity of 34000 gives worn = 32, which crosses the
            // 30 warning threshold. A zero on either side gives -1. A full capacity above the
            // designed one gives a negative value. Both of those cases fall back to the
            // charge-remaining text.
            var worn = designed > 0 && full > 0 ? (int)(100.0 - full * 100.0 / designed) : -1;
            parts.Add(new Part
            {
                Group = "hw.group.battery",
                Name = Text(o, "Name"),
                Detail = (worn >= 0 ? RainEngine.FormatSize(full * 1000) + " of " + RainEngine.FormatSize(designed * 1000) + " original" : "") + CycleText(cycles),
                Reading = worn >= 0 ? $"{100 - worn}%" : Text(o, "EstimatedChargeRemaining") + "% charged",
                NoteKey = worn >= 30 ? "hw.note.batteryworn" : null,
                IsWarning = worn >= 30,
                Evidence = worn >= 0 ? EvidenceTag.Estimated(EvidenceSourceKind.DriverOrFirmware) : EvidenceTag.FromWindows,
            });
        }
    }

    /// <summary>The cycle count on a laptop's battery; empty where the machine does not report one.</summary>
    internal static string CycleText(long? cycles) =>
        cycles is > 0 ? $" · {cycles:N0} charge cycles" : "";

    private static void Temperatures(List<Part> parts)
    {
        var any = false;
        // Read via WMI only; nothing here writes or talks to the hardware monitoring driver.
        foreach (var o in Query("\\\\.\\root\\wmi", "SELECT CurrentTemperature, InstanceName FROM MSAcpi_ThermalZoneTemperature"))
        {
            // The raw value is in tenths of a kelvin. For example, 3032 gives 303.2 - 273.15 =
            // 30.05, which rounds to 30 °C.
            var celsius = (int)Math.Round(Number(o, "CurrentTemperature") / 10.0 - 273.15);
            // Zones that read 0 °C or below, or above 150 °C, are skipped as implausible and do
            // not count toward "any".
            if (celsius is <= 0 or > 150) continue;
            any = true;
            parts.Add(new Part { Group = "hw.group.temperature", Name = "hw.name.thermalzone", Detail = Text(o, "InstanceName"), Reading = $"{celsius} °C", NoteKey = celsius >= 85 ? "hw.note.hot" : null, IsWarning = celsius >= 85, Evidence = EvidenceTag.FromDevice });
        }
        // The placeholder row appears when the query failed or returned no zones, or when every
        // zone was skipped.
        if (!any)
            parts.Add(new Part { Group = "hw.group.temperature", Name = "hw.name.notemperature", NoteKey = "hw.note.notemperature", Evidence = EvidenceTag.None });
    }

    private static void Capacity(List<Part> parts)
    {
        // System.Environment is read once, outside the drive loop — path and directory are stable
        // for the whole process, so there is nothing to gain and extra noise to add by re-reading
        // them on every iteration.
        var systemDirectoryRoot = Path.GetPathRoot(Environment.SystemDirectory);
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Removable, network and optical drives are skipped, as are drives that are not
                // ready and drives with no size. The size check also keeps CapacityPart's division
                // away from zero.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady || drive.TotalSize <= 0)
                    continue;
                // The drive name (for example "C:\") is compared with the root of the system
                // directory. Only that match can raise the space warning.
                var system = string.Equals(drive.Name, systemDirectoryRoot, StringComparison.OrdinalIgnoreCase);
                // The trailing backslash is trimmed for display, so "C:\" shows as "C:".
                parts.Add(CapacityPart(drive.Name.TrimEnd('\\'), drive.TotalSize, drive.AvailableFreeSpace, system));
            }
            catch (IOException)
            {
                // Skip a drive that is gone by the time it was queried.
            }
            catch (UnauthorizedAccessException)
            {
                // Skip a volume root that is not permitted to be queried, without discarding the rest.
            }
        }
    }

    /// <summary>
    /// The system drive is flagged when it is nearly full — Windows and updates both need room to breathe.
    /// </summary>
    internal static Part CapacityPart(string name, long total, long free, bool isSystem)
    {
        // The caller must pass a positive total. Example: free 40 GB of 500 GB gives 100 - 8 = 92
        // % used.
        var usedPercent = (int)Math.Round(100.0 - free * 100.0 / total);
        // Either condition is enough on the system drive: used above 90 %, or free below 10 GiB.
        // Non-system drives are never flagged.
        var warn = isSystem && (usedPercent > CapacityWarnUsedPercent || free < CapacityWarnFreeBytes);
        return new Part { Group = "hw.group.capacity", Name = name, Detail = RainEngine.FormatSize(free) + " free of " + RainEngine.FormatSize(total), Reading = $"{usedPercent}% used", NoteKey = warn ? "hw.note.capacitytight" : null, IsWarning = warn, Evidence = EvidenceTag.FromWindows };
    }

    /// <summary>
    /// This overload uses the searcher's default WMI scope.
    /// </summary>
    private static List<ManagementBaseObject> Query(string wql) => Query(null, wql);

    private static List<ManagementBaseObject> Query(string? scope, string wql) => Query(scope, wql, timeout: null);

    private static List<ManagementBaseObject> Query(string? scope, string wql, TimeSpan? timeout)
    {
        var list = new List<ManagementBaseObject>();
        try
        {
            // If construction, the query or enumeration throws, the catch below returns the rows
            // collected so far. That can be empty or partial.
            using var searcher = scope is null ? new ManagementObjectSearcher(wql) : new ManagementObjectSearcher(scope, wql);
            if (timeout is not null) searcher.Options.Timeout = timeout.Value;
            using var results = searcher.Get();
            foreach (ManagementBaseObject o in results)
                list.Add(o);
        }
        catch
        {
            // A missing WMI class or namespace just leaves that subsystem out of the inventory.
        }
        return list;
    }

    private static string Text(ManagementBaseObject o, string name)
    {
        // A missing property, or a property name the object does not have, yields "". Callers can
        // therefore concatenate without null checks.
        try { return Convert.ToString(o[name]) ?? ""; } catch { return ""; }
    }

    private static long? NumberOrNull(ManagementBaseObject o, string name)
    {
        // This differs from Number in keeping "not reported" (null) apart from a real 0. FromRaw
        // relies on that distinction.
        try { return o[name] is null ? null : Convert.ToInt64(o[name]); } catch { return null; }
    }

    private static long Number(ManagementBaseObject o, string name)
    {
        // A missing or unconvertible value becomes 0. Callers treat 0 as "unknown" through their
        // "> 0" checks.
        try { return o[name] is null ? 0 : Convert.ToInt64(o[name]); } catch { return 0; }
    }

    private static DateTime? WmiDate(string raw)
    {
        // Only the leading yyyyMMdd of a WMI datetime is used. Shorter strings and invalid dates
        // give null.
        if (raw.Length < 8) return null;
        return DateTime.TryParseExact(raw[..8], "yyyyMMdd", null, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>
    /// Codes not in the table fall back to the generic "RAM" label, so every module still gets a
    /// type word.
    /// </summary>
    internal static string MemoryType(long code) => code switch { 20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 34 => "DDR5", _ => "RAM" };

    /// <summary>
    /// Unknown codes return "", which Storage's filter removes from the joined detail.
    /// </summary>
    internal static string BusType(long code) => code switch { 3 => "ATA", 7 => "USB", 8 => "RAID", 11 => "SATA", 17 => "NVMe", _ => "" };
}
