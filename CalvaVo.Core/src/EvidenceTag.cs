namespace CalvaVo.Core;

/// <summary>How a shown figure is known and where it came from; LabelKey names its text in strings.json.</summary>
public sealed record EvidenceTag(EvidenceLevel Level, EvidenceSourceKind Source)
{
    /// <summary>Counted or timed by CalvaVo itself.</summary>
    public static EvidenceTag Measured { get; } = new(EvidenceLevel.Direct, EvidenceSourceKind.CalvaVoMeasurement);
    public static EvidenceTag FromWindows { get; } = new(EvidenceLevel.Direct, EvidenceSourceKind.WindowsApi);
    public static EvidenceTag FromDevice { get; } = new(EvidenceLevel.Direct, EvidenceSourceKind.DriverOrFirmware);
    public static EvidenceTag FromVendor { get; } = new(EvidenceLevel.Direct, EvidenceSourceKind.VendorMetadata);
    public static EvidenceTag None { get; } = new(EvidenceLevel.NoData, EvidenceSourceKind.CalvaVoMeasurement);

    /// <summary>Worked out from a reading of the given source rather than read directly.</summary>
    public static EvidenceTag Estimated(EvidenceSourceKind source) => new(EvidenceLevel.Inferred, source);

    public string LabelKey => Level switch
    {
        EvidenceLevel.Direct => "evidence.direct." + Source.ToString().ToLowerInvariant(),
        EvidenceLevel.Inferred => "evidence.inferred." + Source.ToString().ToLowerInvariant(),
        EvidenceLevel.Recommendation => "evidence.recommendation",
        _ => "evidence.nodata",
    };
}
