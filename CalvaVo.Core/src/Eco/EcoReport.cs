namespace CalvaVo.Core.Eco;

/// <summary>
/// The ledger's answer: how much the tweaks are saving, framed several
/// ways. The comparison rows come from <see cref="EcoCalculator"/>
/// applied to the readings before and after the actions; the other rows
/// come from the recorded totals.
/// </summary>
/// <param name="DriveLogMissing">Whether the drive log is missing.</param>
public sealed record EcoReport(
    bool Idle,
    DateTimeOffset? Since,
    EcoValue WattsSaved,
    EcoValue Bulbs,
    EcoValue KgCo2,
    EcoValue TreeYears,
    EcoValue DegreesOff,
    EcoValue WakeupsCalmed,
    EcoValue BytesAvoided,
    EcoValue WearPercentPerHourSpared,
    bool DriveLogMissing);
