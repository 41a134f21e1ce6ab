using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using CalvaVo.Core.History;

namespace CalvaVo.Core.Programs;

/// <summary>
/// The programs Windows lists as installed: the Uninstall keys of the machine (64- and 32-bit) and
/// of the user. Updates, system components and entries without a name are left out.
/// </summary>
public static class InstalledPrograms
{
    private static readonly (RegistryHive Hive, string Path)[] Keys =
    [
        (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
    ];

    /// <summary>Every listed program, by name; one entry where several keys list the same name and
    /// version. Empty where there is no registry.</summary>
    public static IReadOnlyList<InstalledProgram> Read()
    {
        var programs = new List<InstalledProgram>();
        if (!OperatingSystem.IsWindows()) return programs;
        foreach (var (hive, path) in Keys)
        {
            try
            {
                // The 64-bit view addresses the WOW6432Node path literally, as DeepUninstall does.
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var uninstall = root.OpenSubKey(path);
                if (uninstall is null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    try
                    {
                        using var key = uninstall.OpenSubKey(name);
                        if (key is not null && FromKey(key, name, $@"{hive}\{path}\{name}") is { } program)
                            programs.Add(program);
                    }
                    catch
                    {
                        // an unreadable key is left off the list
                    }
                }
            }
            catch
            {
                // no access to this hive: the others still count
            }
        }
        return programs.GroupBy(p => (p.Name.ToUpperInvariant(), p.Version))
            .Select(g => g.First())
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static InstalledProgram? FromKey(RegistryKey key, string keyName, string fullName)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var name = (key.GetValue("DisplayName") as string)?.Trim();
        // Components, updates and patches belong to another entry and are not uninstalled on their own.
        if (string.IsNullOrEmpty(name) || Number(key.GetValue("SystemComponent")) == 1
            || !string.IsNullOrEmpty(key.GetValue("ParentKeyName") as string)
            || key.GetValue("ReleaseType") is string release && (release.Contains("Update", StringComparison.OrdinalIgnoreCase) || release.Equals("Hotfix", StringComparison.OrdinalIgnoreCase)))
            return null;

        var command = (key.GetValue("UninstallString") as string)?.Trim();
        // Windows Installer's own UninstallString often opens the repair dialog (/I); /X removes.
        if (Number(key.GetValue("WindowsInstaller")) == 1 && Guid.TryParse(keyName, out _))
            command = "MsiExec.exe /X" + keyName;
        return new InstalledProgram
        {
            Name = name,
            Publisher = (key.GetValue("Publisher") as string)?.Trim(),
            Version = (key.GetValue("DisplayVersion") as string)?.Trim(),
            InstallLocation = (key.GetValue("InstallLocation") as string)?.Trim(),
            Installed = DateTime.TryParseExact(key.GetValue("InstallDate") as string, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
            EstimatedBytes = Math.Max(0, Number(key.GetValue("EstimatedSize"))) * 1024,
            RegistryKey = fullName,
            UninstallCommand = string.IsNullOrEmpty(command) ? null : command,
        };
    }

    private static long Number(object? value)
    {
        try { return value is null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture); } catch { return 0; }
    }

    /// <summary>The command that removes the program; null when it registered none.</summary>
    public static string? Command(InstalledProgram p) => p.UninstallCommand;

    /// <summary>
    /// A command line split into the program and its arguments: a quoted program up to its closing
    /// quote; an unquoted one up to the first ".exe" that ends a word (so a path with spaces stays
    /// whole); otherwise up to the first space.
    /// </summary>
    public static (string Exe, string Arguments) Split(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var close = command.IndexOf('"', 1);
            return close < 0 ? (command.Trim('"'), "") : (command[1..close], command[(close + 1)..].Trim());
        }
        for (var i = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); i >= 0;
             i = command.IndexOf(".exe", i + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = i + 4;
            if (end == command.Length || command[end] == ' ')
                return (command[..end], command[end..].Trim());
        }
        var space = command.IndexOf(' ');
        return space < 0 ? (command, "") : (command[..space], command[(space + 1)..].Trim());
    }

    /// <summary>Starts the program's own uninstaller and records it; false when it registered none or
    /// it could not be started.</summary>
    public static bool StartUninstall(InstalledProgram p)
    {
        var command = Command(p);
        if (command is null) return false;
        var (exe, arguments) = Split(command);
        bool started;
        try
        {
            // Through the shell, so the uninstaller can ask for elevation itself.
            using var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = true });
            started = process is not null;
        }
        catch
        {
            started = false;
        }
        ActionHistory.Note(HistoryKind.Uninstall, $"Uninstaller started: {p.Name}", started, Reversibility.No,
            "Reinstall the program from its publisher.", new[] { "command: " + command });
        return started;
    }
}
