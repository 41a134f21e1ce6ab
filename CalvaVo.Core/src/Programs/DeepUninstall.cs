using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using CalvaVo.Core.Execution;

namespace CalvaVo.Core.Programs;

/// <summary>
/// Deep Uninstall. Runs a program's uninstaller, then looks for what it left behind: folders under
/// Program Files, ProgramData, Roaming and Local whose names belong to this program only, and its
/// registry keys. Nothing is removed automatically: what is found is listed first, and what is
/// approved is moved into a restorable backup (keys exported before they are deleted) and recorded
/// in the history.
/// </summary>
public static class DeepUninstall
{
    /// <summary>
    /// A name is specific when it has at least four characters once trimmed, is not in Generic, and
    /// would form exactly one path segment (no separators or invalid characters). For example,
    /// "Zip" and "Adobe" fail, and "A/B" fails as well.
    /// </summary>
    internal static bool Specific(string name) => !string.IsNullOrWhiteSpace(name)
        && name.Trim().Length >= 4
        && !Generic.Contains(name.Trim())
        && name.IndexOfAny([.. Path.GetInvalidFileNameChars(), '\\', '/']) < 0;

    /// <summary>Deep Uninstall's backups' folder, under ProgramData rather than %TEMP% so temp
    /// cleaning doesn't remove it.</summary>
    public static string BackupRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "CalvaVo", "uninstall-backup");

    /// <summary>Starts the program's uninstaller and waits, within the timeout, for it to exit and
    /// for the program's uninstall key to disappear. True when that key is gone or was never found;
    /// false when there is no uninstall command or the key still exists at the end.</summary>
    public static async Task<bool> UninstallAndWait(InstalledProgram program, TimeSpan timeout)
    {
        OperationProgress.Opaque(OperationProgress.Text("progress.message.program-uninstaller"),
            program.Name + OperationProgress.Text("progress.message.the-publisher-does-not-report-progress-here"));
        string? command = InstalledPrograms.Command(program);
        if (command == null)
        {
            return false;
        }

        (string exe, string arguments) = InstalledPrograms.Split(command);
        // UseShellExecute lets the command run through the shell, including elevation prompts from
        // the uninstaller itself.
        ProcessStartInfo start = new(exe, arguments) { UseShellExecute = true };
        using Process? process = Process.Start(start);
        CalvaVo.Core.History.ActionHistory.Note(CalvaVo.Core.History.HistoryKind.Uninstall,
            $"Uninstaller started (Deep Uninstall): {program.Name}", process != null, CalvaVo.Core.History.Reversibility.No,
            "Reinstall the program from its publisher.", new[] { "command: " + command }, null, null, null);

        // With an empty name, FindKeys yields only the program's own uninstall key: once the
        // uninstaller has removed it, the program is off the list.
        InstalledProgram bareName = new() { Name = "", RegistryKey = program.RegistryKey };
        // Looked up before the wait so the path is known while the uninstaller may still be
        // deleting it; null here means no such key was ever found, which later counts as success.
        string? ourKey = FindKeys(bareName, _ => true).FirstOrDefault()?.Path;
        // Absolute deadline covering both the process wait and the polling below, so the total
        // never runs past one timeout from here.
        DateTime deadline = DateTime.UtcNow + timeout;
        if (process != null)
        {
            try
            {
                using CancellationTokenSource wait = new(timeout);
                // The wait is bounded by the timeout; the process is left running, not killed,
                // when time runs out.
                await process.WaitForExitAsync(wait.Token);
            }
            catch (OperationCanceledException)
            {
                // it ran out of time — we judge by what it left
            }
        }

        // Some uninstallers hand off to a child process and exit early, so the key is polled until
        // the deadline rather than judged the moment the process exits.
        while (DateTime.UtcNow < deadline)
        {
            if (ourKey == null || !KeyExists(ourKey))
            {
                return true; // the uninstaller deleted its own key — the program is off the lists
            }
            await Task.Delay(1500);
        }

        // One last look after the deadline, so a key removed during the final delay still counts.
        return ourKey == null || !KeyExists(ourKey);
    }

    /// <summary>The roots of folder judging: Program Files (64- and 32-bit), ProgramData, Roaming,
    /// Local — machine and user seen from the same account's point of view.</summary>
    public static IReadOnlyList<string> Roots() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    }.Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Names too common to belong to one program: never matched as a program or publisher
    /// name, and never a leftover folder.</summary>
    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Windows", "Common Files", "Google", "Intel", "AMD", "NVIDIA", "Adobe", "Apple", "Mozilla",
        "Packages", "Temp", "Programs", "Program Files", "Microsoft Corporation", "Default", "Users", "Public",
    };

    /// <summary>Registry names under Software that belong to Windows or to many programs: never
    /// taken as a program's or publisher's key.</summary>
    private static readonly HashSet<string> RegistryReserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "Classes", "Clients", "Policies", "RegisteredApplications", "WOW6432Node", "ODBC", "Setup", "Description",
        "AppDataLow", "Partner", "DefaultUserEnvironment", "Khronos",
    };

    /// <summary>Folder candidates: the install location, and under each root the program's name and
    /// publisher\name when those names are specific. A candidate counts only if it exists, lies under
    /// a root without being one, is deletable, has no common name and holds no path in use.</summary>
    public static IReadOnlyList<Leftover> FindFolders(InstalledProgram program,
        IReadOnlyList<string> roots, IEnumerable<string>? inUse = null)
    {
        // Paths still in use (running executables), normalized: a folder holding one, or held by
        // one, is left out of this pass — neither listed nor deleted.
        List<string> claimed = (inUse ?? []).Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => { try { return PathSafety.Normalize(u.Trim().Trim('"')); } catch { return ""; } })
            .Where(u => u.Length > 0).ToList();
        PathSafety guard = new(roots);
        List<string> candidates = [];
        if (!string.IsNullOrWhiteSpace(program.InstallLocation))
        {
            candidates.Add(program.InstallLocation.Trim().Trim('"'));
        }
        if (Specific(program.Name))
        {
            foreach (string root in roots)
            {
                candidates.Add(Path.Combine(root, program.Name.Trim()));
                if (Specific(program.Publisher))
                {
                    candidates.Add(Path.Combine(root, program.Publisher!.Trim(), program.Name.Trim()));
                }
            }
        }

        List<Leftover> found = [];
        // Candidates in normalized form, each only once.
        List<string> direct = candidates.Select(PathSafety.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        int checkedCount = 0;
        foreach (string path in direct)
        {
            OperationProgress.Report(OperationProgress.Text("progress.message.leftover-folder-candidates"), checkedCount++, direct.Count, path, true);
            // Skipped: missing folders, a root itself, anything outside the roots, anything
            // PathSafety refuses, generic names, folders tied to a path in use, and folders inside
            // one already found.
            if (!Directory.Exists(path) || roots.Any(r => string.Equals(PathSafety.Normalize(r), path, StringComparison.OrdinalIgnoreCase))
                || !roots.Any(r => PathSafety.IsUnder(path, r)) || !guard.IsDeletable(path, out _) || Generic.Contains(Path.GetFileName(path))
                || claimed.Any(u => PathSafety.IsUnder(u, path) || PathSafety.IsUnder(path, u)) || found.Any(f => PathSafety.IsUnder(path, f.Path)))
            {
                continue;
            }
            // A folder already found inside this one is replaced by it, so no bytes are counted
            // (or backed up) twice.
            found.RemoveAll(f => PathSafety.IsUnder(f.Path, path));
            // The size is taken now, before any move, for display only.
            found.Add(new Leftover(LeftoverKind.Folder, path, FolderBytes(path)));
        }

        OperationProgress.Report(OperationProgress.Text("progress.message.leftover-folder-candidates"), direct.Count, direct.Count, OperationProgress.Text("progress.message.0-leftovers-found", found.Count), true);
        return found;
    }

    private static long FolderBytes(string path)
    {
        try
        {
            // Counts every file in the tree; one unreadable subfolder makes the whole size 0
            // rather than a partial total.
            return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch
        {
            // something on the way couldn't be read
            return 0;
        }
    }

    /// <summary>Registry keys: Software\Name and Software\Publisher\Name under HKCU, HKLM and HKLM's
    /// 32-bit view — never a reserved name — plus the program's own uninstall key; only the ones
    /// that exist.</summary>
    public static IReadOnlyList<Leftover> FindKeys(InstalledProgram program, Func<string, bool>? exists = null)
    {
        exists ??= KeyExists;
        List<string> candidates = [];
        if (Specific(program.Name) && !RegistryReserved.Contains(program.Name.Trim()))
        {
            foreach (string root in new[] { @"HKEY_CURRENT_USER\Software", @"HKEY_LOCAL_MACHINE\SOFTWARE", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node" })
            {
                candidates.Add(root + @"\" + program.Name.Trim());
                if (Specific(program.Publisher) && !RegistryReserved.Contains(program.Publisher!.Trim()))
                {
                    candidates.Add($@"{root}\{program.Publisher.Trim()}\{program.Name.Trim()}");
                }
            }
        }

        if (program.RegistryKey.Length > 0)
        {
            // The stored key uses .NET hive names ("LocalMachine\…"); reg.exe and Split expect
            // "HKEY_LOCAL_MACHINE\…". For example, "CurrentUser\Software\X" becomes
            // "HKEY_CURRENT_USER\Software\X".
            candidates.Add(program.RegistryKey.Replace(@"LocalMachine\", @"HKEY_"  + @"LOCAL_MACHINE\").Replace(@"CurrentUser\", @"HKEY_" + @"CURRENT_USER\"));
        }

        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(exists).Select(k => new Leftover(LeftoverKind.RegistryKey, k, 0)).ToList();
    }

    private static (RegistryKey Root, string SubKey)? Split(string key)
    {
        int i = key.IndexOf('\\');
        if (i < 0)
        {
            return null;
        }

        // Only HKCU and HKLM are recognised, both opened in the 64-bit view so a WOW6432Node path
        // is addressed literally rather than redirected again.
        RegistryKey? root = key[..i] switch
        {
            "HKEY_CURRENT_USER" => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64),
            "HKEY_LOCAL_MACHINE" => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
            _ => null,
        };
        return root == null ? null : (root, key[(i + 1)..]);
    }

    private static bool KeyExists(string key)
    {
        try
        {
            (RegistryKey Root, string SubKey)? split = Split(key);
            if (split == null)
            {
                return false;
            }

            using RegistryKey root = split.Value.Root;
            using RegistryKey? node = root.OpenSubKey(split.Value.SubKey);
            return node != null;
        }
        catch
        {
            return false; // access denied = rather not
        }
    }

    private static bool Reg(string arguments)
    {
        ProcessStartInfo start = new("reg.exe", arguments) { CreateNoWindow = true, UseShellExecute = false };
        using Process? process = Process.Start(start);
        // The wait is capped at 30 seconds; a reg.exe still running after that counts as a
        // failure, not a success.
        _ = process!.WaitForExit(30_000);
        return process.HasExited && process.ExitCode == 0;
    }

    /// <summary>A key goes into the backup by exporting: a .reg file (readable, importable), then
    /// the key off. Exporting failed = the key stays — deleting without a backup isn't done.</summary>
    private static bool ExportAndDelete(string key, string file)
    {
        // The key and file are wrapped in quotes on the reg.exe command line, so a quote inside
        // either would split the arguments; such input is refused.
        if (key.Contains('"') || file.Contains('"'))
        {
            return false;
        }

        // The export has to report success and leave a file behind before anything is deleted; a
        // key with no .reg copy is never removed.
        if (!Reg($"export \"{key}\" \"{file}\" /y") || !File.Exists(file))
        {
            return false;
        }

        (RegistryKey Root, string SubKey)? split = Split(key);
        if (split == null)
        {
            return false;
        }

        using RegistryKey parent = split.Value.Root;
        // With false, an already missing subkey raises no error, so a key gone between export and
        // delete still counts as done.
        parent.DeleteSubKeyTree(split.Value.SubKey, false);
        return true;
    }

    /// <summary>Puts the approved leftover folders into a backup batch (first moving, then — via the
    /// manifest — restorable), registry keys through export-and-delete. Returns the backup's id,
    /// restorable with <see cref="Restore"/>. Nothing is deleted outright.</summary>
    public static (string? BackupId, int Done) RemoveLeftovers(string program, IEnumerable<Leftover> chosen, string? backupRoot = null, bool record = true)
    {
        // A timestamp keeps backups in time order, and six hex characters of a GUID keep two runs
        // in the same second apart.
        string id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
        string dir = Path.Combine(backupRoot ?? BackupRoot, id);
        _ = Directory.CreateDirectory(dir);
        List<(string Original, string Backup)> folders = [];
        List<(string Key, string File)> keys = [];

        int index = 0;
        List<Leftover> approved = [.. chosen];
        foreach (Leftover folder in approved.Where(l => l.Kind == LeftoverKind.Folder))
        {
            OperationProgress.Report(OperationProgress.Text("progress.message.approved-leftovers"), index, approved.Count, OperationProgress.Text("progress.message.backing-up") + folder.Path, true);
            // index is shared by folders and keys, so every backup entry gets its own name:
            // folders become "0", "1", …, and keys continue as "key2.reg", ….
            string target = Path.Combine(dir, index++.ToString());
            try
            {
                // Each move is written to the manifest as soon as it succeeds: a later failure
                // still leaves an undo record covering what has left the disk.
                MoveDirectory(folder.Path, target);
                folders.Add((folder.Path, target));
                Save(dir, new BackupManifest(id, program, folders, keys));
            }
            catch
            {
                // this one kept its bytes — the next candidate still moves
            }
        }

        // Folders go first and keys after, so progress counts across both kinds up to
        // approved.Count.
        foreach (Leftover key in approved.Where(l => l.Kind == LeftoverKind.RegistryKey))
        {
            OperationProgress.Report(OperationProgress.Text("progress.message.approved-leftovers"), index, approved.Count, OperationProgress.Text("progress.message.exporting") + key.Path, true);
            string file = Path.Combine(dir, "key" + index++ + ".reg");
            try
            {
                if (ExportAndDelete(key.Path, file))
                {
                    keys.Add((key.Path, file));
                    Save(dir, new BackupManifest(id, program, folders, keys));
                }
            }
            catch
            {
                // kept as-is
            }
        }

        // Saved again even when nothing moved, so every backup folder holds a manifest and Restore
        // can read it.
        Save(dir, new BackupManifest(id, program, folders, keys));
        if (record)
        {
            CalvaVo.Core.History.ActionHistory.Note(CalvaVo.Core.History.HistoryKind.Uninstall,
                $"Deep Uninstall: {folders.Count} leftover folders and {keys.Count} registry keys of {program} removed",
                true, CalvaVo.Core.History.Reversibility.Yes, "History → Undo puts every folder and key back.",
                folders.Select(m => m.Original).Concat(keys.Select(k => k.Key)), null, null, new Dictionary<string, string> { ["action"] = "leftovers.restore", ["id"] = id });
        }

        // Counts only what actually left the disk or registry; failed items are not included.
        return (id, folders.Count + keys.Count);
    }

    /// <summary>Puts a backup back: folders where nothing has taken their place (if something has,
    /// that's too risky — left as they are), keys import back. If everything went back, the backup
    /// is deleted.</summary>
    public static bool Restore(string id, string? backupRoot = null)
    {
        string dir = Path.Combine(backupRoot ?? BackupRoot, id);
        BackupManifest? manifest = Load(dir);
        if (manifest == null)
        {
            return false;
        }

        bool all = true;
        foreach ((string original, string backup) in manifest.Folders)
        {
            try
            {
                // If a folder has reappeared at the original path, for example after a reinstall,
                // the backup is not merged into it; it stays where it is and the restore reports
                // incomplete.
                if (Directory.Exists(original))
                {
                    all = false; // something else is in its place now — don't overwrite
                    continue;
                }

                // The parent may have been removed after the backup was taken, so it is recreated
                // before the move.
                _ = Directory.CreateDirectory(Path.GetDirectoryName(original)!);
                MoveDirectory(backup, original);
            }
            catch
            {
                all = false;
            }
        }

        // Manifests saved without keys come back with Keys null, which is treated as no keys.
        foreach ((string _, string file) in manifest.Keys ?? [])
        {
            try
            {
                all &= !file.Contains('"') && Reg("import \"" + file + "\"");
            }
            catch
            {
                all = false;
            }
        }

        // The backup is deleted only when every item went back; after a partial restore it stays,
        // so nothing that failed is lost.
        if (all)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch
            {
            }
        }

        return all;
    }

    /// <summary>
    /// IncludeFields is needed because value tuples store Item1/Item2 as fields, not properties;
    /// without it the folder and key pairs would serialise empty. Their names are not kept, so they
    /// come back as Item1/Item2 by position.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };

    /// <summary>A backup manifest: what was moved where, so it can be put back on Undo. Lives inside
    /// the backup folder as manifest.json.</summary>
    public sealed record BackupManifest(string Id, string Program, List<(string Original, string Backup)> Folders, List<(string Key, string RegFile)>? Keys = null);

    private static void Save(string dir, BackupManifest manifest) => File.WriteAllText(
        Path.Combine(dir, "manifest.json"), System.Text.Json.JsonSerializer.Serialize(manifest, Json));

    private static BackupManifest? Load(string dir)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(Path.Combine(dir, "manifest.json")), Json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Cross-volume folder move: there is no directory move across drives — copy then remove.</summary>
    private static void MoveDirectory(string from, string to)
    {
        // The same drive root means Directory.Move can rename in place; otherwise it throws, so
        // the contents are copied and the source deleted.
        if (string.Equals(Path.GetPathRoot(from), Path.GetPathRoot(to), StringComparison.OrdinalIgnoreCase))
        {
            Directory.Move(from, to);
            return;
        }

        // Every subdirectory is created first, including empty ones, so the copy keeps the full
        // tree shape.
        foreach (string dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
        {
            _ = Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        }

        _ = Directory.CreateDirectory(to);
        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            // There is no overwrite: the target is a fresh backup slot or an original path just
            // checked as absent, so an existing file throws instead of being replaced.
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)));
        }

        // The source is deleted only after every file has copied; a failed copy throws before
        // this, so the source stays whole. A delete that stops partway, on a locked or read-only
        // file, first copies what it removed back from the copy, so the source is whole then too.
        try
        {
            Directory.Delete(from, true);
        }
        catch
        {
            foreach (string file in Directory.EnumerateFiles(to, "*", SearchOption.AllDirectories))
            {
                string back = Path.Combine(from, Path.GetRelativePath(to, file));
                _ = Directory.CreateDirectory(Path.GetDirectoryName(back)!);
                if (!File.Exists(back))
                {
                    File.Copy(file, back);
                }
            }

            throw;
        }
    }
}
