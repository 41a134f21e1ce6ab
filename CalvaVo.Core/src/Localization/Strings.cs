using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace CalvaVo.Core.Localization;

/// <summary>Translation table from the embedded <c>strings.json</c>, mapping key → {lang → text}.</summary>
/// <remarks>The top-level object's keys are string IDs, and "en" is the fallback. A key that
/// is absent everywhere returns the key itself. A missing string therefore shows as its ID
/// instead of causing a crash.</remarks>
public sealed class Strings
{
    public const string FallbackLanguage = "en";

    private readonly Dictionary<string, Dictionary<string, string>> _data;

    public string Language { get; private set; }

    private Strings(Dictionary<string, Dictionary<string, string>> data, string language)
    {
        _data = data;
        Language = language;
    }

    public static Strings Load(string? language = null)
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("CalvaVo.Core.Localization.strings.json")
            ?? throw new InvalidOperationException("strings.json is missing from the assembly");
        var data = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)
            ?? throw new InvalidOperationException("strings.json could not be read");
        // The language is not checked against the table. An unknown tag simply falls through to
        // "en" on every lookup.
        return new Strings(data, language ?? SystemLanguage());
    }

    /// <summary>Two-letter UI language of the system ("en", "ru", …).</summary>
    public static string SystemLanguage() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();

    /// <remarks>Whatever language tags the table carries are the list. No language list is
    /// enumerated in code.</remarks>
    public IReadOnlyCollection<string> AvailableLanguages =>
        _data.Values.SelectMany(v => v.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(l => l).ToList();

    /// <remarks>Switches the language without re-reading the file.</remarks>
    public void Use(string language) => Language = language;

    /// <remarks>Enumerates every (key, language, text) entry of the table.</remarks>
    internal IEnumerable<(string Key, string Language, string Text)> All() =>
        _data.SelectMany(k => k.Value.Select(l => (k.Key, l.Key, l.Value)));

    /// <summary>True for keys this table defines. A missing key renders as its own ID.</summary>
    public bool Has(string key) => _data.ContainsKey(key);

    /// <summary>
    /// Lookup order is the current language, then "en", then the key itself. An exact-case language
    /// tag is needed because the inner dictionaries use default comparison.
    /// </summary>
    public string this[string key] =>
        _data.TryGetValue(key, out var byLanguage)
        ? byLanguage.TryGetValue(Language, out var text) ? text
          : byLanguage.TryGetValue(FallbackLanguage, out var fallback) ? fallback
          : key
        : key;
}
