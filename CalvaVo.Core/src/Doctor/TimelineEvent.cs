namespace CalvaVo.Core.Doctor;

/// <summary>One dated note from one of the machine's logs.</summary>
/// <param name="Subject">What it happened to: the program that crashed, "Windows", or the kind of
/// CalvaVo action. Groups are formed on it.</param>
public sealed record TimelineEvent(DateTimeOffset When, TimelineCategory Category, string Subject, string Detail);

/// <param name="HasData">False when the source could not be read at all, as opposed to read and
/// found empty.</param>
public sealed record SourceResult(string Id, IReadOnlyList<TimelineEvent> Events, bool HasData)
{
    public static SourceResult NoData(string id) => new(id, [], false);
}
