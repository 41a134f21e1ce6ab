using System.Text.Json;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Network;
using CalvaVo.Core.Updates;

namespace CalvaVo.Core.Settings;

/// <summary>The desktop app's own settings, kept per user in LocalApplicationData\CalvaVo\settings.json.</summary>
public sealed class AppSettings
{
    public string Language { get; set; } = Strings.SystemLanguage();
    public bool NotifyUpdates { get; set; } = true;
    public DateTimeOffset? LastUpdateCheck { get; set; }
    /// <summary>The version whose notice was answered with "later".</summary>
    public string? DismissedUpdate { get; set; }
    public DateTimeOffset? ProOfferDismissedUtc { get; set; }
    public bool ProFirstChoiceShown { get; set; }
    /// <summary>The Pro tools opened so far, by id.</summary>
    public List<string> ProTried { get; set; } = new();
    public bool RemindAnswered { get; set; }
    public WindowPlacement? Window { get; set; }
    /// <summary>Where the update check reads the latest version; the vendor's feed unless changed.</summary>
    public string UpdateFeed { get; set; } = UpdateCheck.DefaultFeed;
    /// <summary>The DNS servers the Net page measures; unset, the public ones (<see cref="NetworkTuner.PublicDns"/>).</summary>
    public List<DnsServer>? DnsServers { get; set; }

    private string _path = DefaultPath;

    private static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVo", "settings.json");

    /// <summary>A missing or unreadable file gives the defaults; <see cref="Save"/> writes back to the same path.</summary>
    public static AppSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        AppSettings settings;
        try
        {
            settings = File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new() : new();
        }
        catch { settings = new(); }
        settings._path = path;
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* Best effort, like the other settings files. */ }
    }
}
