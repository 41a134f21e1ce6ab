using System.Text.Json.Serialization;

namespace CalvaVo.Core.Licensing;

/// <summary>
/// What is stored on disk, and what the signatures have to cover.
///
/// <para>The whole object is round-tripped through JSON, so any new field MUST default to the stricter
/// value — otherwise an unsigned write to this file could grant itself something we do not hold a
/// signature for.</para>
/// </summary>
public sealed class LicenseState
{
    public string Key { get; set; } = "";
    public LicensePlan Plan { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public DateTimeOffset? LastVerifiedUtc { get; set; }

    /// <summary>The server's clock at the last verification, covered by the lease signature.</summary>
    public long ServerUnix { get; set; }

    /// <summary>Which billing system this licence comes from, as the server reports it.</summary>
    public string Billing { get; set; } = "";

    /// <summary>Mirrors the server's subscription status string.</summary>
    public string SubscriptionStatus { get; set; } = "";

    public bool CancelAtPeriodEnd { get; set; }

    /// <summary>Machines bound to THIS key right now, as the server reports it.</summary>
    public int Machines { get; set; }

    /// <summary>The device cap the server enforces per key.</summary>
    public int MaxMachines { get; set; }

    /// <summary>The machine this state belongs to — a copied licence.json that names another machine is not loaded.</summary>
    public string MachineId { get; set; } = "";

    /// <summary>The server's signature over (key, machine, server clock).</summary>
    public string LeaseSignature { get; set; } = "";

    /// <summary>Whether that lease signature checked out on THIS box.</summary>
    [JsonIgnore]
    public bool LeaseValid { get; set; } = true;

    public string Signature { get; set; } = "";

    /// <summary>The tier the licence server itself grants, under its OWN signature.
    /// <see cref="TierValid"/> is what says it checked out.</summary>
    public string Tier { get; set; } = "";

    public string TierSignature { get; set; } = "";

    /// <summary>Whether the signature over <see cref="Tier"/> verified on this box.</summary>
    [JsonIgnore]
    public bool TierValid { get; set; }

    /// <summary>True only when the server's tier signature verified and the tier is Pro+.</summary>
    [JsonIgnore]
    public bool IsProPlusPlan => TierValid && Tier == "proplus";

    /// <summary>
    /// Pro needs all three at once: the Pro plan, not expired, and the 30-day check not exhausted.
    /// </summary>
    [JsonIgnore]
    public bool IsPro => Plan == LicensePlan.Pro && !IsExpired && !IsGraceExhausted;

    /// <summary>
    /// A null ExpiresUtc never expires.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => ExpiresUtc is { } expires && expires < DateTimeOffset.UtcNow;

    /// <summary>The marker the server plants for a never-expiring ("∞") licence — a date it will not reach.</summary>
    public static readonly DateTimeOffset LifetimeFrom = new(2099, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Any expiry on or after 2099-01-01 UTC is treated as lifetime.
    /// </summary>
    [JsonIgnore]
    public bool IsLifetime => ExpiresUtc is { } e && e >= LifetimeFrom;

    /// <summary>
    /// A lifetime licence never runs out, so it cannot age out either. Everything else must BOTH hold a
    /// valid lease AND have been verified within the last 30 days; a verification time more than
    /// 30 minutes in the future also counts as exhausted.
    /// </summary>
    [JsonIgnore]
    public bool IsGraceExhausted
    {
        get
        {
            if (IsLifetime) return false;
            // With LastVerifiedUtc 29 days ago this is false, with 31 days ago it is true. A time
            // more than 30 minutes ahead of this clock is exhausted too.
            return !LeaseValid || LastVerifiedUtc is not { } last || last > DateTimeOffset.UtcNow.AddMinutes(30) || DateTimeOffset.UtcNow - last > TimeSpan.FromDays(30);
        }
    }

    [JsonIgnore]
    public int DaysOfGraceLeft
    {
        get
        {
            // 36500 days is roughly a hundred years, shown for lifetime licences.
            if (IsLifetime) return 36500;
            // Whole days are truncated. Last verified 2.9 days ago leaves 28. A time 1.5 days in
            // the future gives 31. No verification gives 0.
            return LastVerifiedUtc is { } last ? Math.Max(0, 30 - (int)(DateTimeOffset.UtcNow - last).TotalDays) : 0;
        }
    }
}
