using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace CalvaVo.Core.Shield;

/// <summary>
/// Where a file goes instead of being deleted: encrypted under a key derived for that item, out of every
/// folder a program looks in, with the record of what it was, so it can be put back byte for byte.
/// </summary>
public sealed class Quarantine
{
    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                               "CalvaVo", "shield", "quarantine");
    private static string IndexPath => Path.Combine(Root, "index.json");
    private static string KeyPath => Path.Combine(Root, "key.bin");

    public IReadOnlyList<QuarantinedItem> Items()
    {
        try
        {
            // A missing or unreadable index reads as empty rather than throwing, so callers always
            // get a list.
            return !File.Exists(IndexPath) ? [] : JsonSerializer.Deserialize<List<QuarantinedItem>>(File.ReadAllText(IndexPath)) ?? [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Take a file: read it, encrypt it, record it, and delete the original. The original is deleted only
    /// after the encrypted copy is safely on disk, because a half-finished quarantine that loses the file is
    /// exactly the wrong trade.
    /// </summary>
    public QuarantinedItem Take(string path, string reason)
    {
        Directory.CreateDirectory(Root);
        Harden(Root);

        var bytes = File.ReadAllBytes(path);
        var item = new QuarantinedItem
        {
            Id = Guid.NewGuid().ToString("N"),
            OriginalPath = path,
            Size = bytes.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
            TakenUtc = DateTimeOffset.UtcNow,
            Reason = reason
        };

        // Each item's key comes from its own Id, so a random 12-byte nonce per file never repeats
        // under one key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[bytes.Length];
        var tag = new byte[TagSize];
        using (var gcm = new AesGcm(FileKey(item.Id), TagSize))
            gcm.Encrypt(nonce, bytes, cipher, tag, Encoding.UTF8.GetBytes(item.Id));

        // Stored layout is nonce (12 bytes), then tag (16 bytes), then ciphertext; Restore slices
        // the file at those same offsets, so the order must not change.
        using (var stream = File.Create(Path.Combine(Root, item.Id + ".bin")))
        {
            stream.Write(nonce);
            stream.Write(tag);
            stream.Write(cipher);
        }

        // The index is updated before the delete, so a failure here, an unreadable index
        // included, leaves the original in place.
        var items = ReadIndex();
        items.Add(item);
        SaveIndex(items);

        // The original is deleted only once the stream above is closed and the index lists it; if
        // either throws, the file is still in place.
        File.Delete(path);

        // The one reversible action that matters most: the user can take this back, byte for byte, from the
        // protection screen. Recording it as unreversed would be a lie.
        History.ActionHistory.Note(
            History.HistoryKind.ShieldAction,
            "File moved to quarantine: " + path,
            result: true,
            History.Reversibility.Yes,
            how: "Protection screen → Restore puts it back byte for byte.",
            notes: new[] { "reason: " + reason, "sha256: " + item.Sha256, "size: " + RainEngine.FormatSize(item.Size) },
            undoParameters: new Dictionary<string, string> { ["action"] = "quarantine.restore", ["id"] = item.Id });
        return item;
    }

    public bool Restore(string id, string? toPath = null)
    {
        var item = Items().FirstOrDefault(i => i.Id == id);
        if (item is null) return false;

        var bytes = File.ReadAllBytes(Path.Combine(Root, id + ".bin"));
        // A file shorter than 28 bytes cannot hold a nonce and a tag, so it is refused before
        // slicing.
        if (bytes.Length < NonceSize + TagSize) return false;
        var nonce = bytes.AsSpan(0, NonceSize).ToArray();
        var tag = bytes.AsSpan(NonceSize, TagSize).ToArray();
        var cipher = bytes.AsSpan(NonceSize + TagSize).ToArray();
        var plain = new byte[cipher.Length];

        try
        {
            using var gcm = new AesGcm(FileKey(id), TagSize);
            // The Id is the associated data, so a blob renamed to another item's Id fails its tag
            // as well as its key.
            gcm.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(id));
        }
        catch (CryptographicException)
        {
            // A failed tag is a damaged copy, not a damaged key: do not pretend it restored.
            History.ActionHistory.Note(History.HistoryKind.ShieldAction, "Restore refused, stored copy failed its check: " + item.OriginalPath, false, History.Reversibility.No);
            return false;
        }

        var target = toPath ?? item.OriginalPath;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllBytes(target, plain);

        // The stored copy and its index entry are removed only after the plain bytes are written
        // back.
        Remove(id);
        History.ActionHistory.Note(History.HistoryKind.ShieldAction, "File restored from quarantine: " + target,
                                    result: true, History.Reversibility.No, notes: new[] { "sha256: " + item.Sha256 });
        return true;
    }

    /// <summary>Destroy an item for good: delete the encrypted copy so not even the key could produce it.</summary>
    public void Delete(string id)
    {
        var item = Items().FirstOrDefault(i => i.Id == id);
        if (Remove(id) && item is not null)
            History.ActionHistory.Note(History.HistoryKind.ShieldAction, "Quarantined copy deleted for good: " + item.OriginalPath,
                                        result: true, History.Reversibility.No, notes: new[] { "sha256: " + item.Sha256 });
    }

    private bool Remove(string id)
    {
        // A stored copy that cannot be deleted keeps its index entry, so it stays listed.
        try { File.Delete(Path.Combine(Root, id + ".bin")); } catch { return false; }
        SaveIndex(ReadIndex().Where(i => i.Id != id).ToList());
        return true;
    }

    // Read before a change, unlike Items: an index that cannot be read throws, so a change never
    // saves over it from an empty list.
    private static List<QuarantinedItem> ReadIndex()
        => File.Exists(IndexPath) ? JsonSerializer.Deserialize<List<QuarantinedItem>>(File.ReadAllText(IndexPath)) ?? [] : [];

    private static void SaveIndex(List<QuarantinedItem> items)
    {
        Directory.CreateDirectory(Root);
        // Writing to a temporary file and then moving it over the index means a crash leaves the
        // old index or the new one, never half of either.
        var tmp = IndexPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, IndexPath, overwrite: true);
    }

    // One key for the box, derived per item, held where only SYSTEM and the Administrators group can read it.
    internal static byte[] FileKey(string id)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, MasterKey(), 32,
                          Encoding.UTF8.GetBytes(id), Encoding.UTF8.GetBytes(KeyPurpose));

    private static byte[] MasterKey()
    {
        Directory.CreateDirectory(Root);
        // The first call creates the master key; every later item depends on this file, so losing
        // it makes every stored copy unreadable.
        if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(KeyPath, key);
        Harden(KeyPath);
        return key;
    }

    /// <summary>
    /// Lock the folder and the key down to SYSTEM and the Administrators group: with inheritance broken, so
    /// nothing above this folder and nothing a standard account put on it can read the key. Best effort; if
    /// the ACL work fails the file still exists, this is defence in depth on top of the encryption.
    /// </summary>
    private static void Harden(string path)
    {
        try
        {
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            if (Directory.Exists(path))
            {
                var dir = new DirectoryInfo(path);
                var acl = dir.GetAccessControl();
                // Inheritance is turned off and inherited rules are dropped rather than copied, so
                // only the two rules added below remain.
                acl.SetAccessRuleProtection(true, false);
                // On the folder the rules inherit to children, so the key and blobs created inside
                // it pick up the same two grants.
                acl.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl,
                                   InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                   PropagationFlags.None, AccessControlType.Allow));
                acl.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl,
                                   InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                   PropagationFlags.None, AccessControlType.Allow));
                dir.SetAccessControl(acl);
            }
            else if (File.Exists(path))
            {
                var file = new FileInfo(path);
                var acl = file.GetAccessControl();
                acl.SetAccessRuleProtection(true, false);
                acl.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, AccessControlType.Allow));
                acl.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl, AccessControlType.Allow));
                file.SetAccessControl(acl);
            }
        }
        catch { }
    }

    /// <summary>
    /// AES-GCM takes a 12-byte nonce and a 16-byte tag here; changing either makes every stored
    /// blob unreadable.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Part of the key derivation: changing this string changes every per-item key.
    /// </summary>
    private const string KeyPurpose = "CalvaVo quarantine file key v1";
}
