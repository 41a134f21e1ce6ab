namespace CalvaVo.Core.Eco;

/// <summary>
/// One figure of the eco ledger with how it is known and the readings it was worked out from.
/// A null Value is "no data"; its Inputs still say what was (or wasn't) read.
/// </summary>
public sealed record EcoValue(double? Value, EvidenceTag Tag, IReadOnlyList<EcoInput> Inputs)
{
    public bool HasValue => Value is not null;

    public static EcoValue NoData(params EcoInput[] inputs) => new(null, EvidenceTag.None, inputs);
}

/// <summary>
/// A reading a figure rests on: LabelKey names it in strings.json, Text is the value as shown.
/// Moment marks which side of a comparison it came from ("first" or "now"), null otherwise.
/// </summary>
public sealed record EcoInput(string LabelKey, string Text, EvidenceTag Tag)
{
    public string? Moment { get; init; }
}
