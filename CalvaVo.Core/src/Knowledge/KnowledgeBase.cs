/*
 * Loads the plain-language explanations of scan items from a JSON resource embedded in the
 * assembly, and serves them by id and then by language. Load reads the resource once and turns
 * each id's single risk value and its per-language text blocks into KnowledgeEntry objects. Get
 * looks for the requested language first, then English, then any language the id has. Case is
 * ignored at both lookup levels.
 */
using System.Reflection;
using System.Text.Json;

namespace CalvaVo.Core.Knowledge;

public sealed class KnowledgeBase
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>On-disk layout: risk once per id, then one block of plain-language text per language.</summary>
    private sealed class KnowledgeRaw
    {
        public string Risk { get; set; } = "Safe";
        public Dictionary<string, KnowledgeText> Text { get; set; } = new();
    }

    private sealed class KnowledgeText
    {
        public string Title { get; set; } = "";
        public string What { get; set; } = "";
        public string Why { get; set; } = "";
        public string Cost { get; set; } = "";
        public string? Caution { get; set; }
    }

    private readonly Dictionary<string, Dictionary<string, KnowledgeEntry>> _byIdThenLanguage;

    public const string FallbackLanguage = "en";

    private KnowledgeBase(Dictionary<string, Dictionary<string, KnowledgeEntry>> data) => _byIdThenLanguage = data;

    /// <summary>Builds from JSON stored in the assembly (a nested source directory cannot be linked as a file).</summary>
    public static KnowledgeBase Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalvaVo.Core.Knowledge.knowledge.json")
                           ?? throw new InvalidOperationException("knowledge.json is missing from the assembly");
        var raw = JsonSerializer.Deserialize<Dictionary<string, KnowledgeRaw>>(stream, JsonOptions)
                  ?? throw new InvalidOperationException("knowledge.json could not be read");
        var data = new Dictionary<string, Dictionary<string, KnowledgeEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, r) in raw)
        {
            var byLang = new Dictionary<string, KnowledgeEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var (lang, t) in r.Text)
            {
                // The same risk is parsed again for each language. A risk name that is not a
                // RiskLevel makes Enum.Parse throw, which aborts the whole Load. A missing Caution
                // becomes an empty string.
                byLang[lang] = new KnowledgeEntry
                {
                    Id = id,
                    Risk = Enum.Parse<RiskLevel>(r.Risk, ignoreCase: true),
                    Title = t.Title, What = t.What, Why = t.Why, Cost = t.Cost, Caution = t.Caution ?? "",
                };
            }
            // The JSON dictionary is case-sensitive but this one is not, so ids that differ only
            // in case collapse into one entry, and the last one read wins.
            data[id] = byLang;
        }
        return new KnowledgeBase(data);
    }

    public IReadOnlyCollection<string> Ids => _byIdThenLanguage.Keys;

    public KnowledgeEntry Get(string id, string language)
    {
        // An unknown id throws instead of returning null, so callers that are unsure should call
        // Has first.
        if (!_byIdThenLanguage.TryGetValue(id, out var langs))
        {
            throw new KeyNotFoundException($"No explanation for '{id}'. Every scan item must have one.");
        }

        // For example, an id with only "fr" text, asked for "de", finds neither "de" nor "en" and
        // returns the "fr" entry. An id whose Text is empty makes First throw.
        return langs.TryGetValue(language, out var entry)
            ? entry
            : langs.TryGetValue(FallbackLanguage, out var fallback)
                ? fallback
                : langs.Values.First();
    }

    public bool Has(string id) => _byIdThenLanguage.ContainsKey(id);
}
