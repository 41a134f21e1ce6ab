using System.Security.Cryptography;

namespace CalvaVo.Core.Shield;

/// <summary>What a check found about one canary file.</summary>
public enum CanaryVerdict
{
    /// <summary>
    /// Intact is zero, so an unset verdict reads as Intact.
    /// </summary>
    Intact,
    Missing,
    Changed,
    Encrypted,
}

/// <summary>How serious an alert is. Ransomware is <see cref="Attack"/>; everything else ranks below it.</summary>
public enum Severity
{
    /// <summary>
    /// Values rise with seriousness, so comparisons order Note below Attack.
    /// </summary>
    Note,
    Suspicious,
    Serious,
    Attack,
}
