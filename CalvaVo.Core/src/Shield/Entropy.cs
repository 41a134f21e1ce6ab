using System.Text;

namespace CalvaVo.Core.Shield;

/// <summary>
/// Shannon entropy (bits per byte) and a check of whether a file looks like
/// the type it claims to be. Encrypted data is almost indistinguishable from
/// random noise, so entropy is its main telltale sign.
/// </summary>
public static class Entropy
{
    /// <summary>
    /// Shannon entropy in bits per byte, from 0 for one repeated byte to 8 for a uniform spread.
    /// For example, the bytes "aabb" give 1.0.
    /// </summary>
    public static double Of(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0) return 0;
        Span<int> counts = stackalloc int[256];
        foreach (var b in data) counts[b]++;
        double sum = 0;
        foreach (var c in counts)
        {
            if (c == 0) continue;
            var p = (double)c / data.Length;
            sum -= p * Math.Log2(p);
        }
        return sum;
    }

    /// <summary>Entropy over a sample: the start and the end of the file.</summary>
    public static (double Head, double Tail) OfFile(string path, int sample = 4096)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        if (fs.Length == 0) return (0, 0);
        // The length is capped at `sample`, so a small file is read whole into head.
        var head = new byte[Math.Min(sample, fs.Length)];
        fs.ReadExactly(head, 0, head.Length);
        // A file no longer than two samples returns head's entropy for both parts, so head and
        // tail never overlap.
        if (fs.Length <= sample * 2) return (Of(head), Of(head));
        var tail = new byte[sample];
        fs.Seek(-sample, SeekOrigin.End);
        fs.ReadExactly(tail, 0, tail.Length);
        return (Of(head), Of(tail));
    }

    // Text formats are checked as text, not by signature.
    private static readonly HashSet<string> TextLike = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".log", ".md", ".json", ".xml", ".html", ".htm", ".ini", ".cfg", ".yml", ".yaml", ".sql"
    };

    // The first bytes of the more common formats.
    private static readonly Dictionary<string, byte[][]> Signatures = new(StringComparer.OrdinalIgnoreCase)
    {
        [".docx"] = [Sig("PK")], [".xlsx"] = [Sig("PK")], [".pptx"] = [Sig("PK")], [".zip"] = [Sig("PK")], [".odt"] = [Sig("PK")],
        [".pdf"] = [Sig("%PDF")],
        [".rtf"] = [Sig("{\\rtf")],
        [".doc"] = [[0xD0, 0xCF, 0x11, 0xE0]], [".xls"] = [[0xD0, 0xCF, 0x11, 0xE0]],
        [".jpg"] = [[0xFF, 0xD8, 0xFF]], [".jpeg"] = [[0xFF, 0xD8, 0xFF]],
        [".png"] = [[0x89, 0x50, 0x4E, 0x47]], [".gif"] = [Sig("GIF8")],
        [".mp3"] = [Sig("ID3"), [0xFF, 0xFB]], [".mp4"] = [Sig("ftyp")],
        [".exe"] = [Sig("MZ")], [".dll"] = [Sig("MZ")],
        [".sqlite"] = [Sig("SQLite format 3")],
    };

    /// <summary>
    /// Does this file look like what it claims to be?
    /// null = the type is not known.
    /// </summary>
    public static bool? LooksLikeItsOwnType(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (TextLike.Contains(ext))
            return ReadsAsText(path);
        if (!Signatures.TryGetValue(ext, out var sigs)) return null;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // An MP4's "ftyp" marker follows the four-byte size of its first box; every other
            // signature starts the file.
            var offset = ext == ".mp4" ? 4 : 0;
            // The buffer is sized to the offset and the longest signature for this extension, so
            // one read covers all of them.
            var head = new byte[offset + sigs.Max(s => s.Length)];
            var read = fs.Read(head, 0, head.Length);
            // An empty file tells us nothing about its type and is treated as unknown.
            if (read <= 0) return null;
            // A short file passes only for signatures it fully contains.
            return sigs.Any(signature => read >= offset + signature.Length &&
                                        head.AsSpan(offset, signature.Length).SequenceEqual(signature));
        }
        catch { return null; }
    }

    private static bool ReadsAsText(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // Only the first 4 KB are checked. A file larger than that which has a null byte only
            // after 4 KB still reads as text.
            var buf = new byte[(int)Math.Min(4096, fs.Length)];
            if (buf.Length == 0) return true;
            fs.ReadExactly(buf, 0, buf.Length);
            int control = 0;
            foreach (var b in buf)
            {
                if (b == 0) return false;                       // null byte - not text
                // Tab, newline, carriage return and the other bytes from 9 to 13 are normal
                // whitespace and are not counted.
                if (b < 9 || (b > 13 && b < 32)) control++;     // control character
            }
            // < 20% control characters => text, regardless of the encoding.
            return control * 5 < buf.Length;
        }
        catch { return true; }
    }

    private static byte[] Sig(string ascii) => Encoding.ASCII.GetBytes(ascii);
}
