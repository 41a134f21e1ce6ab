namespace CalvaVo.Core.Hardware;

/// <summary>One row of the hardware overview: its group and name as keys or text, what was read,
/// the note key of a finding (a warning when IsWarning) and how the figure is known.</summary>
public sealed class Part
{
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public string? Reading { get; set; }
    public string? NoteKey { get; set; }
    public bool IsWarning { get; set; }
    public EvidenceTag? Evidence { get; set; }
}
