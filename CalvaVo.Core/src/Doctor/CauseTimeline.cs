using CalvaVo.Core.History;

namespace CalvaVo.Core.Doctor;

/// <summary>
/// One tidied run of the same problem. Six crashes of one program are one
/// finding with a count, not six entries.
/// </summary>
public sealed record TimelineGroup(
    TimelineCategory Category,
    string Subject,
    IReadOnlyList<TimelineEvent> Events)
{
    /// <summary>
    /// Events is never empty and is in time order, because Group only builds a group from a
    /// non-empty run walked by time, so [0] and [^1] are the earliest and latest.
    /// </summary>
    public DateTimeOffset First => Events[0].When;
    public DateTimeOffset Last => Events[^1].When;
    public int Count => Events.Count;
}

/// <summary>
/// A crash (or any problem) that stood right next to something CalvaVo
/// changed. Time only — nothing here can prove the link, so the sentence
/// claims no more than the timing.
/// </summary>
public sealed record TimeNeighbour(TimelineEvent Problem, TimelineEvent Earlier, TimeSpan Gap)
{
    public string Sentence =>
        $"{Describe(Problem)} happened {Format(Gap)} after {Describe(Earlier)}. {CauseTimeline.Disclaimer}";

    /// <summary>
    /// For app crashes only the part of Detail before the first " · " is shown, while CalvaVo
    /// actions show the whole Detail.
    /// </summary>
    private static string Describe(TimelineEvent e) => e.Category switch
    {
        TimelineCategory.AppCrash => $"{e.Subject} {e.Detail.Split(" · ")[0]}",
        TimelineCategory.UnexpectedShutdown => "an unexpected shutdown",
        _ => $"CalvaVo: {e.Detail}",
    };

    /// <summary>
    /// Truncates rather than rounds: 30 s gives "1 min" via Math.Max, 89.9 min gives "89 min" and
    /// 47.9 h gives "47 h". A gap of exactly NeighbourWindow reads "2 days".
    /// </summary>
    private static string Format(TimeSpan gap) =>
        gap.TotalMinutes < 90 ? $"{Math.Max(1, (int)gap.TotalMinutes)} min"
        : gap.TotalHours < 48 ? $"{(int)gap.TotalHours} h"
        : $"{(int)gap.TotalDays} days";
}

public sealed class TimelineReport
{
    public required IReadOnlyList<TimelineEvent> Events { get; init; }
    public required IReadOnlyList<TimelineGroup> Groups { get; init; }
    public required IReadOnlyList<TimeNeighbour> Neighbours { get; init; }
    public required IReadOnlyList<SourceResult> Sources { get; init; }

    public IEnumerable<SourceResult> Missing => Sources.Where(s => !s.HasData);
}

/// <summary>
/// Merges every log the machine already keeps into one time-ordered list, then
/// finds what happened right after CalvaVo changed something.
/// </summary>
public sealed class CauseTimeline
{
    /// <summary>
    /// How far back a "this came right after something changed" link reaches.
    /// 48 hours because a cleanup overnight and a crash that only surfaced the
    /// next afternoon should still be found.
    /// </summary>
    public static readonly TimeSpan NeighbourWindow = TimeSpan.FromHours(48);

    /// <summary>
    /// The longest gap between two notes of the same problem that still keeps
    /// them in one tidied group.
    /// </summary>
    public static readonly TimeSpan GroupWindow = TimeSpan.FromDays(7);

    /// <summary>Said plainly every time the link is drawn, because the log
    /// cannot prove causation.</summary>
    public const string Disclaimer = "Timing alone does not show that one led to the other.";

    private readonly IReadOnlyList<ITimelineSource> _sources;

    public CauseTimeline(IEnumerable<ITimelineSource> sources)
    {
        // Copied once so Build can enumerate the sources on every call without re-running the
        // caller's sequence.
        _sources = sources.ToList();
    }

    public static CauseTimeline ForThisMachine() => new(new ITimelineSource[]
    {
        new AppCrashSource(),
        new UnexpectedShutdownSource(),
        new HistorySource(ActionHistory.Default),
    });

    public TimelineReport Build(DateTimeOffset since, CancellationToken cancellation = default)
    {
        // Every source is read and kept, even one with no events, so Missing can name it. The
        // second cut on since keeps out of the report anything older that a source returns.
        var results = _sources.Select(s => s.Read(since, cancellation)).ToList();
        var events = results.SelectMany(r => r.Events)
            .Where(e => e.When >= since).OrderBy(e => e.When).ToList();

        return new TimelineReport
        {
            Events = events,
            Groups = Group(events),
            Neighbours = Neighbours(events),
            Sources = results,
        };
    }

    internal static IReadOnlyList<TimelineGroup> Group(IReadOnlyList<TimelineEvent> events)
    {
        var groups = new List<TimelineGroup>();

        // Group by kind and subject, ignoring the subject's case.
        foreach (var byKind in events
            .Where(e => e.Category != TimelineCategory.CalvaVoAction)
            .GroupBy(e => (e.Category, Subject: e.Subject.ToLowerInvariant())))
        {
            // Chain neighbours rather than taking "first to last". A run ends
            // where the gap to the previous note is longer than GroupWindow.
            List<TimelineEvent> run = [];
            foreach (var e in byKind.OrderBy(e => e.When))
            {
                // Example: notes on days 1, 6, 12 and 20 have gaps of 5, 6 and 8 days, giving {1,
                // 6, 12} and {20}. One group can span longer than GroupWindow.
                if (run.Count > 0 && e.When - run[^1].When > GroupWindow)
                {
                    groups.Add(new TimelineGroup(run[0].Category, run[0].Subject, run));
                    // This is a fresh list rather than Clear(), because the group just added holds
                    // the old list.
                    run = [];
                }
                run.Add(e);
            }
            if (run.Count > 0) groups.Add(new TimelineGroup(run[0].Category, run[0].Subject, run));
        }

        return groups.OrderByDescending(g => g.Last).ToList();
    }

    internal static IReadOnlyList<TimeNeighbour> Neighbours(IReadOnlyList<TimelineEvent> events)
    {
        var actions = events.Where(e => e.Category == TimelineCategory.CalvaVoAction).ToList();
        var adjacent = new List<TimeNeighbour>();

        // One link per problem: the latest action at or before it, within
        // NeighbourWindow.
        foreach (var problem in events.Where(e => e.Category != TimelineCategory.CalvaVoAction))
        {
            var prior = actions
                .Where(a => a.When <= problem.When && problem.When - a.When <= NeighbourWindow)
                .OrderByDescending(a => a.When)
                .FirstOrDefault();

            if (prior is not null)
                adjacent.Add(new TimeNeighbour(problem, prior, problem.When - prior.When));
        }

        return adjacent;
    }
}
