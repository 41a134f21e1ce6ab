using System.Text;
using System.Text.RegularExpressions;

namespace CalvaVo.Core.Shield;

/// <summary>
/// A heuristic for "this document is a ransom note rather than someone's actual file", applied only to new
/// arrivals. Modern campaigns copy one note into every folder, so this is a cheap early tell when it is not
/// caught at the door.
///
/// It has to tell a note apart from a REAL document: plenty of honest paperwork says "you must pay", and
/// "you must pay the balance to the electric company" is not extortion. So a file only reads as a note when
/// it has BOTH halves of the shape a note has — a claim that files are gone, and a demand to pay to get them
/// back — plus at least one marker that only an attack carries. Either half alone is everyday English.
/// </summary>
public static class RansomNote
{
    /// <summary>
    /// Claim and Demand count matched patterns; Signals lists their names in match order, claims
    /// first.
    /// </summary>
    public sealed record Verdict(bool IsNote, int Claim, int Demand, IReadOnlyList<string> Signals);

    public static Verdict Judge(string text)
    {
        var claim = 0;
        var demand = 0;
        var signals = new List<string>();

        foreach (var (name, rx) in Claims)
            if (rx.IsMatch(text)) { claim++; signals.Add(name); }

        var attack = 0;
        foreach (var (name, rx) in Demands)
        {
            if (!rx.IsMatch(text)) continue;
            demand++;
            signals.Add(name);
            // Only the two patterns that also show up in honest text are kept out of the attack
            // count.
            if (name is not ("crypto-currency" or "btc-address")) attack++;
        }

        // Three things have to hold, and the third is the point.
        //   A claim that something is locked or gone,
        //   at least two demand signals, and
        //   at least one of them other than a bare currency name or a wallet address.
        // A currency or an address turns up in invoices and articles too, so neither alone marks an attack.
        return new Verdict(claim >= 1 && demand >= 2 && attack >= 1, claim, demand, signals);
    }

    /// <summary>
    /// The first 64 KB of a candidate, read shared+deleteable so it works on a file the process that owns it
    /// has open. HTML markup is stripped before judging.
    /// </summary>
    public static Verdict JudgeFile(string path)
    {
        var none = new Verdict(false, 0, 0, Array.Empty<string>());
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
            // Reads at most ReadLimit bytes, and a single Read call may return fewer; only the
            // bytes actually read are judged.
            var buffer = new byte[Math.Min(ReadLimit, fs.Length)];
            var read = fs.Read(buffer, 0, buffer.Length);
            // An empty file is never a note.
            if (read == 0) return none;

            var text = Decode(buffer.AsSpan(0, read));
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Tags are replaced with a space rather than removed, so words on either side of a tag
            // do not run together.
            if (ext is ".html" or ".htm" or ".hta") text = Regex.Replace(text, "<[^>]+>", " ");
            return Judge(text);
        }
        catch { return none; }
    }

    /// <summary>
    /// Notes ship as UTF-16 as often as UTF-8, and judging them un-decoded finds nothing.
    /// </summary>
    private static string Decode(ReadOnlySpan<byte> bytes)
    {
        // Only a byte-order mark selects UTF-16; UTF-16 without one is decoded as UTF-8.
        var le = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE;
        var be = bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF;
        if (le) return Encoding.Unicode.GetString(bytes[2..]);
        if (be) return Encoding.BigEndianUnicode.GetString(bytes[2..]);
        return Encoding.UTF8.GetString(bytes);
    }

    public const int ReadLimit = 64 * 1024;

    // Note-shaped as regular expressions, because modern ransomware freely varies the wording around the
    // facts: "your files have been encrypted", "we encrypted your documents", "all documents on the network
    // are locked". Exact phrases missed the last of those. Case-insensitive, compiled once.
    private static Regex R(string pattern)
        => new(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly (string Name, Regex Rx)[] Claims =
    {
        ("files-encrypted", R(@"\b(your|all( of)?( your)?|the)\b[^.\n]{0,60}\b(files?|documents?|data|photos?|databases?|network)\b[^.\n]{0,60}\b(have|has|were|was|are|is|been)\b[^.\n]{0,30}\b(encrypted|locked|crypted|ciphered)\b")),
        ("encrypted-your", R(@"\b(we|i)\b[^.\n]{0,30}\b(have|'ve)?\s*(encrypted|locked)\b[^.\n]{0,30}\b(your|all)\b")),
        ("cannot-recover", R(@"\b(can ?not|can't|impossible to|unable to|no one can|nobody can)\b[^.\n]{0,40}\b(recover|restore|decrypt|open)\b[^.\n]{0,40}\b(without|unless)\b[^.\n]{0,40}\b(our|us|the key|private key|decrypt\w*)\b")),
        ("dont-rename", R(@"\b(do not|don't|never)\b[^.\n]{0,20}\b(rename|modify|move|delete)\b[^.\n]{0,40}\b(encrypted|locked)\b[^.\n]{0,20}\bfiles?\b")),
        ("data-stolen", R(@"\b(we|i)\b[^.\n]{0,30}\b(have )?(downloaded|stolen|exfiltrated|copied)\b[^.\n]{0,60}\b(data|files|documents)\b[^.\n]{0,80}\b(publish|leak|sell|release)\w*")),
    };

    // Money, described in the ways notes actually do. Plain "bitcoin" and "monero" appear in real invoices
    // and technical articles, so a bare currency name or an address never counts as an attack marker.
    private static readonly (string Name, Regex Rx)[] Demands =
    {
        ("pay-to-decrypt", R(@"\b(pay|payment|send|transfer|buy)\w*\b[^\n]{0,80}\b(decrypt\w*|(unlock|restore|recover|return)\w*\s+(your|the|all)\s+(files|data|documents))\b")),
        ("decrypt-tool", R(@"\b(decryptor|decrypter|decryption (tool|software|program|key)|decrypt tool|private key|unique key)\b[^\n]{0,80}\b(price|cost|pay|buy|purchase|\$|usd|btc|bitcoin|monero|xmr)\b")),
        ("crypto-currency", R(@"\b(bitcoins?|btc|monero|xmr)\b")),
        ("btc-address", new Regex(@"(?<![A-Za-z0-9])(bc1[ac-hj-np-z02-9]{25,62}|[13][a-km-zA-HJ-NP-Z1-9]{25,34})(?![A-Za-z0-9])", RegexOptions.Compiled)),
        ("onion", R(@"\b[a-z2-7]{16}(?:[a-z2-7]{40})?\.onion\b")),
        ("tor-browser", R(@"\b(tor browser|torproject\.org)\b")),
        ("tox-or-session", R(@"\b(tox ?id|qtox|session messenger|jabber|xmpp)\b")),
        ("personal-id", R(@"\b(your|personal|unique|victim)\s+(id|key|code)\s*[:=]")),
        ("deadline", R(@"\b(within|in|after)\s+\d{1,3}\s*(hours|days|h)\b[^\n]{0,80}\b(price|double|lost forever|deleted|publish|increase)\w*")),
        ("test-decrypt", R(@"\b(decrypt|restore)\w*\b[^\n]{0,30}\b(\d+|one|two|three|some|a few)\b[^\n]{0,20}\bfiles?\b[^\n]{0,30}\bfor free\b")),
    };

    /// <summary>
    /// File types worth sweeping for notes: .txt, .html, .htm, .hta and .rtf. Judging every file on disk
    /// would mean reading the whole machine.
    /// </summary>
    public static bool IsCandidate(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".txt" or ".html" or ".htm" or ".hta" or ".rtf";

    /// <summary>
    /// How many files directly in this folder, up to <paramref name="limit"/> of them, carry a name an
    /// encryptor leaves behind: a document or a picture type behind one unknown suffix, such as
    /// "Invoice.pdf.8t4uKzBe". The suffix itself need not be a known one, because not every encryptor
    /// advertises itself as ".encrypted".
    /// </summary>
    public static int RenamedNeighbours(string folder, int limit = 2000)
    {
        var n = 0;
        var checkedSoFar = 0;
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
            {
                // The limit counts files examined, not matches, so a huge folder costs at most
                // limit names.
                if (checkedSoFar++ >= limit) break;
                if (LooksRenamedByEncryptor(Path.GetFileName(path))) n++;
            }
        }
        catch { }
        return n;
    }

    /// <summary>
    /// True when a file's REAL type sits in its second-last extension slot behind a final suffix that is
    /// neither a document type nor a harmless one, which is what an encryptor leaves when it picks a new
    /// final suffix.
    /// </summary>
    public static bool LooksRenamedByEncryptor(string fileName)
    {
        var suffix = Path.GetExtension(fileName);
        // A suffix of one character or less (just a dot, or none) cannot be an encryptor's.
        if (suffix.Length < 2 || HarmlessSuffixes.Contains(suffix) || DocumentTypes.Contains(suffix)) return false;
        // Example: "Invoice.pdf.8t4uKzBe" gives suffix ".8t4uKzBe" and interior ".pdf", so it
        // counts; "report.pdf.bak" stops at the harmless suffix.
        var interior = Path.GetExtension(Path.GetFileNameWithoutExtension(fileName));
        return DocumentTypes.Contains(interior);
    }

    /// <summary>
    /// Final suffixes that say nothing either way: a backup, download, archive or signature suffix is not an
    /// encryptor's. Without this, a routine "report.pdf.bak" would read as a renamed document.
    /// </summary>
    private static readonly HashSet<string> HarmlessSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bak", ".old", ".tmp", ".orig", ".backup", ".part", ".crdownload", ".download", ".lnk", ".url",
        ".zip", ".rar", ".7z", ".gz", ".sig", ".asc", ".sha256", ".md5", ".pdf", ".txt", ".partial",
    };

    /// <summary>
    /// Several entries also appear in HarmlessSuffixes; as a final suffix such a type rules the
    /// name out, as an interior one it counts.
    /// </summary>
    private static readonly HashSet<string> DocumentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".txt", ".rtf", ".odt", ".ods",
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".raw", ".psd", ".mp3",
        ".mp4", ".mov", ".avi", ".wav", ".zip", ".rar", ".7z", ".csv", ".sql", ".db", ".mdb",
    };
}
