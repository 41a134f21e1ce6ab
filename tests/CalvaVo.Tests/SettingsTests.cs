/*
 * Covers settings and updates. AppSettings round-trips through a JSON file and falls back to
 * defaults on damage, UpdateInfo compares versions by their numbers, and UpdateNotice limits
 * checks and hides dismissed versions. UpdateCheck reads a feed served by a throwaway local
 * ASP.NET Core app, and CleanProfiles picks findings per profile.
 */
using CalvaVo.Core;
using CalvaVo.Core.Cleaning;
using CalvaVo.Core.Knowledge;
using CalvaVo.Core.Scanning;
using CalvaVo.Core.Settings;
using CalvaVo.Core.Updates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace CalvaVo.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void Settings_round_trip_and_a_damaged_file_gives_the_defaults()
    {
        using var dir = new TempDir();
        // The CalvaVo folder does not exist yet, so Load must give defaults and Save must create
        // the folder.
        var path = Path.Combine(dir.Path, "CalvaVo", "settings.json");
        var settings = AppSettings.Load(path);
        Assert.True(settings.NotifyUpdates);
        settings.Language = "de";
        settings.NotifyUpdates = false;
        settings.DismissedUpdate = "2.1.0";
        settings.ProTried.Add("fix");
        settings.Window = new WindowPlacement { Left = 10, Top = 20, Width = 900, Height = 600, Maximized = true };
        settings.Save();

        var back = AppSettings.Load(path);
        Assert.Equal(("de", false, "2.1.0", "fix"), (back.Language, back.NotifyUpdates, back.DismissedUpdate, back.ProTried.Single()));
        Assert.Equal((10d, 20d, 900d, 600d, true), (back.Window!.Left, back.Window.Top, back.Window.Width, back.Window.Height, back.Window.Maximized));

        // Broken JSON makes Load return the defaults instead of throwing.
        File.WriteAllText(path, "{not json");
        Assert.True(AppSettings.Load(path).NotifyUpdates);
    }

    [Theory]
    [InlineData("1.3", "1.2.9", true)]
    [InlineData("1.2", "1.2.0.0", false)]
    [InlineData("1.2.0.0", "1.2", false)]
    [InlineData("1.2.0.1", "1.2", true)]
    [InlineData("1.9", "1.10", false)]
    public void A_version_is_newer_by_its_numbers(string feed, string current, bool newer)
        => Assert.Equal(newer, new UpdateInfo(Version.Parse(feed), null, null).IsNewerThan(Version.Parse(current)));

    [Fact]
    public void The_update_notice_is_checked_daily_and_shown_once_per_version()
    {
        var now = DateTimeOffset.UtcNow;
        // No earlier check, or one 25 hours back, is due, while 23 hours back is not. A last check
        // in the future also counts as due.
        Assert.True(UpdateNotice.DueForCheck(null, now));
        Assert.False(UpdateNotice.DueForCheck(now.AddHours(-23), now));
        Assert.True(UpdateNotice.DueForCheck(now.AddHours(-25), now));
        Assert.True(UpdateNotice.DueForCheck(now.AddDays(2), now));

        var current = new Version(1, 2, 0);
        var info = new UpdateInfo(new Version(1, 3, 0), "https://example.invalid", null);
        // The notice shows when the feed is newer and nothing or an older version was dismissed.
        // Dismissing 1.3.0, already running 1.3 or having no feed hides it.
        Assert.True(UpdateNotice.ShouldShow(info, current, null, now));
        Assert.True(UpdateNotice.ShouldShow(info, current, "1.2.5", now));
        Assert.False(UpdateNotice.ShouldShow(info, current, "1.3.0", now));
        Assert.False(UpdateNotice.ShouldShow(info, new Version(1, 3), null, now));
        Assert.False(UpdateNotice.ShouldShow(null, current, null, now));
    }

    [Fact]
    public async Task The_update_check_reads_the_feed_in_the_chosen_language()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system pick a free port, and app.Urls yields the real address once the
        // app has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.MapGet("/latest.json", () => Results.Text("""{ "version": "9.1.0", "url": "https://example.invalid/get", "notes": { "en": "Faster scans", "de": "Schnellere Suche" } }""", "application/json"));
        app.MapGet("/broken.json", () => Results.Text("""{ "notes": {} }""", "application/json"));
        await app.StartAsync();
        var feed = app.Urls.Single();

        var info = await UpdateCheck.LatestAsync("de", feed + "/latest.json");
        Assert.Equal((new Version(9, 1, 0), "https://example.invalid/get", "Schnellere Suche"), (info!.Version, info.Url, info.Notes));
        // A language absent from the notes falls back to English. A feed without a version gives
        // null, and a missing page surfaces as HttpRequestException.
        Assert.Equal("Faster scans", (await UpdateCheck.LatestAsync("fr", feed + "/latest.json"))!.Notes);
        Assert.Null(await UpdateCheck.LatestAsync("en", feed + "/broken.json"));
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateCheck.LatestAsync("en", feed + "/missing.json"));
    }

    [Theory]
    [InlineData(CleanProfile.Quick, RiskLevel.Safe, true, "temp.user", true)]
    [InlineData(CleanProfile.Quick, RiskLevel.Safe, false, "temp.user", false)]
    [InlineData(CleanProfile.Quick, RiskLevel.Mild, true, "crash.dumps", false)]
    [InlineData(CleanProfile.Deep, RiskLevel.Mild, false, "crash.dumps", true)]
    [InlineData(CleanProfile.Deep, RiskLevel.Considered, false, "windows.old", false)]
    [InlineData(CleanProfile.BeforeSale, RiskLevel.Considered, false, "windows.old", true)]
    [InlineData(CleanProfile.BeforeSale, RiskLevel.Considered, false, "something.else", false)]
    public void Each_profile_selects_its_findings(CleanProfile profile, RiskLevel risk, bool recommended, string id, bool selected)
        => Assert.Equal(selected, CleanProfiles.Selects(profile, new ScanFinding { Risk = risk, RecommendedByDefault = recommended, KnowledgeId = id }));

    [Fact]
    public void Only_the_quick_profile_keeps_the_recycle_bin()
        => Assert.Equal(new[] { false, true, true }, Enum.GetValues<CleanProfile>().Select(CleanProfiles.EmptiesRecycleBin));
}
