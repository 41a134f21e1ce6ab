/*
 * Reads and writes the shield settings as JSON in a fixed file under the machine-wide application
 * data folder. Load returns a default instance whenever the file is missing, unreadable or
 * malformed, or holds null.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CalvaVo.Core.Shield;

/// <summary>Shield settings, stored in ProgramData\CalvaVo\shield\shield.json.</summary>
public sealed class ShieldConfig
{
    public bool Enabled { get; set; } = true;
    public bool MayStopProcess { get; set; } = true;
    public bool MaySnapshot { get; set; } = true;
    public int CheckSeconds { get; set; } = 5;

    private static string Path =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CalvaVo", "shield", "shield.json");

    public static ShieldConfig Load()
    {
        try
        {
            if (!File.Exists(Path)) return new ShieldConfig();
            return JsonSerializer.Deserialize<ShieldConfig>(File.ReadAllText(Path)) ?? new ShieldConfig();
        }
        catch { return new ShieldConfig(); }
    }

    public void Save()
    {
        try
        {
            // File.WriteAllText does not create missing folders, so the shield folder must exist
            // before the first save.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* Best effort; the next run reads the defaults again. */ }
    }
}
