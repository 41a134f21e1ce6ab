using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalvaVo.Core.Licensing;

/// <summary>
/// Turns a licence key into something CalvaVo will believe: it asks the licence server, and
/// checks the answer's signature against the public key baked into this build.
/// </summary>
public sealed partial class LicenseService
{
    /// <summary>The licence server.</summary>
    public const string DefaultEndpoint = "https://licence-server.example/v1";
    private readonly string _endpoint;

    /// <summary>The PEM of the public half, shipped IN the app. A licence verifies only if it was
    /// signed with the matching private key.</summary>
    private const string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAqw2OAqdjSFlC+LU1O6Ma
c63C4Y2PvypVSumzU/8hT7aN/67KdDD8gNXgY6attv/E/wilh6IWHVpQ+wZiZpK5
kJNjXmIPScImWZlhefFbVcD9maNdO4knrKC96mERvIhdbwF0S5N8pELlscOiWM8M
3WUl8oeQzPPJeTqn0mYpDNU+D1M6wzJWrssMQRBfGmRxu1UVWXo4hTNdlkRqz4zZ
Q7GRxzoXuep6Vf5ut52V1Tqca0uCd337QtxFzSTILK1MBXd0fPqvgnc+5AoQgO3c
g0jlbFjhxEoD74kWXpBt9AXI1ejgkqMcikIIedHQramOMZvMvk9qVBVfej/ycDUb
/wIDAQAB
-----END PUBLIC KEY-----";

    private readonly string _statePath;

    /// <summary>
    /// The licence lives at ProgramData, shared by every account on the machine.
    /// <paramref name="userPath"/> is a secondary, per-user location; <see cref="Load"/> returns whichever
    /// valid copy has the later server clock.
    /// </summary>
    private readonly string? _userPath;

    /// <summary>Where a buyer restores a purchased licence.</summary>
    public const string RestoreUrl = "https://licence-server.example/pro/restore";

    public LicenseService(string? endpoint = null, string? statePath = null, string? userPath = null)
    {
        _endpoint = (endpoint ?? DefaultEndpoint).TrimEnd('/');
        _statePath = statePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaVo", "license.json");
        // A per-user copy is used only when no statePath is given. A caller that passes its own
        // statePath gets a single location, so Load and Deactivate then see one file only.
        _userPath = userPath ?? (statePath == null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVo", "license.json")
            : null);
    }

    /// <summary>
    /// The newest valid copy of the licence. "Valid" means it names this machine and carries the
    /// server's signature, so copying somebody else's licence.json is worth nothing. Of the copies that
    /// pass — the shared one and the per-user one — the one with the later server clock wins.
    /// </summary>
    public LicenseState Load()
    {
        var shared = ReadState(_statePath);
        var user = _userPath == null ? null : ReadState(_userPath);

        // With no valid copy at all, this returns a fresh state: empty Key, default Plan, no
        // expiry.
        if (shared == null) return user ?? new LicenseState();
        if (user == null) return shared;

        // The later server clock is the later ANSWER. An exact tie goes to the shared copy.
        return user.ServerUnix > shared.ServerUnix ? user : shared;
    }

    /// <summary>
    /// A copy is loaded only if it names this machine AND is signed by the server — a file dragged in
    /// from another PC fails here even though its signature is genuine. The lease and the tier are
    /// checked too, and their outcome is recorded on the state.
    /// </summary>
    private static LicenseState? ReadState(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var state = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path)) ?? new LicenseState();
            // The machine check comes before the signature check, so a file from another PC is
            // rejected without any RSA work. The id is hex, so case is ignored.
            if (!string.Equals(state.MachineId, MachineIdentity.Current, StringComparison.OrdinalIgnoreCase)) return null;
            if (!VerifySignature(state)) return null;
            // LeaseValid and TierValid are JsonIgnore, so they are recomputed on every read and
            // never taken from the file.
            state.LeaseValid = VerifyLease(state);
            // A valid lease carries the server's clock under its signature; that, not the stored
            // client time, is when the licence was last verified.
            if (state.LeaseValid && state.ServerUnix > 0) state.LastVerifiedUtc = DateTimeOffset.FromUnixTimeSeconds(state.ServerUnix);
            // A failed tier check still loads the licence. It only leaves IsProPlusPlan false.
            state.TierValid = VerifyTier(state);
            return state;
        }
        catch
        {
            // An unreadable or malformed file, or one that fails to parse, counts as absent
            // instead of making Load throw.
            return null;
        }
    }

    private static void Write(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    public async Task<(bool ok, string message, LicenseState state)> ActivateAsync(string key, CancellationToken cancellation = default)
    {
        // Separators and case are dropped before checking. "abcde-fghjk-..." and "ABCDEFGHJK..."
        // are the same key.
        key = Normalize(key);
        if (!LooksLikeKey(key)) return (false, "That does not look like a CalvaVo key.", Load());

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var response = await http.PostAsJsonAsync(_endpoint + "/activate", new { key, machine = MachineIdentity.Current, product = "calvavo" }, cancellation);
            var answer = await response.Content.ReadFromJsonAsync<ActivationAnswer>(cancellation);

            if (answer is null) return (false, "The licence server gave an answer we could not read.", Load());

            // A 2xx reply whose status is anything but "ok" is still a refusal.
            if (!response.IsSuccessStatusCode || answer.Status != "ok")
            {
                // Only a "revoked" answer for the very key stored here drops the local licence.
                // Any other refusal, or a revoked key that is not the stored one, leaves the disk
                // untouched.
                if (answer.Status == "revoked" && Normalize(Load().Key) == key) Deactivate();
                return (false, answer.Message ?? "The licence server refused this key.", Load());
            }

            // Every accepted answer sets Plan to Pro, including trial keys. Pro+ comes only from
            // the separately signed Tier.
            var state = new LicenseState
            {
                Key = key,
                Plan = LicensePlan.Pro,
                ExpiresUtc = answer.ExpiresUtc,
                LastVerifiedUtc = DateTimeOffset.UtcNow,
                ServerUnix = answer.ServerUnix ?? 0,
                LeaseSignature = answer.LeaseSignature ?? "",
                MachineId = MachineIdentity.Current,
                Signature = answer.Signature ?? "",
                Billing = answer.Billing ?? "",
                SubscriptionStatus = answer.SubscriptionStatus ?? "",
                CancelAtPeriodEnd = answer.CancelAtPeriodEnd,
                Machines = answer.Machines,
                MaxMachines = answer.MaxMachines,
                Tier = answer.Tier ?? "",
                TierSignature = answer.TierSignature ?? "",
            };

            // The signature MUST check out before the file is written; without it a local attacker could
            // simply hand-author a licence file and we would believe it.
            if (!VerifySignature(state)) return (false, "The licence server's answer did not carry a valid signature.", Load());

            // The lease check comes after the key signature, and both must pass before anything is
            // saved.
            state.LeaseValid = VerifyLease(state);
            if (!state.LeaseValid) return (false, "The licence server's answer did not carry a valid lease.", Load());

            // LastVerifiedUtc is the client's clock and runs backwards for anyone who winds it back.
            // The grace day count uses this instead: the server's own clock, inside data whose
            // signature was just verified in VerifyLease above.
            state.LastVerifiedUtc = DateTimeOffset.FromUnixTimeSeconds(state.ServerUnix);
            // A tier that fails to verify does not block activation. It only means no Pro+.
            state.TierValid = VerifyTier(state);

            try
            {
                Save(state);
            }
            catch (Exception caught) when (caught is UnauthorizedAccessException or IOException)
            {
                // The answer was real and has been signature-checked, but this PC would not let us
                // keep it — say so instead of silently asking for the key again.
                return (false,
                    "The key is valid, but this PC would not let CalvaVo save it (" + caught.Message + "). " +
                    "Run CalvaVo as administrator once, or write to support@licence-server.example.", Load());
            }
            return (true, "Pro is active on this machine.", state);
        }
        catch (Exception caught)
        {
            // Timeouts, cancellation, network errors and bodies that are not JSON all end here,
            // and the stored state is returned as it was.
            return (false, "Could not reach the licence server: " + caught.Message, Load());
        }
    }

    /// <summary>
    /// A free week of Pro for this machine: the server hands out a trial key, and the client activates it
    /// through the same signature check as a paid key.
    /// </summary>
    public async Task<(bool ok, string message, LicenseState state)> StartTrialAsync(CancellationToken cancellation = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var response = await http.PostAsJsonAsync(_endpoint + "/trial", new { machine = MachineIdentity.Current, product = "calvavo" }, cancellation);
            var answer = await response.Content.ReadFromJsonAsync<TrialAnswer>(cancellation);

            if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(answer?.Key))
                return (false, answer?.Message ?? "The free week could not be started.", Load());

            // A trial key goes through ActivateAsync, so it passes the same shape check,
            // signatures and storage as a bought key.
            return await ActivateAsync(answer!.Key, cancellation);
        }
        catch (Exception caught)
        {
            return (false, "Could not reach the licence server: " + caught.Message, Load());
        }
    }

    /// <summary>
    /// Re-activates the stored key with the server. On success the fresh state is returned; otherwise
    /// whatever is on disk now.
    /// </summary>
    public async Task<LicenseState> RefreshAsync(CancellationToken cancellation = default)
    {
        var state = Load();
        if (string.IsNullOrEmpty(state.Key)) return state;

        var (ok, _, fresh) = await ActivateAsync(state.Key, cancellation);
        // On failure the disk is read again rather than reusing the earlier state, because a
        // revoked answer may have just deleted the files.
        return ok ? fresh : Load();
    }

    /// The regional discount for this PC, in whole per cent: 0 when the server offers none
    /// AND on any trouble reaching the server.
    public async Task<int> RegionalPercentAsync(CancellationToken cancellation = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var answer = await http.GetFromJsonAsync<RegionAnswer>(_endpoint + "/region", cancellation);
            // Only 1 to 99 per cent counts. A percent of 0, 100 or more, or a non-regional answer,
            // gives 0.
            return answer is { Regional: true, Percent: > 0 and < 100 } ? answer.Percent : 0;
        }
        catch { return 0; }
    }

    /// <summary>The hosted purchase page for a plan (monthly, yearly or lifetime).</summary>
    public string BuyUrl(string plan) => _endpoint + "/buy?plan=" + Uri.EscapeDataString(plan);

    /// <summary>The PayPal purchase path for a plan, hosted by the licence server.</summary>
    public string PayPalBuyUrl(string plan) => _endpoint + "/paypal/buy?plan=" + Uri.EscapeDataString(plan);

    /// <summary>Only the yearly and lifetime plans are sold through PayPal.</summary>
    public static bool PayPalPlan(string plan) => plan is "yearly" or "lifetime";

    /// The server's rate card (/v1/plans). Returning null on any trouble keeps the local rates.
    public async Task<PriceList?> PricesAsync(CancellationToken cancellation = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            return PriceList.Parse(await http.GetStringAsync(_endpoint + "/plans", cancellation), DateTimeOffset.UtcNow);
        }
        catch { return null; }
    }

    /// <summary>Sends an e-mail address to the licence server for a reminder about this trial key.</summary>
    public async Task<(bool ok, string? message)> RemindAsync(string email, string lang, CancellationToken cancellation = default)
    {
        // Only a trial licence asks for a reminder.
        var state = Load();
        // When the licence is not a trial, this returns (false, null) without sending any request.
        if (state.Billing != "trial" || string.IsNullOrEmpty(state.Key)) return (false, null);

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var response = await http.PostAsJsonAsync(_endpoint + "/remind",
                new { email = email.Trim(), lang, key = state.Key, trial = true }, cancellation);
            var answer = await response.Content.ReadFromJsonAsync<ActivationAnswer>(cancellation);
            return (response.IsSuccessStatusCode && answer?.Status == "ok", answer?.Message);
        }
        catch (Exception caught) { return (false, caught.Message); }
    }

    /// <summary>Release THIS machine's seat: the server forgets it, and this PC drops the licence —
    /// unless the server refuses or cannot be reached, in which case nothing changes here.</summary>
    public async Task<(bool ok, string message)> ReleaseAsync(CancellationToken cancellation = default)
    {
        var state = Load();
        if (string.IsNullOrEmpty(state.Key)) return (false, "There is no licence on this PC.");

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var response = await http.PostAsJsonAsync(_endpoint + "/release", new { key = state.Key, machine = MachineIdentity.Current }, cancellation);
            var answer = await response.Content.ReadFromJsonAsync<ActivationAnswer>(cancellation);

            // Only the HTTP status is judged here, not answer.Status. A body that is not JSON
            // throws above and lands in the catch, leaving the licence in place.
            if (!response.IsSuccessStatusCode)
                return (false, answer?.Message ?? "The licence server refused the transfer.");

            // Local copies are removed only after the server has accepted the release.
            Deactivate();
            return (true, "This PC's seat is free. Enter the key on the other PC.");
        }
        catch (Exception caught)
        {
            return (false, "Could not reach the licence server: " + caught.Message);
        }
    }

    /// <summary>A link to the hosted portal for this key's subscription, if it has one.</summary>
    public async Task<(bool ok, string urlOrMessage)> PortalUrlAsync(CancellationToken cancellation = default)
    {
        var state = Load();
        if (string.IsNullOrEmpty(state.Key)) return (false, "There is no licence on this PC.");

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var response = await http.PostAsJsonAsync(_endpoint + "/portal", new { key = state.Key }, cancellation);
            var answer = await response.Content.ReadFromJsonAsync<PortalAnswer>(cancellation);

            // Both a success status and a non-empty Url are needed. Otherwise the server's
            // message, or a default one, is returned.
            return response.IsSuccessStatusCode && !string.IsNullOrEmpty(answer?.Url)
                ? (true, answer.Url!)
                : (false, answer?.Message ?? "No subscription is attached to this key.");
        }
        catch (Exception caught)
        {
            return (false, "Could not reach the licence server: " + caught.Message);
        }
    }

    /// <summary>Forget the licence on this PC — a seat transfer is deactivate-here, activate-there.</summary>
    public void Deactivate()
    {
        // Forget the licence from EVERY location it is cached in; clearing only one would leave the
        // other copy for Load to pick up.
        foreach (var path in new[] { _statePath, _userPath })
        {
            // A failed delete is ignored so the other path is still tried.
            try { if (path != null && File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    // Exposed for unit tests.
    internal static string Normalize(string key) => new string(key.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// The alphabet has exactly 32 characters: 10 digits and 22 letters.
    /// </summary>
    internal static bool LooksLikeKey(string normalized)
    {
        // A key is 25 base32 digits (no I/L/O/U).
        return normalized.Length == 25 && normalized.All(c => "0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains(c));
    }

    /// <summary>Exactly the bytes the licence server signs with its private key: key, machine and expiry.</summary>
    internal static byte[] Payload(LicenseState state)
        => Encoding.UTF8.GetBytes($"calvavo|{state.Key}|{state.MachineId}|{state.ExpiresUtc?.ToUnixTimeSeconds() ?? 0L}");

    /// <summary>The lease's bytes — byte for byte what the server signs; the word
    /// domain-separates it from the key-and-machine signature.</summary>
    internal static byte[] LeasePayload(LicenseState state)
        => Encoding.UTF8.GetBytes($"calvavolease|{state.Key}|{state.MachineId}|{state.ServerUnix}");

    /// <summary>What the tier signature covers — byte for byte what the server signs. The
    /// tier itself is inside: a grant cannot be lifted between tiers, nor copied from
    /// another key or machine, because tier, key, machine and expiry are under the one signature.</summary>
    internal static byte[] TierPayload(LicenseState state)
        => Encoding.UTF8.GetBytes($"calvavotier|{state.Tier}|{state.Key}|{state.MachineId}|{state.ExpiresUtc?.ToUnixTimeSeconds() ?? 0L}");

    private static bool VerifyTier(LicenseState state)
    {
        if (PublicKeyPem.Contains("PLACEHOLDER", StringComparison.Ordinal)) return true;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            return VerifyTier(state, rsa);
        }
        catch { return false; }
    }

    /// <summary>
    /// This overload takes the RSA key from the caller. The private one above imports the built-in
    /// PEM and passes it in.
    /// </summary>
    internal static bool VerifyTier(LicenseState state, RSA rsa)
    {
        // An empty tier or missing signature fails without any cryptography.
        if (state.Tier.Length == 0 || string.IsNullOrWhiteSpace(state.TierSignature)) return false;
        try
        {
            return rsa.VerifyData(TierPayload(state), Convert.FromBase64String(state.TierSignature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    private static bool VerifyLease(LicenseState state)
    {
        if (PublicKeyPem.Contains("PLACEHOLDER", StringComparison.Ordinal)) return true;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            return VerifyLease(state, rsa);
        }
        catch { return false; }
    }

    internal static bool VerifyLease(LicenseState state, RSA rsa)
    {
        // A lease with no server clock (0 or negative) or no signature is invalid.
        if (state.ServerUnix <= 0 || string.IsNullOrWhiteSpace(state.LeaseSignature)) return false;
        try
        {
            return rsa.VerifyData(LeasePayload(state), Convert.FromBase64String(state.LeaseSignature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    private static bool VerifySignature(LicenseState state)
    {
        if (PublicKeyPem.Contains("PLACEHOLDER", StringComparison.Ordinal)) return true; // dev builds without a real key

        if (string.IsNullOrWhiteSpace(state.Signature)) return false;

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            // SHA-256 with PKCS#1 v1.5 padding. Malformed base64 throws a FormatException and ends
            // in false. A null ExpiresUtc is signed as 0.
            return rsa.VerifyData(Payload(state), Convert.FromBase64String(state.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    private sealed class RegionAnswer
    {
        [System.Text.Json.Serialization.JsonPropertyName("regional")] public bool Regional { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("percent")] public int Percent { get; set; }
    }

    private sealed class ActivationAnswer
    {
        public string Status { get; set; } = "";
        public string? Message { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
        public string? Signature { get; set; }
        public long? ServerUnix { get; set; }
        public string? LeaseSignature { get; set; }
        public string? Billing { get; set; }
        public string? SubscriptionStatus { get; set; }
        public bool CancelAtPeriodEnd { get; set; }
        public int Machines { get; set; }
        public int MaxMachines { get; set; }
        public string? Tier { get; set; }
        public string? TierSignature { get; set; }
    }

    private sealed class PortalAnswer
    {
        public string? Url { get; set; }
        public string? Message { get; set; }
    }

    private sealed class TrialAnswer
    {
        public string? Key { get; set; }
        public string? Message { get; set; }
    }
}
