namespace CalvaVo.Core;

/// <summary>How a claim is known.</summary>
public enum EvidenceLevel
{
    /// <summary>
    /// Direct is value zero, so an unset level reads as Direct.
    /// </summary>
    Direct,
    Inferred,
    Recommendation,
    NoData,
}

/// <summary>Where a piece of evidence came from.</summary>
public enum EvidenceSourceKind
{
    CalvaVoMeasurement,
    WindowsApi,
    DriverOrFirmware,
    VendorMetadata,
}
