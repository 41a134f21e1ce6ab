using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalvaVo.Core.History;

/// <summary>
/// The record of what CalvaVo did, as JSON lines in one file per month ("yyyy-MM.jsonl"), shared by
/// the app and the agent under ProgramData\CalvaVo\history.
/// </summary>
public sealed class ActionHistory
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private static readonly object Gate = new();
    private readonly bool _readOnly;

    public ActionHistory(string folder, bool readOnly = false)
    {
        Folder = folder;
        _readOnly = readOnly;
    }

    public static ActionHistory Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaVo", "history"));

    /// <summary>Stamped on every entry recorded by this process.</summary>
    public static string Origin { get; set; } = "app";

    public string Folder { get; }

    /// <summary>Adds one line; false when the history is read-only or could not be written.</summary>
    public bool Append(HistoryEntry entry)
    {
        if (_readOnly) return false;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, entry.When.ToString("yyyy-MM") + ".jsonl"),
                    JsonSerializer.Serialize(entry, Json) + Environment.NewLine);
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Every line, oldest file first; a line that can't be read gives a record without an entry.</summary>
    public IReadOnlyList<HistoryRecord> Read()
    {
        var records = new List<HistoryRecord>();
        if (!Directory.Exists(Folder)) return records;
        foreach (var file in Directory.GetFiles(Folder, "*.jsonl").OrderBy(f => f, StringComparer.Ordinal))
        {
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                records.Add(new HistoryRecord(null, file, 0, e.Message));
                continue;
            }
            for (var i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                try
                {
                    var entry = JsonSerializer.Deserialize<HistoryEntry>(lines[i], Json);
                    records.Add(entry is null ? new HistoryRecord(null, file, i + 1, "empty entry") : new HistoryRecord(entry, file, i + 1, ""));
                }
                catch (JsonException e) { records.Add(new HistoryRecord(null, file, i + 1, e.Message)); }
            }
        }
        return records;
    }

    /// <summary>Records one action in the default history.</summary>
    public static void Note(HistoryKind kind, string summary, bool result, Reversibility reversibility,
        string? how = null, IEnumerable<string>? notes = null,
        IReadOnlyDictionary<string, string>? before = null, IReadOnlyDictionary<string, string>? after = null,
        IReadOnlyDictionary<string, string>? undoParameters = null)
    {
        Default.Append(new HistoryEntry
        {
            Kind = kind,
            Origin = Origin,
            Summary = summary,
            Outcome = result ? HistoryOutcome.Ok : HistoryOutcome.Failed,
            Reversible = reversibility,
            RevertHint = how,
            Details = notes?.ToList() ?? new(),
            Before = before?.ToDictionary() ?? new(),
            After = after?.ToDictionary() ?? new(),
            Undo = undoParameters?.ToDictionary() ?? new(),
        });
    }
}
