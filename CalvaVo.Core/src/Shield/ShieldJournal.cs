using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalvaVo.Core.Shield;

/// <summary>
/// One line of the shield's account of what happened on this machine, chained to the line before it
/// by hash.
/// </summary>
public sealed class ShieldEntry
{
    public DateTimeOffset Utc { get; set; } = DateTimeOffset.UtcNow;

    // what kind of event this is, e.g. alarm
    public string Kind { get; set; } = "";

    public string Level { get; set; } = "";   // a Severity name, empty for housekeeping
    public int Score { get; set; }
    public string Text { get; set; } = "";

    public List<string> Evidence { get; set; } = new();

    // SHA-256 of the previous line, so a later delete or edit is visible.
    public string Prev { get; set; } = "";

    /// <summary>The rule column: the first space-delimited token, or null when it is not a shield rule.</summary>
    public static string Rule(string line)
    {
        var space = line.IndexOf(' ');
        var rule = space < 0 ? line : line[..space];
        // Returns null despite the non-nullable type; callers must check for it.
        return rule.StartsWith("shield.", StringComparison.Ordinal) ? rule : null!;
    }

    /// <summary>Everything after the rule column.</summary>
    public static string Rest(string line)
    {
        var space = line.IndexOf(' ');
        // A line with no space has no rest, so the result is empty.
        return space < 0 ? "" : line[(space + 1)..];
    }
}

/// <summary>
/// An append-only journal, chained by hash so deleting or rewriting a line is detectable.
///
/// This is the honest limit of tamper evidence: a process that can write this file can recompute every
/// hash, so a rewrite that is consistent end to end still verifies. The chain catches accidental damage
/// and careless edits, not someone with write access.
/// </summary>
public sealed class ShieldJournal
{
    private readonly string _path;

    public static string DefaultPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CalvaVo", "shield", "shield.log");

    public ShieldJournal(string? path = null) => _path = path ?? DefaultPath;

    public string Path => _path;

    /// <summary>
    /// Appends a line. The read-tip-then-append runs under a machine-wide lock: two writers racing would
    /// take the same tip and leave a chain that breaks at the second of them.
    /// </summary>
    public void Write(ShieldEntry entry)
    {
        var held = false;
        try
        {
            // Waits at most five seconds; on a timeout it still appends, without the lock.
            try { held = Gate.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { held = true; }

            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // Prev has to be taken inside the lock, right before the append, or a concurrent
            // writer can take the same tip.
            entry.Prev = LastHash();
            var line = JsonSerializer.Serialize(entry);
            // UTF-8 without a BOM: a BOM on the first line would change its bytes and break the
            // hash the next line points at.
            File.AppendAllText(Path, line + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { /* writing must never change what is being decided */ }
        finally
        {
            if (held) { try { Gate.ReleaseMutex(); } catch { } }
        }
    }

    private static readonly Mutex Gate = new(false, @"Global\CalvaVoShieldJournal");

    public IReadOnlyList<ShieldEntry> Read(int last = 200)
    {
        try
        {
            if (!File.Exists(Path)) return [];
            // Takes the last entries by line; a line that fails to parse is dropped, so fewer than
            // last entries may return.
            return File.ReadAllLines(Path)
                .Reverse()
                .Take(last)
                .Reverse()
                .Select(l => { try { return JsonSerializer.Deserialize<ShieldEntry>(l); } catch { return null!; } })
                .Where(e => e is not null)
                .ToList()!;
        }
        catch { return []; }
    }

    /// <summary>
    /// Walks the whole chain and returns the 1-based line that breaks it, or null when every
    /// entry still points at the one before it. No key anywhere: the check is that the file is
    /// internally consistent.
    /// </summary>
    public int? Verify()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            var expected = "";
            var n = 0;
            foreach (var line in File.ReadLines(Path))
            {
                n++;
                // A damaged or blank line breaks the chain at that line.
                ShieldEntry? entry;
                try { entry = JsonSerializer.Deserialize<ShieldEntry>(line); }
                catch (JsonException) { return n; }
                if (entry is null) return n;
                // The first line must carry an empty Prev.
                if (entry.Prev != expected) return n;
                // The hash is over the line text as stored, so reserialising an entry would not
                // reproduce it.
                expected = Hash(line);
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The most severe alarm since the current session began, read from the last 200 lines: a session
    /// begins after the last "started" or "canary placed" line.
    ///
    /// Returns null when nothing alarmed since the last session began. The shield stays running
    /// between sessions; its history is its own and must not be shown as this one.
    /// </summary>
    public Episode? CurrentEpisode()
    {
        var entries = Read();
        var session = 0;
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            // Searches backwards for the newest session marker; with none in the last 200 lines,
            // the whole window counts.
            if (entries[i].Text is "shield.log.canaryplaced" or "shield.log.started")
            { session = i + 1; break; }
        }

        Episode? best = null;
        var snapshot = false;
        for (var i = session; i < entries.Count; i++)
        {
            var e = entries[i];
            if (e.Text == "shield.log.snapshot") snapshot = true;
            if (e.Kind != "alarm" || !Enum.TryParse<Severity>(e.Level, out var sev) || sev < Severity.Note)
                continue;
            // Strictly greater, so among equal severities the earliest alarm is kept.
            if (best is null || sev > best.Level)
                best = new Episode { Level = sev, Score = e.Score, WhenUtc = e.Utc, Evidence = new List<string>(e.Evidence) };
        }
        if (best is null) return null;
        best.SnapshotTaken = snapshot;
        return best;
    }

    private string LastHash()
    {
        try
        {
            if (!File.Exists(Path)) return "";
            var last = "";
            foreach (var l in File.ReadLines(Path)) last = l;
            // An empty last line gives an empty Prev, just as for a new file.
            return last.Length == 0 ? "" : Hash(last);
        }
        catch { return ""; }
    }

    // SHA-256 over the line's UTF-8 bytes, as upper-case hex.
    private static string Hash(string line) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line)));
}

/// <summary>
/// What one alarm actually was, read back off the journal.
/// </summary>
public sealed class Episode
{
    public Severity Level { get; init; }
    public int Score { get; init; }
    public DateTimeOffset WhenUtc { get; init; }
    public IReadOnlyList<string> Evidence { get; init; } = [];

    /// <summary>
    /// Whether a snapshot was taken in the same session window the alarm was read from.
    /// </summary>
    public bool SnapshotTaken { get; set; }
}
