using System.Diagnostics.Eventing.Reader;

namespace CalvaVo.Core.Doctor;

/// <summary>
/// Reads events from one Windows event log. A log that can't be opened (no rights, not Windows)
/// gives a result without data rather than an error.
/// </summary>
public abstract class EventLogSource : ITimelineSource
{
    public abstract string Id { get; }
    protected abstract string Log { get; }
    /// <summary>The XPath condition inside System[...], without the time.</summary>
    protected abstract string Filter { get; }
    protected abstract TimelineEvent? ToEvent(EventRecord record);

    public virtual SourceResult Read(DateTimeOffset since, CancellationToken cancellation)
    {
        if (!OperatingSystem.IsWindows()) return SourceResult.NoData(Id);
        var events = new List<TimelineEvent>();
        try
        {
            var query = new EventLogQuery(Log, PathType.LogName,
                $"*[System[{Filter} and TimeCreated[@SystemTime>='{since.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffZ}']]]");
            using var reader = new EventLogReader(query);
            for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            {
                using (record)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (record.TimeCreated is not null && ToEvent(record) is { } e) events.Add(e);
                }
            }
        }
        catch (Exception e) when (e is EventLogException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return SourceResult.NoData(Id);
        }
        return new SourceResult(Id, events, true);
    }

    protected static string Property(EventRecord record, int index) =>
        index < record.Properties.Count ? Convert.ToString(record.Properties[index].Value) ?? "" : "";
}

/// <summary>Programs that crashed: Application log, "Application Error" event 1000.</summary>
public sealed class AppCrashSource : EventLogSource
{
    public override string Id => "appcrash";
    protected override string Log => "Application";
    protected override string Filter => "Provider[@Name='Application Error'] and (EventID=1000)";

    /// <summary>
    /// Properties 0, 3 and 6 are the program, the faulting module and the exception code; the
    /// part before " · " is what a time-neighbour sentence shows.
    /// </summary>
    protected override TimelineEvent? ToEvent(EventRecord record)
    {
        var program = Property(record, 0);
        if (program.Length == 0) return null;
        return new TimelineEvent(record.TimeCreated!.Value, TimelineCategory.AppCrash, program,
            $"crashed in {Property(record, 3)} · {Property(record, 6)}");
    }
}

/// <summary>
/// Shutdowns Windows did not see coming: System log, Kernel-Power 41 and EventLog 6008. Both are
/// written after the same restart, so an event within <see cref="SameRestart"/> of the one
/// before it is the same shutdown and is dropped.
/// </summary>
public sealed class UnexpectedShutdownSource : EventLogSource
{
    static readonly TimeSpan SameRestart = TimeSpan.FromMinutes(10);

    public override string Id => "shutdown";
    protected override string Log => "System";
    protected override string Filter =>
        "((Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or (Provider[@Name='EventLog'] and EventID=6008))";

    /// <summary>Kernel-Power 41's first property is the stop code, 0 when power was simply lost.</summary>
    protected override TimelineEvent? ToEvent(EventRecord record)
    {
        var detail = record.Id == 41 && record.Properties.Count > 0 && record.Properties[0].Value is uint code && code != 0
            ? $"Kernel-Power 41 · stop code 0x{code:X8}"
            : $"{record.ProviderName} {record.Id}";
        return new TimelineEvent(record.TimeCreated!.Value, TimelineCategory.UnexpectedShutdown, "Windows", detail);
    }

    public override SourceResult Read(DateTimeOffset since, CancellationToken cancellation)
    {
        var read = base.Read(since, cancellation);
        var kept = new List<TimelineEvent>();
        foreach (var e in read.Events.OrderBy(e => e.When))
            if (kept.Count == 0 || e.When - kept[^1].When > SameRestart) kept.Add(e);
        return read with { Events = kept };
    }
}
