/*
 * Tests for the performance lab. The workload advisor compares a system profile with a workload's
 * needs and reports the part furthest below them. The disk check returns Unknown without Windows
 * tools. The game library parses a handmade Steam library and Epic manifests.
 */
using CalvaVo.Core.PerfLab;

namespace CalvaVo.Tests;

public sealed class LabTests
{
    const long GB = 1024L * 1024 * 1024;

    static readonly SystemProfile Strong = new()
    {
        RamBytes = 32 * GB, CpuThreads = 16, VramBytes = 12 * GB,
        SystemDriveMedia = "SSD", SystemDriveFreeBytes = 400 * GB,
    };

    [Fact]
    public void Workload_advice_names_the_part_furthest_below_the_need()
    {
        // Memory is at 8 of 16 GB (ratio 0.5) and the CPU at 6 of 8 threads (0.75), so the lower
        // ratio wins.
        var advice = WorkloadAdvisor.Advise(Strong with { RamBytes = 8 * GB, CpuThreads = 6 }, Workload.Gaming);

        Assert.Equal(Component.Memory, advice.LikelyLimit);     // 8 of 16 GB is further below than 6 of 8 threads
        Assert.Contains(advice.Reasons, r => r is { Component: Component.Processor, Ratio: < 1 });
        Assert.Empty(advice.NotReported);
        // The memory reason's first argument is the GB figure as text.
        Assert.Equal("8", Assert.Single(advice.Reasons, r => r.Component == Component.Memory).Args[0]);

        // An HDD system drive alone makes storage the limit for gaming.
        Assert.Equal(Component.Storage, WorkloadAdvisor.Advise(Strong with { SystemDriveMedia = "HDD" }, Workload.Gaming).LikelyLimit);
        // A profile that meets every need names no limit.
        Assert.Null(WorkloadAdvisor.Advise(Strong, Workload.VideoEditing).LikelyLimit);
    }

    [Theory]
    [InlineData(Workload.Gaming, new[] { Component.Graphics, Component.Storage })]
    [InlineData(Workload.Office, new[] { Component.Storage })]   // office work doesn't depend on the graphics card
    public void Workload_advice_lists_unreported_parts_instead_of_guessing(Workload workload, Component[] expected)
    {
        // No VRAM or drive media is reported. Instead of guessing, the parts a workload needs are
        // listed as unreported, and no limit is named.
        var advice = WorkloadAdvisor.Advise(new SystemProfile { RamBytes = 32 * GB, CpuThreads = 16 }, workload);

        Assert.Equal(expected, advice.NotReported);
        Assert.Null(advice.LikelyLimit);
    }

    [Fact]
    public void Disk_check_without_Windows_tools_reports_unknown_and_takes_only_a_letter()
    {
        Assert.Equal(FileSystemState.Unknown, DiskMaintenance.Scan("C"));
        // Anything but a drive letter is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => DiskMaintenance.Scan("; rm"));
    }

    [Fact]
    public void Game_library_reads_a_made_Steam_library_and_Epic_manifest()
    {
        using var dir = new TempDir();
        var lib = Path.Combine(dir.Path, "Games");
        // The library path is written with doubled backslashes, as VDF escapes them.
        var vdf = dir.File("steamapps/libraryfolders.vdf",
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{lib.Replace("\\", "\\\\")}\"\n\t}}\n}}");
        dir.File("Games/steamapps/appmanifest_570.acf",
            "\"AppState\"\n{\n\t\"appid\"\t\t\"570\"\n\t\"name\"\t\t\"Dota 2\"\n\t\"installdir\"\t\t\"dota 2 beta\"\n\t\"SizeOnDisk\"\t\t\"40000000000\"\n}");
        // The redistributables manifest yields null and is filtered out by OfType.
        dir.File("Games/steamapps/appmanifest_228980.acf",
            "\"AppState\"\n{\n\t\"appid\"\t\t\"228980\"\n\t\"name\"\t\t\"Steamworks Common Redistributables\"\n\t\"installdir\"\t\t\"Steamworks Shared\"\n}");

        var steamapps = Path.Combine(Assert.Single(GameLibrary.SteamLibraries(File.ReadAllText(vdf))), "steamapps");
        var games = Directory.GetFiles(steamapps, "appmanifest_*.acf")
            .Select(f => GameLibrary.SteamManifest(File.ReadAllText(f), steamapps)).OfType<InstalledGame>().ToList();

        var dota = Assert.Single(games);
        // The game's location is library\steamapps\common\installdir.
        Assert.Equal(("Dota 2", "Steam", Path.Combine(lib, "steamapps", "common", "dota 2 beta"), 40000000000L),
            (dota.Name, dota.Launcher, dota.Location, dota.SizeBytes));

        var epic = GameLibrary.EpicManifest("""{"DisplayName":"Fortnite","InstallLocation":"D:\\Epic\\Fortnite","InstallSize":30,"AppCategories":["public","games"]}""");
        // Drive is the letter of InstallLocation.
        Assert.Equal(("Epic Games", "D", 30L), (epic!.Launcher, epic.Drive, epic.SizeBytes));
        // A manifest whose categories lack "games" yields null.
        Assert.Null(GameLibrary.EpicManifest("""{"DisplayName":"Unreal Engine","InstallLocation":"C:\\UE","AppCategories":["engines"]}"""));
    }
}
