namespace CalvaVo.Core.Eco;

/// <summary>
/// The ledger's figures before the rows are shaped.
/// </summary>
/// <param name="Before">Reading before the first bracketed action.</param>
/// <param name="After">Reading after the last one.</param>
/// <param name="ActionAt">When that last action ran.</param>
/// <param name="DriveLogMissing">Whether the drive log is missing.</param>
/// <param name="Since">Earliest timestamp; the start of the averaging window.</param>
/// <param name="LastAt">Latest timestamp; the end of the averaging window.</param>
/// <param name="WattHours">Energy integrated over the window.</param>
/// <param name="BytesAvoided">Bytes the cleaning writes did not have to move.</param>
/// <param name="Samples">Sensor reads in the log.</param>
internal sealed record EcoTotals(
    TelemetryReading? Before,
    TelemetryReading? After,
    DateTimeOffset? ActionAt,
    bool DriveLogMissing,
    DateTimeOffset? Since,
    DateTimeOffset? LastAt,
    double? WattHours,
    double? BytesAvoided,
    int Samples)
{
    /// <summary>
    /// Carbon for the energy figure; absent when that figure is.
    /// </summary>
    internal double? KgCo2 => WattHours is { } wh ? EcoCalculator.KgCo2(wh) : null;

    /// <summary>
    /// Tree-years for the carbon figure; absent when that figure is.
    /// </summary>
    internal double? TreeYears => KgCo2 is { } kg ? EcoCalculator.TreeYears(kg) : null;

    /// <summary>
    /// Whether both a before and an after reading exist.
    /// </summary>
    internal bool Active => Before is not null && After is not null;
}
