using System.Management;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace CalvaVo.Core.Recovery;

/// <summary>
/// The PC's recovery profile: which Windows, which firmware, how the Windows disk is laid out,
/// the storage and network devices recovery needs drivers for, and where Windows RE lives. It is
/// what the phone keeps (sent sealed by <see cref="LinkClient.PairAsync"/>) to bring this PC back.
/// </summary>
public sealed class RecoveryInventory
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The first Windows 11 build; its registry product name still says "Windows 10".</summary>
    internal const int Windows11Build = 22000;

    public string Computer { get; init; } = "";
    public string Windows { get; init; } = "";
    public int Build { get; init; }
    public FirmwareKind Firmware { get; init; }
    /// <summary>The partitions of the disk Windows boots from.</summary>
    public IReadOnlyList<RecoveryPartition> Partitions { get; init; } = Array.Empty<RecoveryPartition>();
    /// <summary>Storage controllers and network adapters.</summary>
    public IReadOnlyList<RecoveryDevice> Devices { get; init; } = Array.Empty<RecoveryDevice>();
    public WinReState WinRe { get; init; } = new();

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>This PC, as far as it can be read; each part that can't be read stays empty.</summary>
    public static RecoveryInventory Read()
    {
        string name = "", build = "";
        var firmware = FirmwareKind.Unknown;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                name = k?.GetValue("ProductName") as string ?? "";
                build = k?.GetValue("CurrentBuildNumber") as string ?? "";
                // PEFirmwareType: 1 legacy BIOS, 2 UEFI.
                using var c = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
                firmware = c?.GetValue("PEFirmwareType") switch { 1 => FirmwareKind.Bios, 2 => FirmwareKind.Uefi, _ => FirmwareKind.Unknown };
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        int.TryParse(build, out var buildNumber);

        var reAgent = Path.Combine(Environment.SystemDirectory, "Recovery", "ReAgent.xml");
        WinReState winRe;
        try { winRe = File.Exists(reAgent) ? ParseReAgentXml(File.ReadAllText(reAgent)) : new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { winRe = new(); }

        return new RecoveryInventory
        {
            Computer = Environment.MachineName,
            Windows = name.Length == 0 ? "" : WindowsName(name, buildNumber),
            Build = buildNumber,
            Firmware = firmware,
            Partitions = BootDiskPartitions(),
            Devices = CriticalDevices(),
            WinRe = winRe,
        };
    }

    /// <summary>
    /// Windows 11 kept "Windows 10" in its registry product name, so the build decides:
    /// "Windows 10 Pro" at build 22000 or later is "Windows 11 Pro".
    /// </summary>
    public static string WindowsName(string name, int build) =>
        build >= Windows11Build ? name.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase) : name;

    /// <summary>
    /// Reads Windows RE's own record (System32\Recovery\ReAgent.xml): InstallState 1 is enabled;
    /// WinreLocation gives the folder and the partition's byte offset; WinreBCD the boot entry.
    /// A file that isn't XML reads as disabled.
    /// </summary>
    public static WinReState ParseReAgentXml(string xml)
    {
        XElement root;
        try { root = XDocument.Parse(xml).Root ?? new XElement("WindowsRE"); }
        catch (XmlException) { return new WinReState(); }

        string Attr(string element, string attribute) =>
            (string?)root.Element(element)?.Attribute(attribute) ?? "";

        return new WinReState
        {
            Enabled = Attr("InstallState", "state") == "1",
            Location = Attr("WinreLocation", "path"),
            BcdId = Attr("WinreBCD", "id"),
            PartitionOffset = long.TryParse(Attr("WinreLocation", "offset"), out var offset) ? offset : 0,
        };
    }

    // GPT partition types, from the UEFI specification and Windows' own.
    private static readonly Dictionary<string, PartitionKind> GptKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}"] = PartitionKind.Efi,
        ["{e3c9e316-0b5c-4db8-817d-f92df00215ae}"] = PartitionKind.Msr,
        ["{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}"] = PartitionKind.Data,
        ["{de94bba4-06d1-4d40-a16a-bfd50179d6ac}"] = PartitionKind.Recovery,
    };

    private static IReadOnlyList<RecoveryPartition> BootDiskPartitions()
    {
        var all = Query(@"\\.\root\microsoft\windows\storage",
            "SELECT DiskNumber, PartitionNumber, DriveLetter, Size, GptType, MbrType, IsSystem, IsBoot FROM MSFT_Partition");
        var bootDisk = all.FirstOrDefault(p => p["IsBoot"] is true)?["DiskNumber"];
        if (bootDisk is null) return Array.Empty<RecoveryPartition>();
        return all.Where(p => Equals(p["DiskNumber"], bootDisk)).Select(p => new RecoveryPartition
        {
            Number = Convert.ToInt32(p["PartitionNumber"]),
            // A partition without a letter reports '\0'.
            DriveLetter = p["DriveLetter"] is char c and not '\0' ? c.ToString() : "",
            SizeBytes = Convert.ToInt64(p["Size"]),
            Kind = p["GptType"] is string gpt && gpt.Length > 0
                ? GptKinds.GetValueOrDefault(gpt, PartitionKind.Other)
                // MBR: 0x07 NTFS, 0x27 Windows RE, 0xEF EFI system.
                : Convert.ToInt32(p["MbrType"] ?? 0) switch { 0x07 => PartitionKind.Data, 0x27 => PartitionKind.Recovery, 0xEF => PartitionKind.Efi, _ => PartitionKind.Other },
            IsSystem = p["IsSystem"] is true,
            IsBoot = p["IsBoot"] is true,
        }).OrderBy(p => p.Number).ToList();
    }

    /// <summary>The device classes whose drivers DriverBundle exports: network, SCSI/RAID/NVMe
    /// and IDE/SATA controllers.</summary>
    private static IReadOnlyList<RecoveryDevice> CriticalDevices() =>
        Query(null, "SELECT Name, PNPClass, HardwareID FROM Win32_PnPEntity WHERE PNPClass = 'Net' OR PNPClass = 'SCSIAdapter' OR PNPClass = 'HDC'")
            .Select(d => new RecoveryDevice
            {
                Name = Convert.ToString(d["Name"]) ?? "",
                Class = Convert.ToString(d["PNPClass"]) ?? "",
                HardwareIds = d["HardwareID"] as string[] ?? Array.Empty<string>(),
            }).ToList();

    /// <summary>Rows of one WMI query, or none where WMI can't answer (not Windows, no rights).</summary>
    private static List<ManagementBaseObject> Query(string? scope, string wql)
    {
        if (!OperatingSystem.IsWindows()) return new();
        try
        {
            using var searcher = scope is null ? new ManagementObjectSearcher(wql) : new ManagementObjectSearcher(scope, wql);
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or PlatformNotSupportedException)
        {
            return new();
        }
    }
}
