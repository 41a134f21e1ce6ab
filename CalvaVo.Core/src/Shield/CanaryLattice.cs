/*
 * Plants decoy text files in user folders and records each one's SHA-256, size and entropy in a
 * JSON state file, so that later checks can tell whether a decoy was deleted, altered or turned
 * into high-entropy data. Place picks folders (by default from DefaultFolders), writes three
 * decoys per folder and saves the state. Verify and Remove work only from that saved state, so
 * they see nothing until Place has run. SampleTree works on its own: it asks Entropy whether
 * ordinary files still match their extension, and it skips the decoys.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalvaVo.Core.Shield;

/// <summary>
/// A network of decoy files that look like ordinary documents.
/// As long as nobody touches them, nothing happens. If a program starts to
/// encrypt them, the change to them is the alarm signal.
/// </summary>
public sealed class CanaryLattice
{
    /// <summary>The marker in the decoys' names.</summary>
    public const string Marker = "CalvaVo - do not delete";

    private readonly string _statePath;

    /// <summary>
    /// A null path falls back to DefaultStatePath, so every instance built without an argument
    /// shares one state file.
    /// </summary>
    public CanaryLattice(string? statePath = null) => _statePath = statePath ?? DefaultStatePath;

    /// <summary>
    /// CommonApplicationData is machine-wide, so decoys placed for all profiles are tracked in a
    /// single file.
    /// </summary>
    private static string DefaultStatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CalvaVo", "shield", "canaries.json");

    private string StatePath => _statePath;

    /// <summary>
    /// Decoy names with these markers still count as ours in IsOurDecoy, and SweepRetired deletes
    /// them, but Place never writes them.
    /// </summary>
    private static readonly string[] RetiredMarkers =
    [
        "CalvaVo - ne iztrivay"
    ];

    /// <summary>
    /// In ordinal order '!' sorts before digits and letters and "zz" after most names, matching the
    /// first/middle/last tags.
    /// </summary>
    private static readonly (string Tag, string Name)[] Slots =
    [
        ("first", "!! "),
        ("middle", "m "),
        ("last", "zz ")
    ];

    public static IReadOnlyList<string> DefaultFolders()
    {
        var folders = new List<string>();
        string[] userFolders = ["Documents", "Desktop", "Pictures", "Music", "Videos", "Downloads"];
        // Only existing, non-empty paths are kept, and lookup errors are swallowed so one bad
        // folder doesn't stop the rest.
        static void Add(string? path, List<string> into)
        {
            try { if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) into.Add(path); }
            catch { }
        }

        // The standard user folders: documents, pictures, music, videos, desktop.
        foreach (var sd in new[]
        {
            Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos,
            Environment.SpecialFolder.Desktop
        })
        {
            var path = Environment.GetFolderPath(sd);
            // Under SYSTEM these folders point into System32 - no decoys are placed there.
            if (!path.Contains("\\system32\\", StringComparison.OrdinalIgnoreCase))
                Add(path, folders);
        }
        // Downloads has no SpecialFolder value, so it is built from the profile path.
        Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), folders);

        // The same folders for every user profile under Users\.
        try
        {
            // The Users folder is taken on the system drive: a system directory of
            // C:\Windows\system32 gives C:\Users.
            var usersRoot = Path.Combine(
                Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Users");
            if (Directory.Exists(usersRoot))
            {
                // Names are matched ordinally and case-sensitively against the profile folder's
                // name.
                const string skipFolder = "Default|Default User|All Users|Public|systemprofile";
                var skipNames = new HashSet<string>(skipFolder.Split('|'), StringComparer.Ordinal);

                foreach (var userDir in Directory.EnumerateDirectories(usersRoot))
                {
                    var name = Path.GetFileName(userDir);
                    if (skipNames.Contains(name)) continue;
                    foreach (var sub in userFolders)
                        Add(Path.Combine(userDir, sub), folders);
                }
            }
        }
        catch { }

        // The current user's folders also turn up again under Users, so duplicates are removed
        // ignoring case. The SYSTEM profile under config is then dropped.
        return folders.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(f => !f.Contains("\\config\\systemprofile\\", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// A missing or unreadable state file yields an empty list, so Verify reports nothing and
    /// Remove deletes only the state file.
    /// </summary>
    public IReadOnlyList<Canary> Load()
    {
        try
        {
            if (!File.Exists(StatePath)) return [];
            return JsonSerializer.Deserialize<List<Canary>>(File.ReadAllText(StatePath)) ?? [];
        }
        catch { return []; }
    }

    /// <summary>
    /// The state is written to a .tmp file and then moved over the real one, so an interrupted
    /// write leaves the previous state in place.
    /// </summary>
    private void Save(IReadOnlyList<Canary> canaries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        var tmp = StatePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(canaries, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, StatePath, true);
    }

    /// <summary>Places the decoys in every folder; existing ones are overwritten.</summary>
    public IReadOnlyList<Canary> Place(IEnumerable<string>? folders = null)
    {
        // The saved state is replaced by only the decoys written in this call, so folders from an
        // earlier Place are no longer verified.
        var placed = new List<Canary>();
        foreach (var folder in folders ?? DefaultFolders())
        {
            // Decoys with old names are removed.
            SweepRetired(folder);
            foreach (var (tag, name) in Slots)
            {
                // This gives names like "!! CalvaVo - do not delete.docx.txt", whose real
                // extension is .txt.
                var path = Path.Combine(folder, name + Marker + ".docx.txt");
                try
                {
                    // The body includes the folder and slot, so each decoy's hash differs.
                    var body = Body(folder, tag);
                    // No BOM is written, and Encoding.UTF8.GetBytes emits none, so the recorded
                    // hash and size match the bytes on disk.
                    File.WriteAllText(path, body, new UTF8Encoding(false));
                    File.SetAttributes(path, FileAttributes.Normal);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    placed.Add(new Canary
                    {
                        Path = path,
                        Folder = folder,
                        Slot = tag,
                        Sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
                        Size = bytes.Length,
                        Entropy = Entropy.Of(bytes)
                    });
                }
                catch { }
            }
        }
        Save(placed);
        return placed;
    }

    /// <summary>
    /// Recognizes our own decoys by name: the current marker or one of the old ones.
    /// </summary>
    private static bool IsOurDecoy(string fileName) =>
        fileName.Contains(Marker, StringComparison.OrdinalIgnoreCase) ||
        RetiredMarkers.Any(m => fileName.Contains(m, StringComparison.OrdinalIgnoreCase));

    private static void SweepRetired(string folder)
    {
        foreach (var marker in RetiredMarkers)
            foreach (var (_, name) in Slots)
                try { File.Delete(Path.Combine(folder, name + marker + ".docx.txt")); }
                catch { }
    }

    /// <summary>
    /// Only files listed in the state are deleted; the state file goes last.
    /// </summary>
    public void Remove()
    {
        foreach (var c in Load())
            try { if (File.Exists(c.Path)) File.Delete(c.Path); } catch { }
        try { if (File.Exists(StatePath)) File.Delete(StatePath); } catch { }
    }

    /// <summary>Checks all decoys: missing / intact / changed / encrypted.</summary>
    public IReadOnlyList<CanaryCheck> Verify()
    {
        var checks = new List<CanaryCheck>();
        foreach (var c in Load())
        {
            try
            {
                // A decoy absent from disk is reported as Missing without being read.
                if (!File.Exists(c.Path))
                {
                    checks.Add(new CanaryCheck { Canary = c, Verdict = CanaryVerdict.Missing });
                    continue;
                }
                var bytes = File.ReadAllBytes(c.Path);
                var hash = Convert.ToHexString(SHA256.HashData(bytes));
                // Both sides come from Convert.ToHexString, so they share uppercase hex and plain
                // equality works.
                if (hash == c.Sha256)
                {
                    checks.Add(new CanaryCheck { Canary = c, Verdict = CanaryVerdict.Intact });
                    continue;
                }
                // Changed. High entropy or a sharp jump = encryption; otherwise just changed.
                var entropy = Entropy.Of(bytes);
                // Either a new entropy of at least 7.2 bits per byte or a rise of at least 2.5
                // marks encryption. For example, 4.5 to 7.9 gives Encrypted; 4.5 to 6.8 is a rise
                // of 2.3 and stays below 7.2, so it gives Changed.
                var verdict = entropy >= 7.2 || entropy - c.Entropy >= 2.5
                    ? CanaryVerdict.Encrypted
                    : CanaryVerdict.Changed;
                checks.Add(new CanaryCheck
                {
                    Canary = c, Verdict = verdict, EntropyNow = entropy,
                    Detail = $"{c.Entropy:0.0} -> {entropy:0.0} bits/byte"
                });
            }
            catch (Exception ex)
            {
                // A decoy that exists but can't be read or hashed counts as Changed, with the
                // exception message as detail.
                checks.Add(new CanaryCheck { Canary = c, Verdict = CanaryVerdict.Changed, Detail = ex.Message });
            }
        }
        return checks;
    }

    /// <summary>
    /// A sample of the files in a folder: how many of the files of a known type
    /// do not look like the type they claim to be.
    /// </summary>
    public static (int Sampled, int Suspicious) SampleTree(string folder, int limit = 40)
    {
        int sampled = 0, suspicious = 0;
        try
        {
            // Only the folder's top level is scanned, and the enumeration order decides which
            // files make up the sample.
            foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
            {
                // The limit counts only files of a known type. With limit 40, the loop stops after
                // 40 recognised files however many unknown ones were skipped.
                if (sampled >= limit) break;
                // Decoys are skipped so they never count toward either figure.
                if (IsOurDecoy(Path.GetFileName(path))) continue;
                switch (Entropy.LooksLikeItsOwnType(path))
                {
                    case null: // unknown type - skip
                        continue;
                    case var known:
                        sampled++;
                        // Only a definite false is suspicious; a true adds to the sample alone.
                        if (known == false) suspicious++;
                        break;
                }
            }
        }
        catch { }
        return (sampled, suspicious);
    }

    private static string Body(string folder, string slot) =>
        "CalvaVo — файл-капан (canary)\n" +
        "===================================\n" +
        "\n" +
        "Този файл е поставен от CalvaVo нарочно и НЕ съдържа нищо ваше.\n" +
        "Стои тук, за да усети, ако някоя програма започне да криптира файловете\n" +
        "в тази папка: щом този файл бъде променен, CalvaVo вдига тревога.\n" +
        "\n" +
        "Може да го изтриете по всяко време — защитата просто ще го постави наново.\n" +
        "Ако го няма и не сте го трили вие, това само по себе си е знак.\n" +
        "\n" +
        "This file is a decoy placed by CalvaVo. It contains nothing of yours.\n" +
        "If a program encrypts the files in this folder, this file changes and\n" +
        "CalvaVo raises the alarm.\n" +
        "\n" +
        "folder: " + folder + "\nslot:   " + slot;
}
