using CalvaVo.Core.History;

namespace CalvaVo.Core.Doctor;

/// <summary>What CalvaVo itself changed, from its own action history.</summary>
public sealed class HistorySource(ActionHistory history) : ITimelineSource
{
    public string Id => "history";

    public SourceResult Read(DateTimeOffset since, CancellationToken cancellation)
    {
        // No history folder means nothing was ever recorded here, so there is nothing to line up.
        if (!Directory.Exists(history.Folder)) return SourceResult.NoData(Id);
        var events = history.Read()
            .Select(r => r.Entry)
            .OfType<HistoryEntry>()
            .Where(e => e.When >= since)
            .Select(e => new TimelineEvent(e.When, TimelineCategory.CalvaVoAction, e.Kind.ToString(), e.Summary))
            .ToList();
        return new SourceResult(Id, events, true);
    }
}
