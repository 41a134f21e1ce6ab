using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CalvaVo.Core.Licensing;

namespace CalvaVo.Guard;

/// <summary>
/// The enforcement point for Pro, inside the service process. It reads our own
/// licence record - no network - and checks the signature with a public key
/// compiled into this file, so the service is entitled while it is offline and
/// cannot be unlocked by editing the record. The paid features run here; this
/// is the check that stops a free machine receiving them.
/// </summary>
internal static class ProGate
{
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

    /// <summary>
    /// The name Authenticode shows for our certificate; a signed file passes
    /// only when its certificate carries this name.
    /// </summary>
    private const string Signer = "NorvaRo LTD";

    private static readonly TimeSpan Grace = TimeSpan.FromDays(30);
    private static readonly object Sync = new();
    private static bool? _integrity;
    private static readonly string[] OurFiles =
    {
        "CalvaVo.Core.dll", "CalvaVo.dll", "CalvaVo.exe",
        "CalvaVoAgent.dll", "CalvaVoAgent.exe", "raincmd.dll", "raincmd.exe",
    };
    private static DateTime _checkedAt;
    private static bool _licence, _plus;

    /// <summary>True only when the record is signed by us, matches this machine and has not lapsed.</summary>
    public static bool Active(LicenseState? state)
    {
        // The record test runs first, so the file and signature checks are not reached for a null
        // or inactive record.
        return state != null && Core.Licensing.Entitlement.Active(state) && Verified();
    }

    /// <summary>Convenience for callers that hold a service rather than a record.</summary>
    public static bool Active(LicenseService service) => Active(service.Load());

    /// <summary>
    /// True for the Plus plan - Pro plus the Autopilot+ superset features. Plus
    /// is gated by its own signed tier flag ON TOP of the normal Pro checks, so
    /// a Pro-only licence never qualifies for any Plus feature.
    /// </summary>
    public static bool ActivePlus(LicenseState? state)
    {
        // Plus needs everything Pro needs, then the Plan flag, then a verified tier signature.
        return state != null && Active(state) && state.IsProPlusPlan && PlusVerified();
    }

    /// <summary>True when the Plus tier flag in the record checks out against our key. Results are cached along with the rest of the verification, so repeated Plus feature gate calls do not re-verify the signature each time.</summary>
    public static bool PlusVerified() => Check().Plus;

    /// <summary>
    /// The licence on disk checks out and this copy of us is signed too - an
    /// unsigned fork cannot switch the paid features on. The integrity half is
    /// cached for the life of the process, the licence half for twenty seconds.
    /// </summary>
    public static bool Verified() => Check().Licence;

    private static (bool Licence, bool Plus) Check()
    {
        lock (Sync)
        {
            // Integrity is worked out once per process and kept; if it fails, every later check
            // returns false without reading the licence at all.
            _integrity ??= IntegrityOk();
            if (!_integrity.Value) return (false, false);
            // The licence half is re-read at most every twenty seconds, so a record written by
            // another process can take up to that long to count here.
            if (DateTime.UtcNow - _checkedAt > TimeSpan.FromSeconds(20))
            {
                (_licence, _plus) = LicenceOnDisk();
                _checkedAt = DateTime.UtcNow;
            }
            return (_licence, _plus);
        }
    }

    /// <summary>Drops the cached answers so the next check reads the disk again - used when this process has just written a new licence record.</summary>
    public static void Reset()
    {
        // Setting the stamp to MinValue makes the next Check see an age far over twenty seconds
        // and read the disk again.
        lock (Sync) _checkedAt = DateTime.MinValue;
    }

    private static (bool Licence, bool Plus) LicenceOnDisk()
    {
        string machine = MachineId();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool fileOk = false, plusOk = false;
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        // The file can be in either of two places: the shared program data
        // folder or the per-user one. Either is a real record.
        foreach (string path in new[]
                 {
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaVo", "license.json"),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVo", "license.json"),
                 })
        {
            try
            {
                bool planOk;
                if (File.Exists(path) && FileOk(File.ReadAllText(path), machine, now, rsa, out planOk))
                {
                    fileOk = true;
                    // Each path is checked on its own, so a Plus record in one folder and a plain
                    // Pro record in the other still give Plus.
                    plusOk |= planOk;   // a Plus record found anywhere counts - the record itself is signed, which is the real test
                }
            }
            catch { }
        }
        return (fileOk, plusOk);
    }

    internal static bool FileOk(string json, string machine, DateTimeOffset now, RSA rsa) => FileOk(json, machine, now, rsa, out _);

    /// <summary>Form that also reports whether the record asserts the Plus tier and whether that checks out separately from the base Pro signature.</summary>
    internal static bool FileOk(string json, string machine, DateTimeOffset now, RSA rsa, out bool plus)
    {
        plus = false;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Plan may be stored as the number 1 or the string "Pro"; any other value, or no Plan,
            // is not paid.
            bool paid = root.TryGetProperty("Plan", out var plan)
                        && (plan.ValueKind == System.Text.Json.JsonValueKind.Number ? plan.GetInt32() == 1
                            : plan.ValueKind == System.Text.Json.JsonValueKind.String && plan.GetString() == "Pro");
            if (!paid) return false;
            string key = Str(root, "Key");
            string recorded = Str(root, "MachineId");
            // The machine id comparison ignores case, so upper and lower case hex in the record
            // both match.
            if (key.Length == 0 || !string.Equals(recorded, machine, StringComparison.OrdinalIgnoreCase)) return false;
            DateTimeOffset? expires = root.TryGetProperty("ExpiresUtc", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String
                ? e.GetDateTimeOffset() : null;
            // A record without ExpiresUtc never lapses by this test.
            if (expires is { } t && t < now) return false;
            string signature = Str(root, "Signature");
            if (signature.Length == 0) return false;
            // The signed message joins key, machine id and expiry in Unix seconds with "|"
            // separators, and a record with no expiry signs 0, so the issuer must build exactly
            // the same string or every record fails.
            byte[] message = Encoding.UTF8.GetBytes($"calvavo|{key}|{recorded}|{(expires is { } u ? u.ToUnixTimeSeconds() : 0)}");
            if (!rsa.VerifyData(message, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;
            // Lifetime keys never owe a proof; anything renewing does.
            if (expires is not { } ex || ex < LicenseState.LifetimeFrom)
            {
                // A missing or non-numeric ServerUnix becomes 0 and is rejected by the check that
                // follows.
                long proofTime = root.TryGetProperty("ServerUnix", out var su) && su.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? su.GetInt64() : 0;
                string leaseSignature = Str(root, "LeaseSignature");
                if (proofTime <= 0 || leaseSignature.Length == 0
                    || !rsa.VerifyData(Encoding.UTF8.GetBytes($"calvavolease|{key}|{recorded}|{proofTime}"), Convert.FromBase64String(leaseSignature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return false;
                DateTimeOffset issued = DateTimeOffset.FromUnixTimeSeconds(proofTime);
                // A proof stamped in the future is as much a trick as one
                // that never expires - only small clock skew is forgiven.
                if (issued > now.AddMinutes(30) || now - issued > Grace) return false;
            }
            // The Plus tier - a record can be Pro (base) without being Plus, so
            // this is checked separately. A record that claims Plus but whose
            // tier signature does not verify falls back to plain Pro, which is
            // safe: Plus gating is conservative, not permissive.
            try
            {
                string tier = Str(root, "Tier");
                string tierSig = Str(root, "TierSignature");
                // The tier signature also covers the expiry, so a Plus signature cannot be moved
                // onto a record with a different term.
                plus = tier == "proplus" && tierSig.Length > 0
                       && rsa.VerifyData(Encoding.UTF8.GetBytes($"calvavotier|{tier}|{key}|{recorded}|{(expires is { } textNonNull ? textNonNull.ToUnixTimeSeconds() : 0)}"),
                           Convert.FromBase64String(tierSig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch { plus = false; }
            return true;
        }
        catch { return false; }
    }

    private static string Str(System.Text.Json.JsonElement root, string name)
    {
        // A missing property, or one that is not a string, reads as empty so the callers can
        // reject it by length.
        return root.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() ?? "" : "";
    }

    /// <summary>
    /// Derived the same way every time from the Windows machine GUID, the
    /// system drive's size and the computer name, hashed with SHA-256 and cut
    /// to 32 hex characters.
    /// </summary>
    internal static string MachineId()
    {
        var parts = new List<string>();
        try
        {
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid") as string;
            // A missing or unreadable GUID is left out rather than failing, so the id then rests
            // on the other parts only.
            if (guid != null) parts.Add(guid);
        }
        catch { }
        try
        {
            // The drive size goes into the id, so resizing the system volume or failing to read it
            // changes the id and invalidates existing records.
            string? root = Path.GetPathRoot(Environment.SystemDirectory);
            if (root != null) parts.Add(new DriveInfo(root).TotalSize.ToString());
        }
        catch { }
        parts.Add(Environment.MachineName);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)));
        // 32 hex characters are the first 16 bytes of the SHA-256 hash.
        return Convert.ToHexString(hash)[..32];
    }

    /// <summary>
    /// Every one of our own files that is present beside this one must carry
    /// our signature. Without it the signature check above could be switched
    /// out by swapping the binary.
    /// </summary>
    private static bool IntegrityOk()
    {
        string baseDir = AppContext.BaseDirectory;
        foreach (string name in OurFiles)
        {
            string path = Path.Combine(baseDir, name);
            // Files that are absent are not demanded here; only the core library is required
            // below.
            if (!File.Exists(path)) continue;
            if (!SignedByUs(path)) return false;
        }
        // Refuse outright when the core library is not beside us - the
        // enforcement point without it means the files were swapped out.
        return File.Exists(Path.Combine(baseDir, "CalvaVo.Core.dll"));
    }

    /// <summary>
    /// Asks WinVerifyTrust about the file first: anything other than a signature
    /// that verifies and chains to a trusted root rejects it outright.
    /// Otherwise the certificate the file was signed with must carry our name.
    /// </summary>
    internal static bool SignedByUs(string path)
    {
        try
        {
            uint result = Verify(path);
            // A file is rejected before its certificate is read unless WinVerifyTrust returns
            // exactly zero.
            if (result != TrustSuccess) return false;
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // The certificate's simple name must match Signer exactly, case included.
            return string.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), Signer, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    // The only result from wintrust that accepts a file; every other one rejects it whatever its certificate says.
    private const uint TrustSuccess = 0;                    // ERROR_SUCCESS

    private static uint Verify(string path)
    {
        // cbStruct must hold the marshalled size, which the API uses to tell which layout it was
        // given.
        var file = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        // The file info is copied to unmanaged memory because WinTrustData refers to it by
        // pointer; it is freed only after the call has returned.
        IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, infoPtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,                       // WTD_UI_NONE
                fdwRevocationChecks = 0,              // WTD_REVOKE_NONE - offline, like the rest of the tool
                dwUnionChoice = 1,                    // WTD_CHOICE_FILE
                pFile = infoPtr,
                dwStateAction = 0,                    // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x00001000 | 0x00000010, // CACHE_ONLY_URL_RETRIEVAL | REVOCATION_CHECK_NONE
            };
            Guid action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return (uint)WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        }
        finally { Marshal.FreeHGlobal(infoPtr); }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Field order and types must follow the native WINTRUST_DATA layout, because the struct is
    /// passed by reference to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
