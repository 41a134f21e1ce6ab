namespace CalvaVo.Core.Doctor;

/// <summary>
/// A place to look for "when did this start".
/// </summary>
public interface ITimelineSource
{
    /// <summary>The source's identifier.</summary>
    string Id { get; }

    /// <param name="since">How far back to look.</param>
    SourceResult Read(DateTimeOffset since, CancellationToken cancellation);
}
