namespace CalvaVo.Core.Recovery;

/// <summary>What <see cref="WinReInstaller.TestOnCopy"/> did, step by step, and what it found missing
/// when it read the image back.</summary>
public sealed class WinReReport
{
    public List<string> Steps { get; } = new();
    public List<string> DriversAdded { get; } = new();
    public List<string> Missing { get; } = new();
    /// <summary>True only when everything was found in the copy.</summary>
    public bool Ok { get; set; }
    /// <summary>Why the test stopped early; null when it ran through.</summary>
    public string? Error { get; set; }

    public void Step(string text) => Steps.Add(text);
}
