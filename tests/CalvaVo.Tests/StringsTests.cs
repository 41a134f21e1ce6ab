using System.Reflection;
using System.Text.RegularExpressions;
using CalvaVo.Core;
using CalvaVo.Core.Localization;

namespace CalvaVo.Tests;

/// <summary>strings.json against the code of the agent, the core and the app, read from their source files.</summary>
public sealed class StringsTests
{
    private static readonly Strings English = Strings.Load("en");

    // A lookup with a literal key: _strings["k"], strings["k"], t("k"), OperationProgress.Text("k", …).
    private const string Lookup = @"(?:\b_?strings\[|\bt\(|OperationProgress\.Text\()\s*""([^""]+)""\s*[\]),]";
    // The keys of a choice inside a lookup, nested choices too: _strings[x ? "a" : y ? "b" : "c"].
    private const string Choice = @"\b_?strings\[([^\[\];]*\?[^\[\];]*)\]";
    private const string Branch = @"[?:]\s*""([^""]+)""";
    // Keys carried as data and looked up later (part groups and notes, advice lines, reasons, step and hit ids, …).
    private const string DataKey = @"""((?:hw|lab|matrix\.in|rescue\.reason|runtime\.why|boost|crash\.code|remind|evidence|pro|dash|feat|progress|autopilot\.step|shield\.hit)\.[\w.-]*\w):?""";
    // A key built in a lookup: strings["prefix." + …] or strings[$"prefix.{…}"].
    private const string Built = @"\b_?strings\[\s*\$?""([a-z][\w.]*\.)(?:""\s*\+|\{)";

    private static readonly Lazy<Dictionary<string, string>> Sources = new(() =>
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "CalvaVo.slnx"))) root = root.Parent!;
        var obj = Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar;
        return new[] { "CalvaVoAgent", "CalvaVo.Core", "CalvaVo.App" }
            .SelectMany(p => Directory.EnumerateFiles(Path.Combine(root.FullName, p), "*.cs", SearchOption.AllDirectories))
            .Where(f => !f.Contains(obj))
            .ToDictionary(f => Path.GetRelativePath(root.FullName, f), File.ReadAllText);
    });

    private static string All => string.Join("\n", Sources.Value.Values);

    private static string[] Matches(string pattern) =>
        Regex.Matches(All, pattern, RegexOptions.Singleline).Select(m => m.Groups[1].Value).Distinct().ToArray();

    private static IEnumerable<string> Branches(string lookups) => Regex.Matches(lookups, Branch).Select(m => m.Groups[1].Value);

    /// <summary>Members of an enum as its source declares them.</summary>
    private static IEnumerable<string> EnumNames(string name)
    {
        var body = Regex.Match(All, @"\benum\s+" + name + @"\b[^{]*\{(.*?)\}", RegexOptions.Singleline).Groups[1].Value;
        return Regex.Replace(body, @"//[^\n]*|/\*.*?\*/", "", RegexOptions.Singleline).Split(',').Select(x => x.Split('=')[0].Trim()).Where(x => x.Length > 0);
    }

    private static int[] Placeholders(string text) =>
        Regex.Matches(text.Replace("{{", "").Replace("}}", ""), @"\{(\d+)[^}]*\}").Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order().ToArray();

    /// <summary>Every key the code looks up, with the built ones expanded.</summary>
    private static readonly Lazy<List<string>> Keys = new(() =>
    {
        var keys = Matches(Lookup).Concat(Branches(string.Join(" ", Matches(Choice)))).Concat(Matches(DataKey)).ToList();
        // Keys built from an enum member, as its name or lower-cased.
        foreach (var (prefix, type, lower) in new[]
        {
            ("feat.slow.c.", "SlowCauseKind", true), ("feat.slow.fix.", "SlowFix", true), ("risk.", "RiskLevel", true),
            ("health.issue.", "HealthIssueKind", true), ("shield.level.", "Severity", true), ("rl.step.", "PairStep", true),
            ("history.kind.", "HistoryKind", false), ("history.outcome.", "HistoryOutcome", false),
            ("history.reversible.", "Reversibility", false), ("lab.wl.", "Workload", false), ("lab.comp.", "Component", false),
        })
            keys.AddRange(EnumNames(type).Where(n => n != "None").Select(n => prefix + (lower ? n.ToLowerInvariant() : n)));
        keys.Add("feat.slow.fix.disk");   // SlowFixClicked offers SlowFix.Disk's text as well
        foreach (var level in Enum.GetValues<EvidenceLevel>())
            keys.AddRange(Enum.GetValues<EvidenceSourceKind>().Select(source => new EvidenceTag(level, source).LabelKey));
        // The Pro cards (id, icon path, orb): title, description, short name; "space" and "turbo" have on/off actions instead of ".a".
        foreach (var id in Matches(@"\(""([a-z]+)"",\s*""M\d"))
            keys.AddRange(new[] { ".t", ".d", ".s" }.Concat(id is "space" or "turbo" ? [] : [".a"]).Select(s => "feat." + id + s));
        foreach (var plan in new[] { "monthly", "yearly", "lifetime" })
            keys.AddRange(new[] { ".t", ".p", ".per", ".d" }.Select(s => "pro.plan." + plan + s));
        keys.AddRange(Matches(@"\bBlocker\s*=[^;]*?""([a-z-]+)""").Select(b => "blocker." + b));
        keys.AddRange(Matches(@"\bNotice\s*=[^;]*?""([a-z-]+):").Select(n => "notice." + n));
        // The Shield's evidence rules, shown on the Shield page by their text.
        keys.AddRange(Matches(@"\(""(shield\.[\w.]+)"",\s"));
        keys.AddRange(Matches(@"\bMoment\s*=\s*""(\w+)""").Select(m => "lab.eco.moment." + m));
        keys.AddRange(Regex.Matches(Matches(@"\bRlBrandNotes\s*=\s*new\(\)\s*\{([^}]*)\}").Single(), @"""(\w+)""")
            .Select(m => "rl.brand.note." + m.Groups[1].Value));
        return keys.Distinct().ToList();
    });

    [Fact]
    public void Every_key_the_code_looks_up_or_builds_has_English_text()
    {
        var keys = Keys.Value;
        Assert.True(keys.Count > 750);
        var missing = keys.Where(k => !English.Has(k)).Order().ToList();
        Assert.True(missing.Count == 0, "No text for: " + string.Join(", ", missing));
        // A prefix the code builds keys from and the expansions above do not know breaks here.
        Assert.All(Matches(Built), prefix => Assert.Contains(keys, k => k.StartsWith(prefix)));
        Assert.DoesNotContain(English.All(), e => string.IsNullOrWhiteSpace(e.Text));
    }

    [Fact]
    public void Each_format_text_takes_exactly_the_arguments_its_call_passes()
    {
        var checkedCalls = 0;
        var wrong = new List<string>();
        void Check(string file, string key, int arguments)
        {
            checkedCalls++;
            if (!Placeholders(English[key]).SequenceEqual(Enumerable.Range(0, arguments)))
                wrong.Add($"{file}: {key} gets {arguments} arguments: {English[key]}");
        }
        foreach (var (file, source) in Sources.Value)
        {
            foreach (Match call in Regex.Matches(source, @"\b(?:string\.Format|OperationProgress\.Text)\("))
            {
                var args = Arguments(source, call.Index + call.Length - 1);
                var first = args[0].Trim();
                var keys = !call.Value.StartsWith("string") ? Regex.Match(first, @"^""([^""]+)""$").Groups.Values.Skip(1).Select(g => g.Value)
                    : Regex.Match(first, "^" + Lookup + "$").Groups.Values.Skip(1).Select(g => g.Value)
                        .Concat(Regex.IsMatch(first, "^" + Choice + "$") ? Branches(first) : [])
                        // A built key: every expansion of its prefix; the protection line ignores the empty argument it gets.
                        .Concat(Regex.Match(first, "^" + Built).Groups[1] is { Success: true } built
                            ? Keys.Value.Where(k => k.StartsWith(built.Value) && k != "health.issue.protectionoff") : []);
                foreach (var key in keys.Where(k => k.Length > 0)) Check(file, key, args.Count - 1);
            }
            // Advice lines (UpgradeAdvice, AdviceReason): component, key, confidence or ratio, then the key's arguments.
            foreach (Match line in Regex.Matches(source, @"\bnew(?:\s+\w+)?\((?=\s*Component\.)"))
            {
                var args = Arguments(source, line.Index + line.Length - 1);
                foreach (Match key in Regex.Matches(args[1], @"""([^""]+)""")) Check(file, key.Groups[1].Value, args.Count - 3);
            }
        }
        Assert.True(checkedCalls > 200);
        Assert.True(wrong.Count == 0, string.Join("\n", wrong));
    }

    [Fact]
    public void A_lookup_takes_the_language_then_English_then_the_key_itself()
    {
        var table = new Dictionary<string, Dictionary<string, string>>
        {
            ["both"] = new() { ["en"] = "Clean", ["de"] = "Bereinigen" },
            ["english"] = new() { ["en"] = "Drivers" },
            ["german"] = new() { ["de"] = "Nur deutsch" },
        };
        var strings = (Strings)typeof(Strings).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single()
            .Invoke([table, "de"]);
        Assert.Equal(("Bereinigen", "Drivers", "Nur deutsch", "missing"), (strings["both"], strings["english"], strings["german"], strings["missing"]));
        strings.Use("fr");
        Assert.Equal(("Clean", "german"), (strings["both"], strings["german"]));

        var unknown = Strings.Load("xx");
        Assert.Equal(("xx", English["nav.clean"], "no.such.key"), (unknown.Language, unknown["nav.clean"], unknown["no.such.key"]));
        Assert.Contains("en", unknown.AvailableLanguages);
    }

    /// <summary>The top-level arguments of the call whose '(' is at <paramref name="open"/>; literals are skipped whole.</summary>
    private static List<string> Arguments(string s, int open)
    {
        var args = new List<string>();
        int depth = 0, start = open + 1;
        for (var i = open; i < s.Length; i++)
        {
            var c = s[i];
            if (c is '"' or '\'') i = SkipLiteral(s, i);
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && --depth == 0) { args.Add(s[start..i]); break; }
            else if (c == ',' && depth == 1) { args.Add(s[start..i]); start = i + 1; }
        }
        return args;
    }

    /// <summary>Index of the closing quote of the string or char literal opening at <paramref name="i"/>, holes of $"…{…}" included.</summary>
    private static int SkipLiteral(string s, int i)
    {
        var quote = s[i];
        var prefix = s[Math.Max(0, i - 2)..i];
        bool verbatim = prefix.EndsWith('@') || prefix == "@$", interpolated = prefix.EndsWith('$') || prefix == "$@";
        for (i++; i < s.Length; i++)
        {
            if (s[i] == '\\' && !verbatim) i++;
            else if (s[i] == quote && verbatim && i + 1 < s.Length && s[i + 1] == quote) i++;
            else if (s[i] == quote) return i;
            else if (interpolated && s[i] == '{' && s[i + 1] == '{') i++;
            else if (interpolated && s[i] == '{')
                for (var depth = 0; i < s.Length; i++)
                {
                    if (s[i] is '"' or '\'') i = SkipLiteral(s, i);
                    else if (s[i] == '{') depth++;
                    else if (s[i] == '}' && --depth == 0) break;
                }
        }
        return i;
    }
}
