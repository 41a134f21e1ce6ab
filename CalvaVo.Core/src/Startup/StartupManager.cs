using System.Buffers.Binary;
using System.Diagnostics;
using Microsoft.Win32;
using CalvaVo.Core.History;
using CalvaVo.Core.Programs;

namespace CalvaVo.Core.Startup;

/// <summary>
/// The programs that start at sign-in, from the places StartupSource names, and switching one on
/// or off the way Windows itself records it: a binary value under Explorer\StartupApproved whose
/// first byte is even (02) when enabled and odd (03) when disabled, followed by the time it was
/// switched off. The entry itself is never removed.
/// </summary>
public static class StartupManager
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>Every entry of the Run keys and Startup folders; what can't be read is left out.</summary>
    public static IReadOnlyList<StartupEntry> Read() => Read(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), ReadApproval);

    internal static IReadOnlyList<StartupEntry> Read(string userFolder, string commonFolder,
        Func<StartupSource, string, byte[]?> approval)
    {
        var entries = new List<StartupEntry>();
        foreach (var source in new[] { StartupSource.RegistryUser, StartupSource.RegistryMachine, StartupSource.RegistryMachine32 })
            foreach (var (name, command) in RunValues(source))
                entries.Add(Entry(source, name, name, command, Environment.ExpandEnvironmentVariables(InstalledPrograms.Split(command).Exe), approval));
        foreach (var (source, folder) in new[] { (StartupSource.FolderUser, userFolder), (StartupSource.FolderCommon, commonFolder) })
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            string[] files;
            try { files = Directory.GetFiles(folder); }
            catch { continue; }
            foreach (var file in files.Order(StringComparer.OrdinalIgnoreCase))
            {
                var fileName = Path.GetFileName(file);
                // Every Startup folder holds a hidden desktop.ini that starts nothing.
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                // A shortcut's target isn't read here, so it has no executable of its own.
                var exe = Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase) ? null : file;
                entries.Add(Entry(source, fileName, Path.GetFileNameWithoutExtension(file), file, exe, approval));
            }
        }
        return entries;
    }

    private static StartupEntry Entry(StartupSource source, string valueName, string name, string command,
        string? exe, Func<StartupSource, string, byte[]?> approval)
    {
        string publisher = "";
        long bytes = 0;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (exe is not null && File.Exists(exe))
        {
            try
            {
                bytes = new FileInfo(exe).Length;
                publisher = FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim() ?? "";
            }
            catch
            {
                // unreadable: no size or publisher
            }
        }
        byte[]? state = null;
        try { state = approval(source, valueName); } catch { }
        return new StartupEntry
        {
            Source = source,
            ValueName = valueName,
            Name = name,
            Command = command,
            Publisher = publisher,
            ExecutableBytes = bytes,
            // No StartupApproved value means Windows starts it.
            IsEnabled = state is not { Length: > 0 } || (state[0] & 1) == 0,
            IsProtected = exe is not null && windows.Length > 0 && Path.IsPathFullyQualified(exe)
                && Path.GetFullPath(exe).StartsWith(Path.TrimEndingDirectorySeparator(windows) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>Switches an entry on or off; false when Windows refused the change. Recorded in the history.</summary>
    public static bool SetEnabled(StartupEntry entry, bool enabled)
    {
        var ok = SetEnabled(entry, enabled, WriteApproval);
        ActionHistory.Note(HistoryKind.StartupChange, $"Startup entry switched {(enabled ? "on" : "off")}: {entry.Name}", ok,
            Reversibility.Yes, $"Switch it {(enabled ? "off" : "on")} again on the Startup page.", new[] { entry.SourceLabel + ": " + entry.Command });
        return ok;
    }

    internal static bool SetEnabled(StartupEntry entry, bool enabled, Func<StartupSource, string, byte[], bool> write)
    {
        if (entry.IsProtected) return false;
        var value = new byte[12];
        value[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled) BinaryPrimitives.WriteInt64LittleEndian(value.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
        bool ok;
        try { ok = write(entry.Source, entry.ValueName, value); }
        catch { ok = false; }
        if (ok) entry.IsEnabled = enabled;
        return ok;
    }

    /// <summary>The hive and key of a source's Run values, or of its StartupApproved values.</summary>
    private static (RegistryHive Hive, string Path) Place(StartupSource source, bool approved) => source switch
    {
        StartupSource.RegistryUser => (RegistryHive.CurrentUser, approved ? ApprovedPath + "Run" : RunPath),
        StartupSource.RegistryMachine => (RegistryHive.LocalMachine, approved ? ApprovedPath + "Run" : RunPath),
        StartupSource.RegistryMachine32 => (RegistryHive.LocalMachine, approved ? ApprovedPath + "Run32" : RunPath.Replace(@"Software\", @"Software\WOW6432Node\")),
        StartupSource.FolderUser => (RegistryHive.CurrentUser, ApprovedPath + "StartupFolder"),
        _ => (RegistryHive.LocalMachine, ApprovedPath + "StartupFolder"),
    };

    private static List<(string Name, string Command)> RunValues(StartupSource source)
    {
        var values = new List<(string, string)>();
        if (!OperatingSystem.IsWindows()) return values;
        try
        {
            var (hive, path) = Place(source, approved: false);
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(path);
            foreach (var name in key?.GetValueNames() ?? [])
                if (name.Length > 0 && key!.GetValue(name) is string command && command.Trim().Length > 0)
                    values.Add((name, command.Trim()));
        }
        catch
        {
            // no access: this source adds nothing
        }
        return values;
    }

    private static byte[]? ReadApproval(StartupSource source, string valueName)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var (hive, path) = Place(source, approved: true);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(path);
        return key?.GetValue(valueName) as byte[];
    }

    private static bool WriteApproval(StartupSource source, string valueName, byte[] value)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var (hive, path) = Place(source, approved: true);
        // The machine's values need administrator rights; without them this throws and the change is refused.
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.CreateSubKey(path, writable: true);
        key.SetValue(valueName, value, RegistryValueKind.Binary);
        return true;
    }
}
