using System.Text.Json;
using Microsoft.Win32;

namespace CalvaVo.Core.PerfLab;

/// <summary>
/// Local Steam and Epic library - no network and no keys: Steam keeps
/// installed games in appmanifest_*.acf next to its libraries (Steam reg +
/// libraryfolders.vdf), Epic in Manifests/*.item (JSON). Project principle:
/// observe locally, do not interfere with external services.
/// </summary>
public static class GameLibrary
{
    /// <summary>Appids of Steam utility packages that are not games; these are
    /// filtered out.</summary>
    private static readonly HashSet<string> SteamNotGames = ["228980", "1070560", "1391110", "1628350"];

    /// <summary>All installed games from both launchers; the media type of each
    /// drive root is filled in (SystemProfileReader.DiskMedia()).</summary>
    public static IReadOnlyList<InstalledGame> Find()
    {
        var games = new List<InstalledGame>();
        // Each launcher has its own catch, so a failure in one keeps the other's games, and a
        // missing launcher yields nothing instead of an error.
        try { games.AddRange(Steam()); } catch { /* no Steam - empty */ }
        try { games.AddRange(Epic()); } catch { /* no Epic - empty */ }
        var media = SystemProfileReader.DiskMedia();
        // Drives absent from the media map get a null DriveMedia; games of unknown size (0) sort
        // last.
        return [.. games.Select(g => g with
        {
            DriveMedia = media.TryGetValue(g.Drive, out var m) ? m : null
        }).OrderByDescending(g => g.SizeBytes)];
    }

    private static IEnumerable<InstalledGame> Steam()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        if (key?.GetValue("SteamPath") is not string root) yield break;
        var vdf = System.IO.Path.Combine(root.Replace('/', '\\'), "steamapps", "libraryfolders.vdf");
        // VDF escapes backslashes, so a stored "D:\\Games" is read back as D:\Games.
        var libraries = System.IO.File.Exists(vdf)
            ? SteamLibraries(System.IO.File.ReadAllText(vdf))
            : [];
        // Normalized the same way as the VDF paths so the case-insensitive Contains below can
        // match them.
        var rootDir = root.Replace('/', '\\');
        // The main install is added when the VDF is missing or omits it, so its own steamapps is
        // always scanned.
        if (!libraries.Contains(rootDir, StringComparer.OrdinalIgnoreCase)) libraries.Add(rootDir);
        foreach (var lib in libraries)
        {
            var steamapps = System.IO.Path.Combine(lib, "steamapps");
            if (!System.IO.Directory.Exists(steamapps)) continue;
            foreach (var acf in System.IO.Directory.EnumerateFiles(steamapps, "appmanifest_*.acf"))
            {
                var g = SteamManifest(System.IO.File.ReadAllText(acf), steamapps);
                if (g is not null) yield return g;
            }
        }
    }

    /// <summary>Libraries from libraryfolders.vdf (the "path" entries on disk).</summary>
    internal static List<string> SteamLibraries(string vdf)
        => [.. System.Text.RegularExpressions.Regex
            .Matches(vdf, "\"path\"\\s+\"([^\"]+)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value.Replace("\\\\", "\\"))
            .Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>One game from appmanifest_*.acf: appid/name/installdir/SizeOnDisk.
    /// Without a name it is not a game at all; Steamworks and Proton are never games.</summary>
    internal static InstalledGame? SteamManifest(string acf, string steamapps)
    {
        string? Field(string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(
                acf, "\"" + name + "\"\\s+\"([^\"]*)\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Only the first occurrence of a key counts.
            return m.Success ? m.Groups[1].Value : null;
        }
        var appid = Field("appid");
        var installdir = Field("installdir");
        var name = Field("name");
        if (appid is null || name is null || installdir is null) return null;
        if (SteamNotGames.Contains(appid)) return null;
        if (name.StartsWith("Steamworks", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase)) return null;
        // A missing or non-numeric SizeOnDisk leaves size at 0.
        long.TryParse(Field("SizeOnDisk"), out var size);
        return new InstalledGame(name, "Steam",
            System.IO.Path.Combine(steamapps, "common", installdir), size);
    }

    private static IEnumerable<InstalledGame> Epic()
    {
        var dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!System.IO.Directory.Exists(dir)) yield break;
        foreach (var item in System.IO.Directory.EnumerateFiles(dir, "*.item"))
        {
            InstalledGame? g = null;
            // Only malformed JSON skips a single file; any other exception ends the Epic scan and
            // is caught in Find.
            try { g = EpicManifest(System.IO.File.ReadAllText(item)); }
            catch (JsonException) { /* broken manifest - skip */ }
            if (g is not null) yield return g;
        }
    }

    /// <summary>One game from an Epic .item file (JSON): DisplayName/InstallLocation/
    /// InstallSize; if AppCategories is set, it must contain "games".</summary>
    internal static InstalledGame? EpicManifest(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string? Str(string n)
            => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        var name = Str("DisplayName");
        var loc = Str("InstallLocation");
        if (name is null || loc is null) return null;
        // An absent or non-array AppCategories counts as a game; when present, the match on
        // "games" is exact and case-sensitive.
        if (root.TryGetProperty("AppCategories", out var cats) &&
            cats.ValueKind == JsonValueKind.Array &&
            !cats.EnumerateArray().Any(c => c.GetString() == "games")) return null;
        // A missing or non-int64 InstallSize gives 0.
        long size = root.TryGetProperty("InstallSize", out var s) && s.TryGetInt64(out var sz) ? sz : 0;
        return new InstalledGame(name, "Epic Games", loc, size);
    }
}
