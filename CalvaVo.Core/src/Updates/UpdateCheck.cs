using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Settings;

namespace CalvaVo.Core.Updates;

/// <summary>
/// Asks the vendor's feed which version is the latest. The feed is a small JSON document:
/// <c>{ "version": "1.4.0", "url": "...", "notes": { "en": "...", "de": "..." } }</c>.
/// Nothing is downloaded or installed here.
/// </summary>
public static class UpdateCheck
{
    /// <summary>The vendor's feed; the setting <see cref="AppSettings.UpdateFeed"/> points elsewhere.</summary>
    public const string DefaultFeed = "https://licence-server.example/calvavo/latest.json";

    /// <summary>The version of the running app (of the core when no app started the process).</summary>
    public static Version CurrentVersion { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(UpdateCheck).Assembly).GetName().Version ?? new Version(1, 0, 0);

    /// <summary>
    /// The latest release, with its notes in <paramref name="language"/> (English when the feed has none in
    /// it). Null when the feed names no readable version; a failed request throws.
    /// </summary>
    public static async Task<UpdateInfo?> LatestAsync(string? language = null, string? feed = null)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var json = JsonDocument.Parse(await http.GetStringAsync(feed ?? AppSettings.Load().UpdateFeed));
        var root = json.RootElement;
        if (!root.TryGetProperty("version", out var v) || v.ValueKind != JsonValueKind.String
            || !Version.TryParse(v.GetString(), out var version)) return null;

        string? notes = null;
        if (root.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.Object)
            foreach (var lang in new[] { language ?? Strings.FallbackLanguage, Strings.FallbackLanguage })
                if (notes == null && n.TryGetProperty(lang, out var text) && text.ValueKind == JsonValueKind.String)
                    notes = text.GetString();

        return new UpdateInfo(version, Text(root, "url"), notes);
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}

/// <summary>One release as the feed describes it.</summary>
public sealed record UpdateInfo(Version Version, string? Url, string? Notes)
{
    /// <summary>Missing parts count as 0, so 1.2 and 1.2.0.0 are the same version.</summary>
    public bool IsNewerThan(Version v) => Full(Version) > Full(v);

    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}

/// <summary>When the app asks the feed, and when it shows what it heard.</summary>
public static class UpdateNotice
{
    public static readonly TimeSpan CheckEvery = TimeSpan.FromDays(1);

    /// <summary>Due when never checked, a day after the last check, or when the last check lies in the future
    /// (a clock wound back).</summary>
    public static bool DueForCheck(DateTimeOffset? last, DateTimeOffset now) =>
        last is not { } was || was > now || now - was >= CheckEvery;

    /// <summary>Shown for a release newer than this one and not the one answered with "later".</summary>
    public static bool ShouldShow([NotNullWhen(true)] UpdateInfo? info, Version current, string? dismissed, DateTimeOffset now) =>
        info != null && info.IsNewerThan(current)
        && !(dismissed != null && Version.TryParse(dismissed, out var later) && !info.IsNewerThan(later));
}
