/*
 * Runs one unattended update pass: it asks Windows Update for driver updates, installs any it
 * finds, then installs every game runtime that GamingEssentials.Check reports as not installed,
 * and totals both outcomes in an UpdateReport. Drivers come first, and a failed driver search
 * counts as no offers, so the runtime step still runs.
 */
using CalvaVo.Core.Drivers;
using CalvaVo.Core.Runtimes;

namespace CalvaVo.Core.ProFeatures;

/// <summary>What Update Everything installed and what failed.</summary>
public sealed class UpdateReport
{
    public int DriversOffered { get; init; }
    public int DriversInstalled { get; init; }
    public int DriversFailed { get; init; }
    public int RuntimesInstalled { get; init; }
    public int RuntimesFailed { get; init; }
    public bool RebootRequired { get; init; }
}

/// <summary>Installs every driver update Windows Update offers and every missing game runtime.</summary>
public static class UpdateEverything
{
    public static UpdateReport Run()
    {
        IReadOnlyList<AvailableDriverUpdate> offered;
        // Any exception from the search is swallowed, so the report then shows zero drivers
        // offered.
        try { offered = WindowsUpdateDrivers.Search(); }
        catch { offered = Array.Empty<AvailableDriverUpdate>(); }
        // With nothing offered, the install service is not created.
        var drivers = offered.Count > 0 ? new DriverUpdateService().Install(offered) : new DriverInstallResult();
        var runtimes = GamingEssentials.Install(GamingEssentials.Check().Where(r => !r.IsInstalled));
        // A missing winget counts as one more runtime failure, so 2 failures plus no winget
        // reports 3; only the driver install can ask for a reboot.
        return new UpdateReport
        {
            DriversOffered = offered.Count,
            DriversInstalled = drivers.Installed.Count,
            DriversFailed = drivers.Failed.Count,
            RuntimesInstalled = runtimes.Installed.Count,
            RuntimesFailed = runtimes.Failed.Count + (runtimes.WingetMissing ? 1 : 0),
            RebootRequired = drivers.RebootRequired,
        };
    }
}
