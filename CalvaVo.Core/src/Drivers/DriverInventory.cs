/*
 * Reads signed Plug and Play driver records from WMI, turns each row that has a device name into
 * an InstalledDriver, and reports stepped progress while doing so. Duplicate device IDs are then
 * collapsed, and the list is sorted by device class and then by name. Each InstalledDriver works
 * out its own age from the driver date and flags old drivers on device classes the user deals with
 * directly.
 */
using System.Management;

namespace CalvaVo.Core.Drivers;

/// <summary>A third-party driver package installed on this machine (WMI Win32_PnPSignedDriver).</summary>
public sealed class InstalledDriver
{
    public string DeviceName { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string DeviceClass { get; init; } = "";
    public string Version { get; init; } = "";
    public DateTime? Date { get; init; }
    public string DeviceId { get; init; } = "";
    public string InfName { get; init; } = "";
    public bool IsSigned { get; init; }

    /// <summary>
    /// Whole years, truncated: elapsed days divided by 365.25, so 1500 days gives 4.1 and becomes
    /// 4; with no date this is null and WorthReviewing is false.
    /// </summary>
    public int? AgeInYears => Date is { } d ? (int)((DateTime.Now - d).TotalDays / 365.25) : null;

    /// <summary>A driver four years or older on a device class the user sees is worth reviewing.</summary>
    public bool WorthReviewing => AgeInYears is >= 4 && IsUserFacingClass;

    /// <summary>
    /// Matches upper-case names only, which works because Read upper-cases DeviceClass whatever
    /// casing WMI returns.
    /// </summary>
    private bool IsUserFacingClass
        => DeviceClass is "DISPLAY" or "NET" or "MEDIA" or "SOUND" or "USB" or "BLUETOOTH";
}

public sealed class DriverInventory
{
    public static IReadOnlyList<InstalledDriver> Read(CancellationToken cancellation = default)
    {
        var drivers = new List<InstalledDriver>();
        var query = "SELECT DeviceName, Manufacturer, DeviceClass, DriverVersion, DriverDate, DeviceID, InfName, IsSigned FROM Win32_PnPSignedDriver";
        using var searcher = new ManagementObjectSearcher(query);
        // Shown as unmeasured progress while WMI answers, since no row count exists yet.
        OperationProgress.Opaque(OperationProgress.Text("progress.message.query-installed-drivers"), OperationProgress.Text("progress.message.windows-is-answering"));
        using var results = searcher.Get();
        var done = 0;
        var total = results.Count;
        foreach (ManagementObject row in results)
        {
            cancellation.ThrowIfCancellationRequested();
            // The post-increment reports rows already started, so the loop's last report is total
            // minus one.
            OperationProgress.Report(OperationProgress.Text("progress.message.driver-records"), done++, total, OperationProgress.Text("progress.message.0-drivers-read", drivers.Count));
            var name = Convert.ToString(row["DeviceName"]);
            // Rows with no device name are dropped and never reach the list.
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Missing text fields become empty strings, and IsSigned is true only when WMI returns
            // a boolean true.
            drivers.Add(new InstalledDriver
            {
                DeviceName = name,
                Manufacturer = Convert.ToString(row["Manufacturer"]) ?? "",
                DeviceClass = (Convert.ToString(row["DeviceClass"]) ?? "").ToUpperInvariant(),
                Version = Convert.ToString(row["DriverVersion"]) ?? "",
                Date = ParseWmiDate(Convert.ToString(row["DriverDate"])),
                DeviceId = Convert.ToString(row["DeviceID"]) ?? "",
                InfName = Convert.ToString(row["InfName"]) ?? "",
                IsSigned = row["IsSigned"] is bool signed && signed,
            });
        }
        // Closes progress at total of total.
        OperationProgress.Report(OperationProgress.Text("progress.message.driver-records"), total, total, OperationProgress.Text("progress.message.0-drivers-read", drivers.Count));

        // One driver package appears once per device node it drives.
        return drivers.GroupBy(d => d.DeviceId, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(d => d.DeviceClass).ThenBy(d => d.DeviceName).ToList();
    }

    internal static DateTime? ParseWmiDate(string? value)
    {
        // Only the leading yyyyMMdd part of the WMI datetime is parsed, so the time and offset are
        // ignored; input shorter than eight characters or not a valid date gives null.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 8) return null;
        return DateTime.TryParseExact(value[..8], "yyyyMMdd", null,
            System.Globalization.DateTimeStyles.None, out var date) ? date : null;
    }
}
