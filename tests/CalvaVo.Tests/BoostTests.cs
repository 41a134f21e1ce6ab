using CalvaVo.Core.Boost;
using CalvaVo.Core.Licensing;

namespace CalvaVo.Tests;

public sealed class BoostTests
{
    private const long MB = 1024 * 1024;

    [Fact]
    public void A_game_in_a_launcher_library_is_found_and_a_background_browser_is_not()
    {
        // Every signal applies here, giving Confidence 100 and all five reason keys, in this
        // order.
        var game = GameDetector.Judge("Hades", @"D:\SteamLibrary\steamapps\common\Hades\x64\Hades.exe",
            ["KERNEL32.DLL", "D3D11.DLL", "XINPUT1_3.DLL"], 2048 * MB, 900 * MB, 40, isForeground: true);
        Assert.NotNull(game);
        Assert.Equal(100, game.Confidence);
        Assert.Equal(
            ["boost.reason.library", "boost.reason.graphics:D3D11", "boost.reason.assets", "boost.reason.memory", "boost.reason.foreground"],
            game.ReasonKeys);
        // WorkingSetBytes comes from the fifth argument (900 MB), not the fourth (2048 MB).
        Assert.Equal(900 * MB, game.WorkingSetBytes);

        // Drawing with Direct3D and busy, but outside any library, lean and not in front: 35 + 5.
        Assert.Null(GameDetector.Judge("Browser", @"C:\Program Files\Browser\browser.exe",
            ["KERNEL32.DLL", "D3D11.DLL"], 50 * MB, 300 * MB, 60, isForeground: false));
        // No imports and an unknown foreground state (null) are not enough to make a game.
        Assert.Null(GameDetector.Judge("tool", "/usr/bin/tool", [], 500 * MB, 800 * MB, 60, null));
    }

    [Fact]
    public void A_folder_is_counted_only_until_it_holds_a_games_assets()
    {
        using var dir = new TempDir();
        // 2 GB of sparse files: counting stops at the 300 MB GameScore asks about.
        for (var i = 0; i < 20; i++)
        {
            using var file = File.Create(Path.Combine(dir.Path, $"asset{i}.pak"));
            // 20 × 100 MB is 2000 MB, but the third file already reaches 300 MB and the count
            // stops there.
            file.SetLength(100 * MB);
        }
        Assert.Equal(300 * MB, GameDetector.FolderBytes(dir.Path));
    }

    [Fact]
    public void Boost_refuses_without_Pro_and_nothing_joins_a_session_it_never_started()
    {
        var booster = new GameBooster();
        var game = new DetectedGame("Hades", @"D:\SteamLibrary\steamapps\common\Hades\Hades.exe", 90, [], 0);

        // A refused Start leaves the booster idle. AddGame and Stop then return no steps, because
        // no session exists.
        Assert.Throws<ProRequiredException>(() => booster.Start(game, easeBackground: true));
        Assert.False(booster.IsBoosting);
        Assert.Null(booster.Current);
        Assert.Empty(booster.AddGame(game).Steps);
        Assert.Empty(booster.Stop().Steps);
    }
}
