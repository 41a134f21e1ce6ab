namespace CalvaVo.Core.Shield;

/// <summary>One decoy as recorded in canaries.json: where it is and the fingerprint it was placed with.</summary>
public sealed class Canary
{
    public string Path { get; set; } = "";
    public string Folder { get; set; } = "";
    /// <summary>first, middle or last: where the name sorts in its folder.</summary>
    public string Slot { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    /// <summary>Bits per byte of the body as placed.</summary>
    public double Entropy { get; set; }
}

/// <summary>What <see cref="CanaryLattice.Verify"/> found about one decoy.</summary>
public sealed class CanaryCheck
{
    public required Canary Canary { get; set; }
    public CanaryVerdict Verdict { get; set; }
    /// <summary>Bits per byte now; zero when the decoy was not read or had not changed.</summary>
    public double EntropyNow { get; set; }
    public string Detail { get; set; } = "";
}
