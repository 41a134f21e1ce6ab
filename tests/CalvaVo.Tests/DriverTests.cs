/*
 * Tests for the offline driver code. Fixed pnputil-style text goes straight to the static parsers,
 * which turn it into package and problem-device records. Single exit codes go to the per-inf
 * counter. The rescue and update entry points run on a machine where their Windows steps fail, so
 * the tests check how each failure lands in the returned result instead of escaping.
 */
using CalvaVo.Core.Drivers;
using CalvaVo.Core.Recovery;
using CalvaVo.Core.Rescue;

namespace CalvaVo.Tests;

public sealed class DriverTests
{
    [Fact]
    public void Driver_store_listing_is_read_into_packages()
    {
        // The blocks are split by blank lines. The second block has no Class GUID or Signer line,
        // and its Driver Version holds only a version with no date in front.
        const string listing = """
            Microsoft PnP Utility

            Published Name:     oem3.inf
            Original Name:      rt640x64.inf
            Provider Name:      Realtek
            Class Name:         Net
            Class GUID:         {4d36e972-e325-11ce-bfc1-08002be10318}
            Driver Version:     04/27/2021 10.50.511.2021
            Signer Name:        Microsoft Windows Hardware Compatibility Publisher

            Published Name:     oem7.inf
            Original Name:      iastorvd.inf
            Provider Name:      Intel Corporation
            Class Name:         Storage controllers
            Driver Version:     18.1.0.1006
            """;

        var packages = OfflineDrivers.ParseDriverPackages(listing);

        Assert.Equal(2, packages.Count);
        var net = packages[0];
        // "04/27/2021 10.50.511.2021" splits into a month/day/year date and the version that
        // follows it.
        Assert.Equal(("oem3.inf", "rt640x64.inf", "Realtek", "10.50.511.2021", new DateTime(2021, 4, 27)),
            (net.PublishedName, net.OriginalName, net.Provider, net.Version, net.Date));
        // IsNetwork comes from Class Name "Net". The second package's "Storage controllers" gives
        // false.
        Assert.True(net.IsNetwork);
        // A Driver Version with no date part leaves Date null rather than failing the parse.
        Assert.Equal(("18.1.0.1006", null, false), (packages[1].Version, packages[1].Date, packages[1].IsNetwork));
    }

    [Fact]
    public void Problem_device_listing_gives_the_undriven_devices_but_not_the_disabled_ones()
    {
        // Three device blocks. Only the last has problem code 22 (CM_PROB_DISABLED), and it is the
        // one the parser must drop.
        const string listing = """
            Microsoft PnP Utility

            Instance ID:                PCI\VEN_8086&DEV_15F3&SUBSYS_00008086&REV_03\3&11583659&0&E8
            Device Description:         Ethernet Controller
            Class Name:                 Net
            Status:                     Problem
            Problem Code:               28 (0x1C) [CM_PROB_FAILED_INSTALL]
            Hardware IDs:               PCI\VEN_8086&DEV_15F3&SUBSYS_00008086&REV_03
                                        PCI\VEN_8086&DEV_15F3&SUBSYS_00008086
            Compatible IDs:             PCI\VEN_8086&DEV_15F3&REV_03

            Instance ID:                USB\VID_0BDA&PID_5689\200901010001
            Class Name:                 Camera
            Problem Code:               10 (0xA) [CM_PROB_FAILED_START]

            Instance ID:                BTH\MS_BTHPAN\7&1234&0&2
            Device Description:         Bluetooth Device (Personal Area Network)
            Problem Code:               22 (0x16) [CM_PROB_DISABLED]
            """;

        var devices = OfflineDrivers.ParseProblemDevices(listing);

        // Two of the three blocks survive, because the disabled Bluetooth device is filtered out.
        Assert.Equal(2, devices.Count);
        // Problem code 28 maps to the reason key "nodriver", and Class Name Net sets IsNetwork.
        Assert.Equal(("Ethernet Controller", 28, "rescue.reason.nodriver", true),
            (devices[0].Name, devices[0].ErrorCode, devices[0].Reason, devices[0].IsNetwork));
        Assert.Equal(@"PCI\VEN_8086&DEV_15F3&SUBSYS_00008086&REV_03\3&11583659&0&E8", devices[0].DeviceId);
        // The indented line with no label continues Hardware IDs, so both IDs land in the list.
        // Compatible IDs are not added to it.
        Assert.Equal([@"PCI\VEN_8086&DEV_15F3&SUBSYS_00008086&REV_03", @"PCI\VEN_8086&DEV_15F3&SUBSYS_00008086"], devices[0].HardwareIds);
        Assert.Empty(devices[1].HardwareIds);
        // With no Device Description, Name falls back to the Instance ID. Code 10 maps to
        // "cannotstart", and class Camera is not network.
        Assert.Equal((@"USB\VID_0BDA&PID_5689\200901010001", "rescue.reason.cannotstart", false),
            (devices[1].Name, devices[1].Reason, devices[1].IsNetwork));
    }

    /// <summary>
    /// A driver is kept only with an oem*.inf name and a class of NET, SCSIAdapter or HDC. Both
    /// checks ignore case, as "OEM3.INF" and "scsiadapter" show. DISPLAY fails the class check, and
    /// netrtwlane.inf fails the name check.
    /// </summary>
    [Theory]
    [InlineData("NET", "oem12.inf", true)]
    [InlineData("scsiadapter", "OEM3.INF", true)]
    [InlineData("HDC", "oem0.inf", true)]
    [InlineData("DISPLAY", "oem5.inf", false)]
    [InlineData("NET", "netrtwlane.inf", false)]
    public void Recovery_bundle_keeps_only_third_party_network_and_storage_drivers(string cls, string inf, bool kept)
        => Assert.Equal(kept, DriverBundle.Critical(cls, inf));

    /// <summary>
    /// Exit code 0 counts as installed. 3010 counts as installed and asks for a reboot, 5 counts as
    /// a failure, and 259 counts as neither.
    /// </summary>
    [Theory]
    [InlineData(0, 1, 0, false)]
    [InlineData(3010, 1, 0, true)]
    [InlineData(259, 0, 0, false)]
    [InlineData(5, 0, 1, false)]
    public void Each_inf_counts_by_pnputil_exit_code(int code, int installed, int failed, bool reboot)
    {
        var result = new RescueResult();
        // Only the file name of the path is used, since no such file exists. Every case still
        // writes exactly one log line prefixed with that name.
        OfflineDrivers.Count(result, Path.Combine("kit", "oem3", "rt640x64.inf"), code, "Access is denied.");
        Assert.Equal((installed, failed, reboot), (result.Installed, result.Failed, result.RebootRequired));
        Assert.StartsWith("rt640x64.inf: ", Assert.Single(result.Log));
    }

    [Fact]
    public void Rescue_paths_report_a_failed_windows_step_in_their_result()
    {
        // Two .inf files sit in separate subfolders, so the install step must search below the kit
        // folder to find both.
        using var dir = new TempDir();
        dir.File("kit/oem3/rt640x64.inf");
        dir.File("kit/oem7/iastorvd.inf");

        // Listing devices without drivers throws when the Windows step fails, where the other
        // paths return a result.
        Assert.Throws<InvalidOperationException>(() => OfflineDrivers.DevicesWithoutDrivers());

        var inbox = OfflineDrivers.UseWindowsOwnDrivers();
        Assert.Equal((0, 0), (inbox.Installed, inbox.Failed));
        Assert.Contains("pnputil", Assert.Single(inbox.Log));

        var kitFolder = Path.Combine(dir.Path, "new-kit");
        // The kit result still reports the requested folder even though nothing was exported into
        // it.
        var kit = OfflineDrivers.BuildRescueKit(kitFolder, true);
        Assert.Equal((0, 0, kitFolder), (kit.Installed, kit.Failed, kit.Folder));
        Assert.Contains("pnputil", Assert.Single(kit.Log));

        var install = OfflineDrivers.InstallFromFolder(Path.Combine(dir.Path, "kit"));
        // Both infs are found and each counts as failed, with no reboot flagged.
        Assert.Equal((0, 2, false), (install.Installed, install.Failed, install.RebootRequired));

        // A folder holding no .inf gives zero counts and a single log line saying so.
        var empty = OfflineDrivers.InstallFromFolder(kitFolder);
        Assert.Equal((0, 0), (empty.Installed, empty.Failed));
        Assert.Contains("no .inf", Assert.Single(empty.Log));
    }

    [Fact]
    public void Driver_updates_report_a_missing_windows_update_agent_and_system_restore()
    {
        using var dir = new TempDir();
        // ThrowsAny also accepts subclasses of PlatformNotSupportedException.
        Assert.ThrowsAny<PlatformNotSupportedException>(() => WindowsUpdateDrivers.Search());
        Assert.False(WindowsUpdateDrivers.BackupInstalledDrivers(Path.Combine(dir.Path, "backup")));
        Assert.Empty(DriverUpdateService.ListRestorePoints());
        Assert.False(DriverUpdateService.RestoreTo(3));

        // With no update agent, the one requested update lands in Failed by its Title, and no
        // restore point, backup folder or reboot is reported.
        var result = new DriverUpdateService().Install([new AvailableDriverUpdate { Title = "Realtek - Net - 10.50" }]);
        Assert.Equal("Realtek - Net - 10.50", Assert.Single(result.Failed));
        Assert.Empty(result.Installed);
        Assert.Equal((false, null, false), (result.RestorePointCreated, result.BackupFolder, result.RebootRequired));
    }
}
