/*
 * Exercises CauseTimeline, which merges events read since a cutoff from several ITimelineSource
 * instances into one time-ordered report with groups, cause neighbours and missing sources. The
 * first test feeds it a real ActionHistory in a temp folder plus a fake crash source. The second
 * builds the machine's own sources off Windows and expects the event-log ones to be listed as
 * missing.
 */
using CalvaVo.Core.Doctor;
using CalvaVo.Core.History;

namespace CalvaVo.Tests;

public sealed class TimelineTests
{
    /// <summary>
    /// A fixed reference instant, so every event time and expected gap is an exact offset from it.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>App crashes as the event log would give them.</summary>
    sealed class Crashes(params TimelineEvent[] events) : ITimelineSource
    {
        public string Id => "crashes";
        /// <summary>
        /// Returns every event whatever since or the token say, so the day-20 crash still reaches
        /// the report.
        /// </summary>
        public SourceResult Read(DateTimeOffset since, CancellationToken cancellation) => new(Id, events, true);
    }

    static TimelineEvent Crash(double days, string program = "game.exe") =>
        new(T0.AddDays(days), TimelineCategory.AppCrash, program, "crashed in gpu.dll · 0xc0000005");

    [Fact]
    public void Timeline_lines_up_history_and_crashes_in_time_order()
    {
        using var dir = new TempDir();
        var history = new ActionHistory(dir.Path);
        history.Append(new HistoryEntry { When = T0.AddHours(5), Kind = HistoryKind.DriverInstall, Summary = "installed GPU driver" });
        history.Append(new HistoryEntry { When = T0, Kind = HistoryKind.Clean, Summary = "cleaned 2 GB" });
        history.Append(new HistoryEntry { When = T0.AddDays(-30), Kind = HistoryKind.Clean, Summary = "too old" });

        // The crashes at day 0.5 and day 2 share one group because the name match ignores case and
        // they are 1.5 days apart. The day-20 crash comes 18 days later, so it starts its own
        // group, and other.exe is kept separate.
        var report = new CauseTimeline(new ITimelineSource[]
        {
            new HistorySource(history),
            new Crashes(Crash(0.5), Crash(2, "GAME.exe"), Crash(20), Crash(1, "other.exe")),
            new HistorySource(new ActionHistory(Path.Combine(dir.Path, "none"))),
        }).Build(T0.AddDays(-1));

        Assert.Equal(["cleaned 2 GB", "installed GPU driver"],
            report.Events.Where(e => e.Category == TimelineCategory.CalvaVoAction).Select(e => e.Detail));
        Assert.True(report.Events.Zip(report.Events.Skip(1)).All(p => p.First.When <= p.Second.When));

        // Latest first; a gap over a week starts a new group, and the subject's case doesn't matter.
        Assert.Equal([(1, 20.0), (2, 2.0), (1, 1.0)],
            report.Groups.Select(g => (g.Count, (g.Last - T0).TotalDays)));

        // The crash at 12 h follows the driver install by 7 h and the clean by 12 h, and the
        // install is the one expected as its neighbour.
        var first = report.Neighbours.Single(n => n.Problem.When == T0.AddDays(0.5));
        Assert.Equal("installed GPU driver", first.Earlier.Detail);
        Assert.StartsWith("game.exe crashed in gpu.dll happened 7 h after CalvaVo: installed GPU driver.", first.Sentence);
        Assert.DoesNotContain(report.Neighbours, n => n.Problem.When == T0.AddDays(20));   // beyond 48 h

        Assert.Single(report.Missing);
    }

    [Fact]
    public void Event_log_sources_without_a_readable_log_are_reported_missing()
    {
        if (OperatingSystem.IsWindows()) return;
        var report = CauseTimeline.ForThisMachine().Build(DateTimeOffset.Now.AddDays(-7));
        Assert.Contains(report.Missing, s => s.Id == "appcrash");
        Assert.Contains(report.Missing, s => s.Id == "shutdown");
    }
}
