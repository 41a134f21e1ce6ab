namespace CalvaVo.Core.MatrixCore;

/// <summary>
/// One figure of the eco ledger with how it is known and the readings it was worked out from.
/// A null Value is "no data"; its Inputs still say what was (or wasn't) read.
/// </summary>
public sealed record MatrixValue(double? Value, EvidenceTag Tag, IReadOnlyList<MatrixInput> Inputs)
{
    public bool HasValue => Value is not null;

    public static MatrixValue NoData(params MatrixInput[] inputs) => new(null, EvidenceTag.None, inputs);
}

/// <summary>
/// A reading a figure rests on: LabelKey names it in strings.json, Text is the value as shown.
/// Moment marks which side of a comparison it came from ("first" or "now"), null otherwise.
/// </summary>
public sealed record MatrixInput(string LabelKey, string Text, EvidenceTag Tag)
{
    public string? Moment { get; init; }
}
