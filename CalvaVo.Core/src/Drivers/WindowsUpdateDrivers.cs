namespace CalvaVo.Core.Drivers;

/// <summary>A driver Windows Update offers this PC and it hasn't installed.</summary>
public sealed class AvailableDriverUpdate
{
    public required string Title { get; init; }
    public string? DriverModel { get; init; }
    public string? Manufacturer { get; init; }
    public DateTime? DriverDate { get; init; }
    public long SizeBytes { get; init; }

    /// <summary>Windows Update's id of the update, by which Install finds it again.</summary>
    internal string UpdateId { get; init; } = "";
}

/// <summary>Asks the Windows Update agent (COM, late-bound) for the drivers it offers this PC.</summary>
public static class WindowsUpdateDrivers
{
    internal const string Criteria = "IsInstalled=0 and Type='Driver'";

    /// <summary>Throws when the Windows Update agent can't be asked, so callers can tell that from "none".</summary>
    public static IReadOnlyList<AvailableDriverUpdate> Search()
    {
        var updates = new List<AvailableDriverUpdate>();
        foreach (var u in Offered(NewSession()))
        {
            updates.Add(new AvailableDriverUpdate
            {
                Title = (string)u.Title,
                DriverModel = (string?)u.DriverModel,
                Manufacturer = (string?)u.DriverManufacturer,
                DriverDate = u.DriverVerDate is DateTime date ? date : null,
                SizeBytes = Convert.ToInt64(u.MaxDownloadSize),
                UpdateId = (string)u.Identity.UpdateID,
            });
        }
        return updates;
    }

    /// <summary>Exports every third-party driver in the driver store into the folder (pnputil).</summary>
    public static bool BackupInstalledDrivers(string folder)
    {
        try { Directory.CreateDirectory(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        if (Rescue.OfflineDrivers.PnpUtil("/export-driver", "*", folder).Code == 0) return true;
        // A failed export leaves no empty backup behind.
        if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        return false;
    }

    internal static dynamic NewSession()
    {
        var type = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("Microsoft.Update.Session") : null;
        dynamic session = Activator.CreateInstance(type
            ?? throw new PlatformNotSupportedException("The Windows Update agent is not available on this system."))!;
        session.ClientApplicationID = "CalvaVo";
        return session;
    }

    internal static List<dynamic> Offered(dynamic session)
    {
        var offered = new List<dynamic>();
        foreach (var update in session.CreateUpdateSearcher().Search(Criteria).Updates) offered.Add(update);
        return offered;
    }
}
