using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace CalvaVo.Core.Recovery;

/// <summary>
/// Test before use: we copy the live recovery image, change the copy, verify
/// the copy, discard it. The original is never mounted.
///
/// - enabled, with a real partition: otherwise there is no image to change
/// - drivers, tool, config, pc.key: present AFTER the add, by reading the
///   image back — not by trusting the exit code
/// - WinREConfig.xml names RainRecovery.exe by its relative path
///
/// It says afterwards exactly what it put in.
/// </summary>
public static class WinReInstaller
{
    /// <summary>The recovery tool's file name, as registered in the image.</summary>
    public const string ToolExe = "RainRecovery.exe";

    /// <summary>The two USB Ethernet class drivers (RNDIS and NCM).</summary>
    internal static readonly string[] UsbNetworkInfs = { "rndiscmp.inf", "UsbNcm.inf" };

    /// <summary>What the USB route needs in the image, beyond the drivers:
    /// the runtime files of the recovery tool.</summary>
    internal static readonly string[] RequiredInImage =
    {
        @"Windows\System32\ucrtbase.dll",
        @"Windows\System32\iphlpapi.dll",
        @"Windows\System32\ws2_32.dll",
        @"Windows\System32\wpeutil.exe",
    };

    /// <summary>Registers the tool with Windows RE by its relative path.</summary>
    internal static string WinReConfigXml() =>
        $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Recovery>\r\n" +
        $"   <RecoveryTools>\r\n" +
        $"      <RelativeFilePath>{ToolExe}</RelativeFilePath>\r\n" +
        $"   </RecoveryTools>\r\n" +
        $"</Recovery>\r\n";

    /// <summary>The tool's name and description, one entry per locale.</summary>
    internal static string BootShellXml() =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<BootShell>\r\n" +
        "   <WinRETool locale=\"en-us\">\r\n" +
        "      <Name>Rain Recovery</Name>\r\n" +
        "      <Description>Recover this PC with your phone</Description>\r\n" +
        "   </WinRETool>\r\n" +
        "   <WinRETool locale=\"bg-bg\">\r\n" +
        "      <Name>Rain Recovery</Name>\r\n" +
        "      <Description>Възстанови с телефона</Description>\r\n" +
        "   </WinRETool>\r\n" +
        "   <WinRETool locale=\"de-de\">\r\n" +
        "      <Name>Rain Recovery</Name>\r\n" +
        "      <Description>Mit dem Handy reparieren</Description>\r\n" +
        "   </WinRETool>\r\n" +
        "</BootShell>\r\n";

    /// <summary>
    /// Copies the live recovery image, changes the copy, verifies the copy.
    ///
    /// DISM's stdout is in the locale of the machine, so every call forces
    /// English — otherwise the verification reads per-language text.
    /// </summary>
    public static WinReReport TestOnCopy(string toolDir, string pcKey, string workDir)
    {
        var report = new WinReReport();

        var mount = Path.Combine(workDir, "mnt");
        var copy = Path.Combine(workDir, "winre.wim");
        var mounted = false;

        try
        {
            // The image comes from the live system that is running us.
            var source = LiveWinRePath();
            if (source is null) { report.Error = "Windows RE is not enabled on this PC (reagentc /info)."; return report; }

            Directory.CreateDirectory(mount);
            // The copy overwrites any winre.wim already left in workDir.
            File.Copy(source, copy, true);
            // The size uses integer division by 1,048,576, so 500,000,000 bytes is reported as 476
            // MB.
            report.Step($"copied {source} -> {copy} ({new FileInfo(copy).Length / 1_048_576} MB)");

            Must(report, Dism($"/Mount-Image /ImageFile:\"{copy}\" /Index:1 /MountDir:\"{mount}\""), "mount the copy");
            // This is set only after Must succeeds. If the mount fails, Must throws first, so the
            // finally block never tries to unmount an image that was never mounted.
            mounted = true;

            AddEverything(report, mount, toolDir, pcKey);

            // And reads it all back, rather than trusting the exit codes above.
            var listed = Dism($"/Image:\"{mount}\" /Get-Drivers");
            foreach (var d in report.DriversAdded)
            {
                // The driver check is a plain substring match of the INF name in the Get-Drivers
                // listing. It works only because every DISM call passes /English, so the listing
                // text does not change with the machine's language.
                if (!listed.Output.Contains(d, StringComparison.OrdinalIgnoreCase))
                    report.Missing.Add("driver not listed after add: " + d);
            }
            foreach (var requiredFile in RequiredInImage.Concat(new[]
                     {
                         @"Sources\Recovery\Tools\" + ToolExe,
                         @"Sources\Recovery\Tools\WinREConfig.xml",
                         @"Sources\Recovery\Tools\pc.key",
                     }))
            {
                if (!File.Exists(Path.Combine(mount, requiredFile))) report.Missing.Add(requiredFile);
            }

            report.Step(report.Missing.Count == 0
                ? "verified: tool, config, drivers and runtime files are in the image"
                : "missing: " + string.Join(", ", report.Missing));

            // Ok is true only when every driver, tool file and runtime file was found in the copy.
            report.Ok = report.Missing.Count == 0;
        }
        catch (Exception ex)
        {
            report.Error = ex.Message;
        }
        finally
        {
            // /Discard drops every change made inside the mounted copy. The live image was only
            // read by the copy, so nothing reaches the recovery partition.
            if (mounted) report.Step("unmount (discard): " + Dism($"/Unmount-Image /MountDir:\"{mount}\" /Discard").Summary);
            // This removes all of workDir, the copy and the mount folder included. It runs after
            // the unmount because a still-mounted folder would block deletion.
            try { Directory.Delete(workDir, true); report.Step("work folder removed"); }
            catch { report.Step("work folder could not be removed: " + workDir); }
        }

        return report;
    }

    /// <summary>
    /// Puts the tool into the live recovery image, and only after the same change has passed on a
    /// copy: Windows RE is switched off (reagentc moves its image into System32\Recovery), that
    /// image is changed and saved, and Windows RE is switched on again, which moves it back.
    /// </summary>
    public static WinReReport Apply(string toolDir, string pcKey, string workDir)
    {
        var report = TestOnCopy(toolDir, pcKey, Path.Combine(workDir, "test"));
        if (!report.Ok) return report;
        report.Ok = false;
        report.DriversAdded.Clear();
        var mount = Path.Combine(workDir, "mnt");
        var image = Path.Combine(Environment.SystemDirectory, "Recovery", "Winre.wim");
        bool disabled = false, mounted = false;
        try
        {
            Must(report, Run("reagentc.exe", "/disable"), "switch Windows RE off");
            disabled = true;
            Directory.CreateDirectory(mount);
            Must(report, Dism($"/Mount-Image /ImageFile:\"{image}\" /Index:1 /MountDir:\"{mount}\""), "mount the recovery image");
            mounted = true;
            AddEverything(report, mount, toolDir, pcKey);
            Must(report, Dism($"/Unmount-Image /MountDir:\"{mount}\" /Commit"), "save the recovery image");
            mounted = false;
            report.Ok = report.Missing.Count == 0;
        }
        catch (Exception ex)
        {
            report.Error = ex.Message;
        }
        finally
        {
            if (mounted) report.Step("unmount (discard): " + Dism($"/Unmount-Image /MountDir:\"{mount}\" /Discard").Summary);
            // Switched on again whatever happened, so the PC is never left without Windows RE.
            if (disabled)
            {
                var on = Run("reagentc.exe", "/enable");
                report.Step("switch Windows RE on: " + on.Summary);
                report.Ok &= on.Ok;
            }
            try { Directory.Delete(workDir, true); } catch { }
        }
        return report;
    }

    private static void AddEverything(WinReReport r, string mnt, string toolDir, string pcKey)
    {
        var winInf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");

        foreach (var inf in UsbNetworkInfs)
        {
            var path = Path.Combine(winInf, inf);
            // An INF absent from this Windows is skipped without being recorded as missing. Only
            // the case where no driver at all was added counts against the result.
            if (!File.Exists(path)) { r.Step($"{inf}: not on this Windows, skipped"); continue; }

            var result = Dism($"/Image:\"{mnt}\" /Add-Driver /Driver:\"{path}\"");
            r.Step($"add driver {inf}: {result.Summary}");
            // Only drivers DISM reports as added are checked against the listing later.
            if (result.Ok) r.DriversAdded.Add(inf);
        }
        // No added driver is recorded as missing rather than thrown. Verification still runs, and
        // Ok ends up false.
        if (r.DriversAdded.Count == 0) r.Missing.Add("no USB network driver could be added (RNDIS/NCM)");

        var tools = Path.Combine(mnt, "Sources", "Recovery", "Tools");
        Directory.CreateDirectory(tools);
        File.Copy(Path.Combine(toolDir, ToolExe), Path.Combine(tools, ToolExe), true);
        // The XML and the key are written as UTF-8 without a byte order mark, so pc.key holds
        // exactly the bytes of pcKey.
        File.WriteAllText(Path.Combine(tools, "WinREConfig.xml"), WinReConfigXml(), new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(tools, "pc.key"), pcKey, new UTF8Encoding(false));
        r.Step("tool, WinREConfig.xml and pc.key copied to \\Sources\\Recovery\\Tools");
    }

    /// <summary>The image this PC would itself use on its next recovery run,
    /// as a volume path on its recovery partition.</summary>
    internal static string? LiveWinRePath()
    {
        var reAgent = Path.Combine(Environment.SystemDirectory, "Recovery", "ReAgent.xml");
        if (!File.Exists(reAgent)) return null;

        var state = RecoveryInventory.ParseReAgentXml(File.ReadAllText(reAgent));
        // A disabled agent, or an offset of zero or less, means there is no partition to match, so
        // null is returned.
        if (!state.Enabled || state.PartitionOffset <= 0) return null;

        // The partition is found by its offset on the disk Windows boots from, as the Recovery
        // page lists it, not by drive letter.
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                @"\\.\root\microsoft\windows\storage", "SELECT DiskNumber, Offset, AccessPaths, IsBoot FROM MSFT_Partition");
            var partitions = searcher.Get().Cast<System.Management.ManagementObject>().ToList();
            var bootDisk = partitions.FirstOrDefault(p => p["IsBoot"] is true)?["DiskNumber"];
            foreach (var p in partitions)
            {
                // Only the partition on that disk whose offset equals the one in ReAgent.xml is
                // used. A partition with no \\?\Volume access path is passed over, and the loop
                // goes on.
                if (!Equals(p["DiskNumber"], bootDisk) || Convert.ToInt64(p["Offset"]) != state.PartitionOffset) continue;
                var volume = ((p["AccessPaths"] as string[]) ?? Array.Empty<string>())
                    .FirstOrDefault(a => a.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase));
                // The volume path's trailing backslash is trimmed before Location is appended. For
                // example, "\\?\Volume{g}\" with Location "\Recovery\WindowsRE" gives
                // "\\?\Volume{g}\Recovery\WindowsRE\winre.wim".
                if (volume is not null) return volume.TrimEnd('\\') + state.Location + "\\winre.wim";
            }
        }
        catch (Exception e) { throw new InvalidOperationException("the recovery partition could not be looked up: " + e.Message, e); }
        return null;
    }

    private static void Must(WinReReport r, ToolResult res, string what)
    {
        r.Step($"{what}: {res.Summary}");
        // The throw is caught in TestOnCopy, which stores "could not mount the copy" as the
        // report's Error and still runs the cleanup in finally.
        if (!res.Ok) throw new InvalidOperationException($"could not {what}");
    }

    private static ToolResult Dism(string args) => Run("dism.exe", "/English " + args);

    internal static ToolResult Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi)!;
        // Standard output and standard error are joined, standard output first. Both are read to
        // the end before waiting, so the child is not left blocked on a full output pipe.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return new ToolResult(p.ExitCode == 0, output);
    }

    public sealed record ToolResult(bool Ok, string Output)
    {
        /// <summary>"ok", or on failure the last non-empty line of the
        /// tool's output.</summary>
        public string Summary => Ok
            ? "ok"
            : "failed: " + Output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
    }
}
