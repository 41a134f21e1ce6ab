using System.Diagnostics;
using System.Management;
using CalvaVo.Core.History;

namespace CalvaVo.Core.Drivers;

/// <summary>A System Restore point (WMI root\default SystemRestore).</summary>
public sealed record RestorePoint(int SequenceNumber, string Description, DateTime Created);

/// <summary>
/// Installs chosen Windows Update drivers behind a restore point and a backup of the drivers in
/// place, and rolls back to a restore point.
/// </summary>
public sealed class DriverUpdateService
{
    /// <summary>Driver backups, under ProgramData rather than %TEMP% so temp cleaning doesn't remove them.</summary>
    public string BackupRoot { get; } = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "CalvaVo", "driver-backup");

    public DriverInstallResult Install(IEnumerable<AvailableDriverUpdate> chosen)
    {
        var result = new DriverInstallResult();
        var wanted = chosen.ToList();
        if (wanted.Count == 0) return result;

        result.RestorePointCreated = CreateRestorePoint("CalvaVo: before driver updates");
        var folder = Path.Combine(BackupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        if (WindowsUpdateDrivers.BackupInstalledDrivers(folder)) result.BackupFolder = folder;

        var ids = wanted.Select(u => u.UpdateId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var titles = new List<string>();
        try
        {
            var session = WindowsUpdateDrivers.NewSession();
            dynamic batch = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl", true)!)!;
            foreach (var update in WindowsUpdateDrivers.Offered(session))
            {
                if (!ids.Contains((string)update.Identity.UpdateID)) continue;
                if (!(bool)update.EulaAccepted) update.AcceptEula();
                batch.Add(update);
                titles.Add((string)update.Title);
            }
            if (titles.Count > 0)
            {
                var downloader = session.CreateUpdateDownloader();
                downloader.Updates = batch;
                downloader.Download();
                var installer = session.CreateUpdateInstaller();
                installer.Updates = batch;
                var outcome = installer.Install();
                for (var i = 0; i < titles.Count; i++)
                {
                    // 2 succeeded, 3 succeeded with errors; the rest did not install.
                    int code = outcome.GetUpdateResult(i).ResultCode;
                    (code is 2 or 3 ? result.Installed : result.Failed).Add(titles[i]);
                }
                result.RebootRequired = (bool)outcome.RebootRequired;
            }
        }
        catch (Exception e) when (e is PlatformNotSupportedException or System.Runtime.InteropServices.COMException
                                     or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
        }
        // Chosen drivers Windows Update no longer offers, or that it never got to, did not install.
        result.Failed.AddRange(wanted.Select(u => u.Title).Where(t => !result.Installed.Contains(t) && !result.Failed.Contains(t)));
        if (titles.Count > 0)
            ActionHistory.Note(HistoryKind.DriverInstall,
                $"Driver updates installed through Windows Update: {result.Installed.Count} of {wanted.Count}",
                result.Failed.Count == 0, result.RestorePointCreated ? Reversibility.Yes : Reversibility.Partial,
                "Drivers page → restore point \"CalvaVo: before driver updates\", or Device Manager → Roll Back Driver.",
                result.Installed.Select(t => "installed: " + t).Concat(result.Failed.Select(t => "failed: " + t)),
                after: result.BackupFolder is null ? null : new Dictionary<string, string> { ["backup"] = result.BackupFolder });
        return result;
    }

    /// <summary>The restore points, newest first; none when System Restore can't be read.</summary>
    public static IReadOnlyList<RestorePoint> ListRestorePoints()
    {
        var points = new List<RestorePoint>();
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\default",
                "SELECT SequenceNumber, Description, CreationTime FROM SystemRestore");
            foreach (ManagementObject row in searcher.Get())
            {
                points.Add(new RestorePoint(Convert.ToInt32(row["SequenceNumber"]), Convert.ToString(row["Description"]) ?? "",
                    ManagementDateTimeConverter.ToDateTime(Convert.ToString(row["CreationTime"]))));
            }
        }
        catch (Exception e) when (IsWindowsRefusal(e)) { }
        return points.OrderByDescending(p => p.Created).ToList();
    }

    /// <summary>Starts System Restore to the point and restarts Windows, which does the restore; false when refused.</summary>
    public static bool RestoreTo(int sequenceNumber)
    {
        try
        {
            using var restore = new ManagementClass(@"root\default", "SystemRestore", null);
            if (Convert.ToUInt32(restore.InvokeMethod("Restore", new object[] { (uint)sequenceNumber })) != 0) return false;
            ActionHistory.Note(HistoryKind.DriverInstall, $"System Restore to restore point {sequenceNumber} started; Windows restarts to do it",
                true, Reversibility.Yes, "System Restore → Undo System Restore.");
            using var restart = Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 10") { UseShellExecute = false, CreateNoWindow = true });
            return true;
        }
        catch (Exception e) when (IsWindowsRefusal(e) || e is System.ComponentModel.Win32Exception) { return false; }
    }

    private static bool CreateRestorePoint(string description)
    {
        try
        {
            using var restore = new ManagementClass(@"root\default", "SystemRestore", null);
            // 10: a device driver install; 100: the change begins.
            return Convert.ToUInt32(restore.InvokeMethod("CreateRestorePoint", new object[] { description, 10u, 100u })) == 0;
        }
        catch (Exception e) when (IsWindowsRefusal(e)) { return false; }
    }

    private static bool IsWindowsRefusal(Exception e)
        => e is ManagementException or PlatformNotSupportedException or UnauthorizedAccessException
               or System.Runtime.InteropServices.COMException;
}
