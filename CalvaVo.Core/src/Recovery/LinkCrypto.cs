using System.Security.Cryptography;
using System.Text;

namespace CalvaVo.Core.Recovery;

/// <summary>Crypto for Rain Link: reconnect by paired key, short authentication code, authenticated bundle transfer.</summary>
public static class LinkCrypto
{
    public const int Version = 1;

    public static ECDiffieHellman NewKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Uncompressed public point, 65 bytes with the 0x04 prefix.</summary>
    public static byte[] PublicKeyBytes(ECDiffieHellman key)
    {
        var q = key.ExportParameters(includePrivateParameters: false).Q;
        var raw = new byte[65];
        raw[0] = 0x04;
        Pad32(q.X!).CopyTo(raw, 1);
        Pad32(q.Y!).CopyTo(raw, 33);
        return raw;
    }

    public static ECDiffieHellman ImportPublicKey(byte[] raw)
    {
        // Only uncompressed points are accepted. ImportParameters then checks that the point lies
        // on the curve.
        if (raw.Length != 65 || raw[0] != 0x04)
            throw new CryptographicException("not an uncompressed P-256 point");

        var key = ECDiffieHellman.Create();
        key.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = raw[1..33], Y = raw[33..65] },
        });
        return key;
    }

    public static ECDiffieHellman ImportPrivateKey(byte[] d)
    {
        var key = ECDiffieHellman.Create();
        // The key is imported with D only, and the public point is computed from it.
        key.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = Pad32(d) });
        return key;
    }

    public static byte[] PrivateKeyBytes(ECDiffieHellman key) => Pad32(key.ExportParameters(includePrivateParameters: true).D!);

    private static readonly byte[] HkdfInfo = Encoding.ASCII.GetBytes("rain-recovery-link v1");
    private static readonly byte[] HkdfInfoRecovery = Encoding.ASCII.GetBytes("rain-recovery-session v1");
    private static readonly byte[] SasLabel = Encoding.ASCII.GetBytes("rain-sas v1");

    /// <summary>HKDF over the ECDH secret, salted by both nonces, into a message key and a confirm key.</summary>
    public static SessionKeys Derive(ECDiffieHellman mine, byte[] peerPublic, byte[] pcNonce, byte[] phoneNonce) =>
        Derive(mine, peerPublic, pcNonce, phoneNonce, HkdfInfo);

    /// <summary>Per-recovery keys, distinct from the pairing keys.</summary>
    public static SessionKeys DeriveRecovery(ECDiffieHellman mine, byte[] peerPublic, byte[] pcNonce, byte[] phoneNonce) =>
        Derive(mine, peerPublic, pcNonce, phoneNonce, HkdfInfoRecovery);

    private static SessionKeys Derive(ECDiffieHellman mine, byte[] peerPublic, byte[] pcNonce, byte[] phoneNonce, byte[] info)
    {
        using var peer = ImportPublicKey(peerPublic);
        byte[] secret = mine.DeriveRawSecretAgreement(peer.PublicKey);
        try
        {
            // The salt is the PC nonce followed by the phone nonce, and both ends must use that
            // same order. The 64 bytes of output are split into a 32-byte message key and a
            // 32-byte confirm key.
            byte[] okm = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 64, Concat(pcNonce, phoneNonce), info);
            return new SessionKeys(okm[..32], okm[32..]);
        }
        finally
        {
            // The raw shared secret is wiped even when HKDF throws.
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>Six digits from the handshake transcript; both ends show it and the person compares.</summary>
    public static string ShortCode(byte[] pcPublic, byte[] phonePublic, byte[] pcNonce, byte[] phoneNonce)
    {
        byte[] digest = SHA256.HashData(Concat(SasLabel, pcPublic, phonePublic, pcNonce, phoneNonce));
        // The first four digest bytes are read big-endian and reduced modulo one million; this has
        // a slight bias toward low values and gives zero-padded output such as "004217".
        uint n = ((uint)digest[0] << 24 | (uint)digest[1] << 16 | (uint)digest[2] << 8 | digest[3]) % 1_000_000;
        return n.ToString("D6");
    }

    /// <summary>Proof of key possession; bound to the role so one side's tag cannot be replayed as the other's.</summary>
    public static byte[] ConfirmTag(SessionKeys keys, string role) =>
        HMACSHA256.HashData(keys.ConfirmKey, Encoding.ASCII.GetBytes("confirm|" + role));

    /// <summary>AES-GCM, nonce prepended, message type bound as associated data.</summary>
    public static byte[] Seal(byte[] key, string type, byte[] plaintext, byte[]? nonce = null)
    {
        nonce ??= RandomNumberGenerator.GetBytes(12);
        var box = new byte[12 + plaintext.Length + 16];
        nonce.CopyTo(box, 0);
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plaintext, box.AsSpan(12, plaintext.Length), box.AsSpan(12 + plaintext.Length), Aad(type));
        return box;
    }

    /// <summary>Returns the plaintext, or throws if the tag fails — tampering, a wrong key, or the wrong type all land here.</summary>
    public static byte[] Open(byte[] key, string type, byte[] sealedBox)
    {
        if (sealedBox.Length < 12 + 16)
            throw new CryptographicException("too short");
        // The output holds 28 bytes less than the input: a 12-byte nonce in front and a 16-byte
        // tag at the end.
        var plain = new byte[sealedBox.Length - 28];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(sealedBox.AsSpan(0, 12), sealedBox.AsSpan(12, plain.Length), sealedBox.AsSpan(12 + plain.Length), plain, Aad(type));
        return plain;
    }

    /// <summary>
    /// Putting the version into the associated data makes a box sealed under another version fail
    /// to open.
    /// </summary>
    private static byte[] Aad(string type) => Encoding.ASCII.GetBytes($"rain-link v{Version}|{type}");

    /// <summary>Stable, short identifier of a public key: first 16 bytes of its SHA-256, as hex.</summary>
    public static string PeerId(byte[] publicKey) =>
        Convert.ToHexString(SHA256.HashData(publicKey)[..16]).ToLowerInvariant();

    private static byte[] Pad32(byte[] b)
    {
        // Exported coordinates can drop leading zero bytes, so they are left-padded back to 32
        // bytes; inputs longer than 32 bytes throw.
        if (b.Length == 32) return b;
        var o = new byte[32];
        b.CopyTo(o, 32 - b.Length);
        return o;
    }

    private static byte[] Concat(params byte[][] parts)
    {
        // An empty part adds nothing, so the nonce and key lengths fully define the layout.
        var o = new byte[parts.Sum(p => p.Length)];
        int at = 0;
        foreach (var p in parts)
        {
            p.CopyTo(o, at);
            at += p.Length;
        }
        return o;
    }

    public sealed record SessionKeys(byte[] MessageKey, byte[] ConfirmKey);
}
