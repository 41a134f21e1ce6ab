/*
 * Tests for licensing against the stub licence server. Activation and the trial are refused, and
 * price lookups come back empty, with no state file written. A separate test has TrialResults
 * count the trial week's actions from a list of history entries, only those ending inside the week
 * before expiry.
 */
using CalvaVo.Core;
using CalvaVo.Core.History;
using CalvaVo.Core.Licensing;
using CalvaVo.Stubs;

namespace CalvaVo.Tests;

public sealed class LicensingTests
{
    [Fact]
    public async Task The_stand_in_server_refuses_and_nothing_is_written()
    {
        using var dir = new TempDir();
        // Port 0 lets the stub take any free port, which is read back from Urls.
        await using var server = LicenceServerStub.Build("http://127.0.0.1:0");
        await server.StartAsync();
        var statePath = Path.Combine(dir.Path, "license.json");
        var service = new LicenseService(server.Urls.Single() + "/v1", statePath);

        // A well-formed key reaches the stub, which refuses it, so no state file is created and no
        // entitlement is active.
        var (ok, message, state) = await service.ActivateAsync("abcde-fghjk-mnpqr-stvwx-yz012");
        Assert.False(ok);
        Assert.Equal("This is a stand-in licence server: it activates no key.", message);
        Assert.False(File.Exists(statePath));
        Assert.False(Entitlement.Active(state));

        // A malformed key never reaches the server: the answer is the shape check's, not the server's.
        Assert.Equal("That does not look like a CalvaVo key.", (await service.ActivateAsync("ABCDE-FGHIJ")).message);

        var trial = await service.StartTrialAsync();
        Assert.False(trial.ok);
        Assert.Contains("free week could not be started", trial.message);
        // An unusable server answer gives 0 percent and null prices rather than throwing.
        Assert.Equal(0, await service.RegionalPercentAsync());
        Assert.Null(await service.PricesAsync());
        Assert.False(File.Exists(statePath));
        Assert.False(Entitlement.Active(service));
    }

    [Fact]
    public void Trial_results_count_what_the_trial_week_did()
    {
        using var dir = new TempDir();
        var expires = DateTimeOffset.UtcNow;
        // Builds a Clean entry that records its freed amount as evidence.
        HistoryEntry Clean(string origin, string freed, int daysBefore = 1, HistoryOutcome outcome = HistoryOutcome.Ok) => new()
        {
            Kind = HistoryKind.Clean, Origin = origin, Outcome = outcome, When = expires.AddDays(-daysBefore),
            Evidence = { new HistoryEvidence("freed", freed, EvidenceLevel.Direct, EvidenceSourceKind.CalvaVoMeasurement) },
        };
        var fromJournal = Clean("app", "4.9 KB");
        // The journal's FreedBytes of 5000 is counted instead of the entry's "4.9 KB" text.
        fromJournal.After["journal"] = dir.File("clean.json", "{\"FreedBytes\":5000}");
        var undo = new HistoryEntry { Kind = HistoryKind.Uninstall, When = expires.AddHours(-2) };
        undo.After[TrialResults.UndoneKey] = Guid.NewGuid().ToString();
        var entries = new[]
        {
            fromJournal,
            Clean("agent", "2 MB", outcome: HistoryOutcome.Partial),
            Clean("app", "1 GB", outcome: HistoryOutcome.Failed),
            Clean("app", "1 GB", daysBefore: 8),
            new HistoryEntry { Kind = HistoryKind.Clean, When = expires.AddDays(-1), Summary = "Scheduled Autopilot settings" },
            new HistoryEntry { Kind = HistoryKind.StartupChange, When = expires.AddDays(-6) },
            new HistoryEntry { Kind = HistoryKind.DriverInstall, When = expires.AddDays(-3) },
            new HistoryEntry { Kind = HistoryKind.DriverInstall, When = expires.AddDays(-3), Outcome = HistoryOutcome.Failed },
            undo,
        };

        // Only entries inside the week count. The failed clean, the 8-day-old clean and the failed
        // driver install are absent from the totals, and the partial clean's 2 MB is included.
        Assert.Equal(new TrialResults(5000 + 2L * 1024 * 1024, 1, 1, 1, 1, 1), TrialResults.ForTrialEnding(entries, expires));
        // Thirty days later no entry falls in the week, so Any is false.
        Assert.False(TrialResults.ForTrialEnding(entries, expires.AddDays(30)).Any);
    }
}
