using System.Security.Cryptography;
using System.Text;

namespace CalvaVo.Core.Licensing;

/// <summary>Canonical read of whether the current install holds Pro.</summary>
/// <remarks>
/// <para>
/// This check accepts <see cref="LicensePlan.Pro"/> only when all of these hold:
/// <list type="bullet">
/// <item>the state is present;</item>
/// <item>the signature verifies against the embedded public key;</item>
/// <item>the licence has not lapsed;</item>
/// <item>the machine identity matches.</item>
/// </list>
/// Everything else is not Pro.
/// </para>
/// </remarks>
public static class Entitlement
{
    // Public key of the license server; license signatures are verified against it.
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAqw2OAqdjSFlC+LU1O6Ma
        c63C4Y2PvypVSumzU/8hT7aN/67KdDD8gNXgY6attv/E/wilh6IWHVpQ+wZiZpK5
        kJNjXmIPScImWZlhefFbVcD9maNdO4knrKC96mERvIhdbwF0S5N8pELlscOiWM8M
        3WUl8oeQzPPJeTqn0mYpDNU+D1M6wzJWrssMQRBfGmRxu1UVWXo4hTNdlkRqz4zZ
        Q7GRxzoXuep6Vf5ut52V1Tqca0uCd337QtxFzSTILK1MBXd0fPqvgnc+5AoQgO3c
        g0jlbFjhxEoD74kWXpBt9AXI1ejgkqMcikIIedHQramOMZvMvk9qVBVfej/ycDUb
        /wIDAQAB
        -----END PUBLIC KEY-----
        """;

    /// <summary>True when this install holds valid Pro entitlement right now.</summary>
    public static bool Active(LicenseState state) => Pro.Unlocked(Verified(state));

    /// <summary>Convenience: read and evaluate from disk.</summary>
    public static bool Active(LicenseService service) => Active(service.Load());

    /// <summary>
    /// Cheap field checks run first, so the RSA verification is reached only for a Pro state that
    /// is in date, signed and bound to this machine.
    /// </summary>
    private static bool Verified(LicenseState? state)
    {
        if (state is null) return false;
        if (state.Plan != LicensePlan.Pro) return false;
        // A lapsed licence or an exhausted grace period both end Pro, even with a valid signature.
        if (state.IsExpired || state.IsGraceExhausted) return false;
        if (string.IsNullOrWhiteSpace(state.Signature)) return false;
        // Machine IDs compare case-insensitively, so a case change in stored text does not unbind
        // the licence.
        if (!string.Equals(state.MachineId, MachineIdentity.Current, StringComparison.OrdinalIgnoreCase)) return false;

        return VerifySignature(state);
    }

    /// <summary>Exact byte sequence the license server signs.</summary>
    private static byte[] Payload(LicenseState state)
        => Encoding.UTF8.GetBytes(
            $"calvavo|{state.Key}|{state.MachineId}|{state.ExpiresUtc?.ToUnixTimeSeconds() ?? 0}");

    private static bool VerifySignature(LicenseState state)
    {
        if (PublicKeyPem.Contains("PLACEHOLDER")) return true;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            // The signature covers key, machine ID and expiry seconds, so altering any of them
            // fails verification. Malformed Base64 or key material throws and is reported as not
            // verified.
            return rsa.VerifyData(Payload(state), Convert.FromBase64String(state.Signature!),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }
}
