namespace CalvaVo.Core.Shield;

/// <summary>
/// One finding behind an alarm: the rule that fired (a "shield." name), the file or folder it is about,
/// what it saw, and the points it adds to the alarm's score.
/// </summary>
public sealed record Evidence(string Rule, string Path, string Detail, int Score)
{
    /// <summary>The journal's form: the rule column first, so ShieldEntry.Rule and Rest split it back.</summary>
    public override string ToString() => $"{Rule} {Path} {Detail}".TrimEnd();
}
