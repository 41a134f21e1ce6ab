/*
 * Reads a profile of the machine once, at construction: its kind, OS caption, memory and fixed
 * drives, from WMI where it can. Scan runs the scanners that apply to that profile and collects
 * their findings into a ScanReport. Execute hands the chosen findings to CleanExecutor, whose
 * PathSafety is limited to the folders from CleanedFolders. A server starts advise-only, and
 * Execute then returns every selection as skipped until ServerActionsExplicitlyAllowed is set to
 * true. Two helpers format byte counts for display.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using CalvaVo.Core.Execution;
using CalvaVo.Core.Knowledge;
using CalvaVo.Core.Scanning;
using CalvaVo.Core.Scanning.Scanners;

namespace CalvaVo.Core;

/// <summary>
/// The scan-and-clean engine every cleaning job goes through: runs the scanners that fit this machine,
/// and executes the chosen findings through CleanExecutor behind PathSafety.
/// </summary>
public sealed class RainEngine
{
    /// <summary>
    /// The array order is the order Scan runs the scanners and reports progress.
    /// </summary>
    private readonly IScanner[] _scanners =
    {
        new UserTempScanner(), new WindowsTempScanner(), new ThumbnailCacheScanner(), new CrashDumpScanner(),
        new WindowsUpdateCacheScanner(), new DeliveryOptimizationScanner(), new SetupLogScanner(),
        new WindowsOldScanner(), new HibernationFileScanner(), new ComponentStoreScanner(), new RecycleBinScanner(),
    };
    /// <summary>
    /// The knowledge base loads only on the first read of Knowledge.
    /// </summary>
    private readonly Lazy<KnowledgeBase> _knowledge = new(KnowledgeBase.Load);
    private bool _serverActionsAllowed;

    /// <summary>
    /// Drive free space and memory are read here once; later scans see this snapshot.
    /// </summary>
    public RainEngine() => Machine = ReadMachine();

    public MachineProfile Machine { get; }
    public KnowledgeBase Knowledge => _knowledge.Value;

    /// <summary>A server stays advise-only until the user has named the findings to act on.</summary>
    public bool ServerActionsExplicitlyAllowed
    {
        get => _serverActionsAllowed;
        set
        {
            _serverActionsAllowed = value;
            // Only a Server stays advise-only, and only while not allowed; any other kind becomes
            // false on every set.
            Machine.AdviseOnly = Machine.Kind == MachineKind.Server && !value;
        }
    }

    public ScanReport Scan(CancellationToken cancellation = default)
    {
        var context = new ScanContext(Machine, cancellation);
        var findings = new List<ScanFinding>();
        // AppliesTo is checked again on each Scan call against the stored profile.
        var applicable = _scanners.Where(s => s.AppliesTo(Machine)).ToList();
        for (var i = 0; i < applicable.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Progress gives the index before the scanner runs, so the third of 11 reports 2 of
            // 11.
            OperationProgress.Report(OperationProgress.Text("progress.message.scanning"), i, applicable.Count, applicable[i].Name);
            // One scanner failing (a folder it may not read) does not end the scan.
            try { findings.AddRange(applicable[i].Scan(context)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        // This closing report moves progress to the full count after the last scanner.
        OperationProgress.Report(OperationProgress.Text("progress.message.scanning"), applicable.Count, applicable.Count);
        return new ScanReport(findings);
    }

    public CleanResult Execute(IEnumerable<ScanFinding> selected, bool dryRun, CancellationToken cancellation = default)
    {
        // Advise-only mode returns before anything touches the disk, even when dryRun is false.
        if (Machine.AdviseOnly)
        {
            var advice = new CleanResult { WasDryRun = dryRun };
            advice.Skipped.AddRange(selected.Select(f => f.KnowledgeId + ": server, advice only"));
            return advice;
        }
        // A new PathSafety is built on each call, so the folder list is read again each time.
        return new CleanExecutor(new PathSafety(CleanedFolders())).Execute(selected, dryRun, cancellation);
    }

    /// <summary>The folders the scanners clean; PathSafety allows deletion below these only.</summary>
    internal static IEnumerable<string> CleanedFolders()
    {
        yield return Path.GetTempPath();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // An empty special-folder path is skipped, because Path.Combine would otherwise give a
        // relative path.
        if (local.Length > 0) yield return Path.Combine(local, "Microsoft", "Windows", "Explorer");
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windows.Length > 0)
        {
            foreach (var sub in new[] { "Temp", "Minidump", @"SoftwareDistribution\Download", @"SoftwareDistribution\DeliveryOptimization", @"Logs\CBS", "Panther" })
                yield return Path.Combine(windows, sub);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER", "ReportArchive");
            // Windows.old sits at the root of the system drive, with C:\ used when no root can be
            // found.
            yield return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Windows.old");
        }
    }

    public static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = Math.Abs((double)bytes);
        var unit = 0;
        // The value is divided by 1024 until it is below 1024 or reaches TB, so 1536 gives "1.5
        // KB" and 1023 gives "1023 B".
        while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        // The sign is added separately because the loop works on the absolute value; bytes keep no
        // decimals.
        return (bytes < 0 ? "-" : "") + value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    /// <summary>Memory sizes read as whole gigabytes ("16 GB"), smaller ones as FormatSize does.</summary>
    public static string FormatMemory(long bytes) =>
        bytes >= 1L << 30 ? Math.Round(bytes / (double)(1L << 30)).ToString("0", CultureInfo.CurrentCulture) + " GB" : FormatSize(bytes);

    /// <summary>
    /// It starts from defaults (desktop, runtime OS text, GC memory figure), which WMI replaces
    /// where it answers; a WMI error keeps whatever has been read so far.
    /// </summary>
    private static MachineProfile ReadMachine()
    {
        var kind = MachineKind.Desktop;
        string caption = RuntimeInformation.OSDescription;
        string? manufacturer = null, model = null;
        long memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using (var os = new ManagementObjectSearcher("SELECT Caption, ProductType FROM Win32_OperatingSystem"))
                    foreach (ManagementObject o in os.Get())
                    {
                        // A null caption keeps the runtime description.
                        caption = o["Caption"]?.ToString()?.Trim() ?? caption;
                        // ProductType 2 is a domain controller and 3 a server.
                        if (Convert.ToInt32(o["ProductType"] ?? 1) is 2 or 3) kind = MachineKind.Server;
                    }
                using (var cs = new ManagementObjectSearcher("SELECT Manufacturer, Model, PCSystemType, TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    foreach (ManagementObject o in cs.Get())
                    {
                        manufacturer = o["Manufacturer"]?.ToString()?.Trim();
                        model = o["Model"]?.ToString()?.Trim();
                        // The physical memory from WMI replaces the GC figure unless WMI returns
                        // null.
                        memory = Convert.ToInt64(o["TotalPhysicalMemory"] ?? memory);
                        // A server stays a server; the virtual-machine test comes before the
                        // laptop test, so a virtual machine reporting a mobile type counts as a
                        // VM.
                        if (kind != MachineKind.Server)
                        {
                            if ((model ?? "").Contains("Virtual", StringComparison.OrdinalIgnoreCase) || (manufacturer ?? "").Contains("VMware", StringComparison.OrdinalIgnoreCase))
                                kind = MachineKind.VirtualMachine;
                            // PCSystemType 2 is a mobile (laptop) system.
                            else if (Convert.ToInt32(o["PCSystemType"] ?? 0) == 2) kind = MachineKind.Laptop;
                        }
                    }
            }
            catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { }
        }
        var drives = new List<DriveProfile>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Only fixed, ready drives with a size are kept, and a drive that throws while
                // being read is passed over.
                if (d.DriveType != DriveType.Fixed || !d.IsReady || d.TotalSize <= 0) continue;
                // "C:\" is stored as "C:".
                drives.Add(new DriveProfile { Letter = d.Name.TrimEnd('\\'), TotalBytes = d.TotalSize, FreeBytes = d.AvailableFreeSpace });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // A server starts advise-only; ServerActionsExplicitlyAllowed can change that later.
        return new MachineProfile
        {
            Kind = kind,
            OsCaption = caption,
            Manufacturer = manufacturer,
            Model = model,
            TotalMemoryBytes = memory,
            Drives = drives,
            AdviseOnly = kind == MachineKind.Server,
        };
    }
}
