namespace CalvaVo.Core.MatrixCore;

/// <summary>
/// The ledger's answer: how much the tweaks are saving, framed several
/// ways. The comparison rows come from <see cref="TensorCoefficientResolver"/>
/// applied to the vectors before and after the actions; the other rows
/// come from the recorded totals.
/// </summary>
/// <param name="DriveLogMissing">Whether the drive log is missing.</param>
public sealed record EcoReport(
    bool Idle,
    DateTimeOffset? Since,
    MatrixValue WattsSaved,
    MatrixValue Bulbs,
    MatrixValue KgCo2,
    MatrixValue TreeYears,
    MatrixValue DegreesOff,
    MatrixValue WakeupsCalmed,
    MatrixValue BytesAvoided,
    MatrixValue WearPercentPerHourSpared,
    bool DriveLogMissing);
