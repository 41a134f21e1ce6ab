/*
 * Talks to the phone over HTTP across the USB tethering link and keeps the PC's pairing identity
 * on disk. FindPhone finds the phone as the gateway of a tethering adapter. A LinkClient built on
 * that address pairs once through PairAsync, which stores the phone's public key in a
 * PcLinkIdentity. Later, SendBundleAsync uses that stored key to open a fresh recovery session and
 * uploads an encrypted bundle in chunks. PcLinkStore saves the identity as text, and LinkStatus
 * keeps a small JSON file in the same folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalvaVo.Core.Recovery;

public sealed class LinkClient
{
    private readonly HttpClient _http;
    private readonly Uri _base;
    /// <summary>
    /// Each bundle chunk is at most 262,144 bytes of plaintext, so a sealed full chunk is 12 +
    /// 262,144 + 16 bytes.
    /// </summary>
    public const int ChunkSize = 256 * 1024;

    public LinkClient(IPAddress phone, int port = LinkWire.Port, HttpMessageHandler? handler = null)
    {
        _base = new Uri($"http://{(phone.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{phone}]" : $"{phone}")}:{port}/");
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // The timeout applies to each request separately, so the confirm polling loop in PairAsync
        // can run well past 15 seconds in total.
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>The phone's address: USB tethering hands the phone out as the PC's default gateway.</summary>
    public static IPAddress? FindPhone()
    {
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            // Adapters that are down, or whose description does not look like RNDIS or NCM
            // tethering, are skipped; the first matching adapter with a usable gateway wins.
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up || !IsUsbTethering(ni.Description))
                continue;
            var gateway = ni.GetIPProperties().GatewayAddresses
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gateway is not null)
                return gateway;
        }

        return null;
    }

    internal static bool IsUsbTethering(string description)
    {
        var d = description.ToLowerInvariant();
        // The description is lower-cased first, so "Remote NDIS based Internet Sharing Device"
        // matches on "remote ndis" whatever its casing.
        return d.Contains("remote ndis") || d.Contains("rndis") || d.Contains("usbncm") || d.Contains("usb ncm");
    }

    /// <summary>Pair with the phone. <paramref name="confirmOnPc"/> shows the six digits and returns whether they matched; the profile is sent only after that returns true and the phone proves it holds the same key.</summary>
    public async Task<PairResult> PairAsync(
        PcLinkIdentity me, RecoveryInventory profile, Func<string, bool> confirmOnPc,
        Action<PairStep>? progress = null, TimeSpan? waitForPhone = null, CancellationToken ct = default)
    {
        try
        {
            progress?.Invoke(PairStep.Connecting);
            // A fresh 16-byte nonce is drawn for every attempt, so two pairings between the same
            // keys still derive different session keys and short codes.
            byte[] pcPub = LinkCrypto.PublicKeyBytes(me.Key), pcNonce = RandomNumberGenerator.GetBytes(16);
            var hello = await _http.PostAsync(new Uri(_base, "link/v1/hello"),
                Body(new LinkWire.Hello(LinkCrypto.Version, B64(pcPub), B64(pcNonce))), ct);
            // A 403 carries a reason in its body, which is matched by substring to pick the
            // message shown; any other refusal body gets the generic text.
            if (hello.StatusCode == HttpStatusCode.Forbidden)
            {
                string why = await hello.Content.ReadAsStringAsync(ct);
                string msg = why.Contains("limit_pcs")
                    ? "This phone already protects 3 PCs. On the phone, forget one under Paired PCs, then pair again."
                    : why.Contains("limit_30d")
                        ? "This phone has paired 3 new PCs in the last 30 days. The phone shows when the next one is possible."
                        : "The phone refused the pairing.";
                return Fail(msg);
            }
            // Any other non-success status throws HttpRequestException, which the catch below
            // turns into the "No answer" failure.
            hello.EnsureSuccessStatusCode();
            var reply = await hello.Content.ReadFromJsonAsync<LinkWire.HelloReply>(ct);
            // A missing or null JSON reply also lands here, because reply?.V is then null and
            // never equals the version.
            if (reply?.V != LinkCrypto.Version)
                return Fail("The phone speaks a different Rain Link version. Update both apps.");
            byte[] phonePub = UnB64(reply.PhonePub), phoneNonce = UnB64(reply.PhoneNonce);
            var keys = LinkCrypto.Derive(me.Key, phonePub, pcNonce, phoneNonce);
            // The code is hashed from both public keys and both nonces, so a relay that swapped
            // either key would make the two screens show different digits.
            string code = LinkCrypto.ShortCode(pcPub, phonePub, pcNonce, phoneNonce);
            progress?.Invoke(PairStep.ShowCode);
            // The person's answer is checked before anything secret leaves the PC; until here,
            // only public keys and nonces have been sent.
            if (!confirmOnPc(code))
                return Fail("Pairing cancelled on the PC.");
            progress?.Invoke(PairStep.WaitingForPhone);
            // The phone shows the same six digits and waits for Approve; keep asking while it answers "waiting".
            var deadline = DateTime.UtcNow + (waitForPhone ?? TimeSpan.FromMinutes(2));
            LinkWire.ConfirmReply? phoneTagReply;
            while (true)
            {
                phoneTagReply = await PostAsync<LinkWire.ConfirmReply>("link/v1/confirm",
                    new LinkWire.Confirm(B64(LinkCrypto.ConfirmTag(keys, "pc"))), ct);
                // Polling stops on any status other than "waiting", or once the deadline has
                // passed. A reply after the deadline is still checked below, so a late "ok" is
                // accepted.
                if (phoneTagReply?.Status != "waiting" || DateTime.UtcNow > deadline)
                    break;
                await Task.Delay(1000, ct);
            }
            if (phoneTagReply?.Status != "ok" || phoneTagReply.PhoneTag is null)
                return Fail(phoneTagReply?.Status == "rejected" ? "The codes did not match on the phone." : "The phone did not answer in time.");
            // The phone's tag is checked in constant time against the "phone" role tag. The PC's
            // own tag uses the "pc" role, so echoing it back fails here.
            if (!CryptographicOperations.FixedTimeEquals(UnB64(phoneTagReply.PhoneTag), LinkCrypto.ConfirmTag(keys, "phone")))
                return Fail("The phone could not prove it holds the same key. Pair again.");

            progress?.Invoke(PairStep.SendingProfile);
            // The profile is sealed under the message key with type "profile" as associated data,
            // so it cannot be opened as another message type.
            var box = LinkCrypto.Seal(keys.MessageKey, "profile", Encoding.UTF8.GetBytes(profile.ToJson()));
            if (!(await _http.PostAsync(new Uri(_base, "link/v1/profile"), Body(new LinkWire.Sealed("profile", B64(box))), ct)).IsSuccessStatusCode)
                return Fail("The phone did not accept the PC profile.");

            // The phone key is set in memory only on full success; PcLinkStore.Save must be called
            // afterwards to keep it across restarts.
            me.PhonePublicKey = phonePub;
            progress?.Invoke(PairStep.Done);
            return new PairResult { Ok = true, PhoneId = LinkCrypto.PeerId(phonePub) };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or CryptographicException or FormatException or JsonException)
        {
            // Only network, timeout, crypto, Base64 and JSON errors become a failed result; any
            // other exception type propagates to the caller.
            return Fail("No answer from the phone. Is USB tethering on and CalvaVo open on the Link screen?", ex.GetType().Name + ": " + ex.Message + (ex.InnerException is null ? "" : " <- " + ex.InnerException.Message));
        }

        // Every failure path goes through here, so progress always ends with Failed before the
        // result is returned.
        PairResult Fail(string why, string detail = "")
        {
            progress?.Invoke(PairStep.Failed);
            return new PairResult { Ok = false, Error = why, Detail = detail };
        }
    }

    /// <summary>Open a recovery session with the paired phone; null when not paired or when the phone does not confirm.</summary>
    public async Task<LinkCrypto.SessionKeys?> OpenSessionAsync(PcLinkIdentity me, CancellationToken ct = default)
    {
        // There is no session without a stored phone key, because the recovery handshake uses no
        // short code and relies only on the paired key.
        if (me.PhonePublicKey is null)
            return null;
        byte[] pcPub = LinkCrypto.PublicKeyBytes(me.Key), pcNonce = RandomNumberGenerator.GetBytes(16);
        // The PC sends only its PeerId and a nonce. Its public key is not sent again, since the
        // phone already has it from pairing.
        var hello = await _http.PostAsync(new Uri(_base, "link/v1/rhello"),
            Body(new { v = LinkCrypto.Version, pc = LinkCrypto.PeerId(pcPub), pcNonce = B64(pcNonce) }), ct);
        if (!hello.IsSuccessStatusCode)
            return null;
        using var doc = JsonDocument.Parse(await hello.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        // Recovery keys come from the same ECDH pair, but a different HKDF info string and new
        // nonces make them differ from the pairing keys and from every earlier session.
        var keys = LinkCrypto.DeriveRecovery(me.Key, me.PhonePublicKey, pcNonce, UnB64(root.GetProperty("phoneNonce").GetString()!));
        // The phone must prove possession first; the PC's own tag is sent only after the phone's
        // tag checks out.
        if (!CryptographicOperations.FixedTimeEquals(UnB64(root.GetProperty("phoneTag").GetString()!), LinkCrypto.ConfirmTag(keys, "phone-recovery")))
            return null;
        var confirm = await _http.PostAsync(new Uri(_base, "link/v1/rconfirm"),
            Body(new { tag = B64(LinkCrypto.ConfirmTag(keys, "pc-recovery")) }), ct);
        // Keys are returned only if the phone accepts the PC's tag, so a null result means neither
        // side completed the confirmation.
        return confirm.IsSuccessStatusCode ? keys : null;
    }

    public async Task<bool> SendBundleAsync(PcLinkIdentity me, byte[] bundle, CancellationToken ct = default)
    {
        var keys = await OpenSessionAsync(me, ct);
        if (keys is null)
            return false;
        // Ceiling division, with at least one chunk: 600 KiB gives 3 chunks of 256, 256 and 88
        // KiB, and an empty bundle still sends one empty chunk.
        int total = Math.Max(1, (bundle.Length + ChunkSize - 1) / ChunkSize);
        for (int i = 0; i < total; i++)
        {
            // The last chunk's length is whatever remains, for example 614,400 − 2 × 262,144 =
            // 90,112 bytes.
            var slice = bundle.AsSpan(i * ChunkSize, Math.Min(ChunkSize, bundle.Length - i * ChunkSize)).ToArray();
            // Each chunk is sealed under the same message key with a fresh random nonce from Seal.
            // Index and total travel in clear JSON next to the box.
            var box = LinkCrypto.Seal(keys.MessageKey, "bundle", slice);
            // The first rejected chunk stops the upload and returns false, and chunks already sent
            // are not retracted.
            if (!(await _http.PostAsync(new Uri(_base, "link/v1/bundle"),
                    Body(new { type = "bundle", index = i, total, box = B64(box) }), ct)).IsSuccessStatusCode)
                return false;
        }
        return true;
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        var r = await _http.PostAsync(new Uri(_base, path), Body(body), ct);
        // A non-success status throws HttpRequestException, which PairAsync catches. The
        // null-forgiving operator does not stop a JSON "null" body from coming back as null.
        r.EnsureSuccessStatusCode();
        return (await r.Content.ReadFromJsonAsync<T>(ct))!;
    }

    /// <summary>
    /// Default serializer options are used, so anonymous-object property names such as pcNonce go
    /// out exactly as written.
    /// </summary>
    private static StringContent Body(object o) => new(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");
    internal static string B64(byte[] b) => Convert.ToBase64String(b);
    internal static byte[] UnB64(string s) => Convert.FromBase64String(s);
}

/// <summary>
/// Owns the PC's P-256 key and, once paired, the phone's raw 65-byte public key; disposing it
/// disposes the key.
/// </summary>
public sealed class PcLinkIdentity : IDisposable
{
    public ECDiffieHellman Key { get; }
    public byte[]? PhonePublicKey { get; set; }

    public PcLinkIdentity(ECDiffieHellman key) => Key = key;

    public static PcLinkIdentity CreateNew() => new(LinkCrypto.NewKey());

    /// <summary>Private key, then the paired phone's public key — nothing else is needed to reconnect.</summary>
    public string Export() =>
        LinkClient.B64(LinkCrypto.PrivateKeyBytes(Key)) + "\n" +
        (PhonePublicKey is null ? "" : LinkClient.B64(PhonePublicKey));

    /// <summary>Private key, own public key and the phone's public key as hex, one value per line, each ended by CRLF.</summary>
    public string ExportForRecovery()
    {
        if (PhonePublicKey is null)
            throw new InvalidOperationException("not paired");
        // ToHexString produces upper-case hex, and each of the three values ends with CRLF.
        return Convert.ToHexString(LinkCrypto.PrivateKeyBytes(Key)) + "\r\n" +
               Convert.ToHexString(LinkCrypto.PublicKeyBytes(Key)) + "\r\n" +
               Convert.ToHexString(PhonePublicKey) + "\r\n";
    }

    public static PcLinkIdentity Import(string text)
    {
        // Splitting on '\n' and trimming each line also reads text with CRLF endings. A missing or
        // blank second line gives an unpaired identity.
        var lines = text.Split('\n');
        var id = new PcLinkIdentity(LinkCrypto.ImportPrivateKey(LinkClient.UnB64(lines[0].Trim())));
        if (lines.Length > 1 && lines[1].Trim().Length > 0)
            id.PhonePublicKey = LinkClient.UnB64(lines[1].Trim());
        return id;
    }

    public void Dispose() => Key.Dispose();
}

/// <summary>Persisted under ProgramData with an ACL admin-only.</summary>
public static class PcLinkStore
{
    /// <summary>
    /// CommonApplicationData is machine-wide, so all users and the service share one identity and
    /// status file.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaVo", "link");
    public static string KeyFile => Path.Combine(Folder, "pc.key");

    public static PcLinkIdentity LoadOrCreate()
    {
        try
        {
            if (File.Exists(KeyFile))
                return PcLinkIdentity.Import(File.ReadAllText(KeyFile));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or CryptographicException)
        {
            // Unreadable is treated as absent: a new key means pairing again, never a crash at startup.
        }
        // A newly created key is not written here; it stays in memory until Save is called.
        return PcLinkIdentity.CreateNew();
    }

    public static void Save(PcLinkIdentity id)
    {
        Directory.CreateDirectory(Folder);
        string tmp = KeyFile + ".tmp";
        // Writing to a temporary file and then moving it over the old one means a crash never
        // leaves a half-written key file.
        // The ACL is set on the still empty temporary file before the key is written into it, so
        // the key never sits anywhere with inherited permissions, and a failed ACL call leaves no
        // key behind.
        File.WriteAllText(tmp, "");
        // On other systems the file keeps the default permissions of the folder.
        if (OperatingSystem.IsWindows())
            RestrictToAdmins(tmp);
        File.WriteAllText(tmp, id.Export());
        // With overwrite set, the move replaces an existing key file in one step.
        File.Move(tmp, KeyFile, overwrite: true);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RestrictToAdmins(string path)
    {
        var acl = new System.Security.AccessControl.FileSecurity();
        // Protection drops inherited entries, so only the rules added below grant access.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // LocalSystem and the built-in Administrators group each receive full control, and no
        // other account gets an entry.
        foreach (var sid in new[]
        {
            System.Security.Principal.WellKnownSidType.LocalSystemSid,
            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
        })
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(sid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(acl);
    }
}

/// <summary>What the phone shows on its Link screen: when the last driver backup finished and whether the
/// recovery environment is on the phone.</summary>
public sealed class LinkStatus
{
    /// <summary>When the last driver backup completed; null until one has ever run.</summary>
    public DateTimeOffset? DriversBackedUpAt { get; set; }
    public long DriversBytes { get; set; }
    public int DriverPackages { get; set; }
    /// <summary>When the recovery environment was last installed; null until then.</summary>
    public DateTimeOffset? RecoveryInstalledAt { get; set; }
    /// <summary>The paired phone's brand.</summary>
    public string? PhoneBrand { get; set; }

    private static string FilePath => Path.Combine(PcLinkStore.Folder, "status.json");

    public static LinkStatus Load()
    {
        // A missing file, unreadable file or bad JSON all fall back to an empty status, with every
        // timestamp null.
        try { return System.Text.Json.JsonSerializer.Deserialize<LinkStatus>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(PcLinkStore.Folder);
        // Unlike the key file, this is written in place, with no temporary file and no ACL change.
        File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this));
    }
}
