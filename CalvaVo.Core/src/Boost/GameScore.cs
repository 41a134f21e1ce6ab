namespace CalvaVo.Core.Boost;

public sealed record GameEvidence
{
    public bool InGameLibraryFolder { get; init; }

    public string? GraphicsImport { get; init; }

    /// <summary>Total size of the folder the process runs from.</summary>
    public long FolderBytes { get; init; }

    public long WorkingSetBytes { get; init; }

    public int Threads { get; init; }

    public bool? IsForeground { get; init; }
}

public static class GameScore
{
    public const int Threshold = 45;

    /// <summary>A folder this large holds a game's assets.</summary>
    public const long AssetFolderBytes = 300L * 1024 * 1024;

    /// <summary>
    /// Each test alone would flag browsers and compilers, so the library folder
    /// (45) carries it and the rest stack on top. Anything under 45 stays a
    /// process.
    /// </summary>
    public static (int Confidence, List<string> Reasons) Of(GameEvidence e)
    {
        var percent = 0;
        var reasons = new List<string>();

        if (e.InGameLibraryFolder)
        {
            percent += Threshold;
            reasons.Add("boost.reason.library");
        }

        if (!string.IsNullOrEmpty(e.GraphicsImport))
        {
            percent += 35;
            reasons.Add("boost.reason.graphics:" + e.GraphicsImport);
        }

        if (e.FolderBytes >= AssetFolderBytes)
        {
            percent += 20;
            reasons.Add("boost.reason.assets");
        }

        if (e.WorkingSetBytes > 400L * 1024 * 1024)
        {
            percent += 10;
            reasons.Add("boost.reason.memory");
        }

        // Thread count adds to the score but adds no reason, so the reason list can be shorter
        // than the list of tests that scored.
        if (e.Threads > 20)
        {
            percent += 5;
        }

        if (e.IsForeground is true)
        {
            percent += 15;
            reasons.Add("boost.reason.foreground");
        }

        return (Math.Min(100, percent), reasons);
    }
}
