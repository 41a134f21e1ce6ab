/*
 * Scans the task XML files under the Tasks folder and flags third-party tasks whose every action
 * runs a program file that no longer exists. Remove copies each flagged definition into a backup
 * folder named by a new id, then deletes the task through schtasks. After each task it rewrites a
 * manifest that pairs task names with their copies. Restore reads that manifest by the same id,
 * which the history entry stores as its undo parameter, and recreates each task. The file check,
 * delete and create steps can be swapped out through optional parameters.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Xml.Linq;
using CalvaVo.Core.History;

namespace CalvaVo.Core.Programs;

/// <summary>A task found to belong to a specific removed program.</summary>
public sealed record GhostTask(string Path, string Command);

/// <summary>Finds and removes scheduled tasks left behind by uninstalled
/// third-party programs. Native Windows tasks are never matched: only tasks
/// that carry their own executable action and whose program is gone.</summary>
public static class GhostTasks
{
    public static string TasksRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                                    "Tasks");

    /// <summary>Third-party tasks whose command no longer exists.</summary>
    public static IReadOnlyList<GhostTask> Find(string? root = null,
                                                Func<string, bool>? exists = null)
    {
        root ??= TasksRoot;
        exists ??= File.Exists;
        var ghosts = new List<GhostTask>();
        if (!Directory.Exists(root)) return ghosts;
        List<string> entries;
        try
        {
            entries = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList();
        }
        catch
        {
            return ghosts;
        }

        foreach (var entry in entries)
        {
            // Turns the file path into task-name form, so root\Vendor\Updater becomes
            // \Vendor\Updater; Remove later joins this back onto root, and schtasks /tn takes it
            // as is.
            var relative = "\\" + Path.GetRelativePath(root, entry).Replace('/', '\\');
            if (relative.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase)) continue;

            try
            {
                var doc = XDocument.Load(entry);
                var actions = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Actions");
                if (actions is null) continue;
                var execs = actions.Elements().ToList();
                // A task with any non-Exec action is skipped, so a task is flagged only when every
                // one of its actions runs a program.
                if (execs.Count == 0 || execs.Any(a => a.Name.LocalName != "Exec")) continue; // not a plain program run
                var commands = execs
                    .Select(a => Command(a.Elements().FirstOrDefault(e => e.Name.LocalName == "Command")?.Value)).ToList();
                // Every command must be resolvable and every one missing; a single existing
                // command keeps the task. Only the first command is reported.
                if (commands.Any(c => c is null) || commands.Any(c => exists(c!))) continue; // unreadable or intact
                ghosts.Add(new GhostTask(relative, commands[0]!));
            }
            catch
            {
                // unreadable task file: never safe to remove
            }
        }
        return ghosts;
    }

    /// <summary>The absolute, drive-rooted executable of a task action, or null
    /// when it is relative or environment-dependent. Only those get the
    /// removed-program confidence rule.</summary>
    internal static string? Command(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var command = raw.Trim().Trim('"');
        // Commands with environment variables, UNC paths or relative names get null, which makes
        // Find skip the whole task.
        if (command.Contains('%') || command.StartsWith(@"\\") || !Path.IsPathFullyQualified(command)) return null;
        var drive = Path.GetPathRoot(command);
        // A root that is not present, such as a D:\ that is not currently mounted, also gives
        // null, so programs on that drive are never counted as gone.
        if (drive is null || drive.Length == 0 || !Directory.Exists(drive)) return null;
        return command;
    }

    /// <summary>Deletes the tasks after saving each definition. Returns (id, removed).</summary>
    public static (string Id, int Removed) Remove(IEnumerable<GhostTask> tasks, string? root = null,
        string? backupRoot = null, Func<string, bool>? delete = null, bool record = true)
    {
        root ??= TasksRoot;
        delete ??= name => Schtasks("/delete", "/tn", name, "/f");
        // The timestamp plus six hex characters of a new Guid keeps two runs within the same
        // second in separate backup folders.
        var id = "tasks-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
        var dir = Path.Combine(backupRoot ?? DeepUninstall.BackupRoot, id);
        Directory.CreateDirectory(dir);
        var saved = new List<Saved>();
        foreach (var task in tasks)
        {
            var source = Path.Combine(root, task.Path.TrimStart('\\'));
            // Copies are numbered by saved.Count, so a failed task's file name is reused by the
            // next task; the overwrite flag on File.Copy allows this.
            var copy = Path.Combine(dir, $"{saved.Count}.xml");
            try
            {
                // If the delete fails, the copy is removed again, so the manifest lists only tasks
                // that were actually deleted.
                File.Copy(source, copy, true);        // pristine definition first
                if (delete(task.Path)) saved.Add(new Saved(task.Path, copy));
                else File.Delete(copy);
            }
            catch { }
            // The manifest is rewritten after every task, so it matches the tasks deleted so far.
            File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(saved)); // maps id → tasks
        }
        if (record && saved.Count > 0)
            ActionHistory.Note(HistoryKind.Uninstall,
                $"Ghost tasks: {saved.Count} scheduled tasks of removed programs deleted",
                true, Reversibility.Yes, "History → Undo registers every task again.",
                notes: saved.Select(s => s.Path),
                undoParameters: new Dictionary<string, string> { ["action"] = "ghosttasks.restore", ["id"] = id });
        return (id, saved.Count);
    }

    public static bool Restore(string id, string? backupRoot = null,
                               Func<string, string, bool>? create = null)
    {
        create ??= (name, xml) => Schtasks("/create", "/tn", name, "/xml", xml, "/f");
        var manifest = Path.Combine(backupRoot ?? DeepUninstall.BackupRoot, id, "manifest.json");
        if (!File.Exists(manifest)) return false;
        var saved = JsonSerializer.Deserialize<List<Saved>>(File.ReadAllText(manifest)) ?? [];
        // Count runs create for every entry, so one failure does not stop later tasks. The result
        // is true only if all of them succeed, and also when the manifest is empty.
        return saved.Count(s => File.Exists(s.File) && create(s.Path, s.File)) == saved.Count;
    }

    private static bool Schtasks(params string[] arguments)
    {
        var psi = new ProcessStartInfo("schtasks.exe")
            { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);
        using var process = Process.Start(psi);
        if (process is null) return false;
        // Standard output is drained before waiting, so a full pipe cannot block the child. A
        // timeout after 30 seconds counts as failure.
        process.StandardOutput.ReadToEnd();
        return process.WaitForExit(30000) && process.ExitCode == 0;
    }

    /// <summary>
    /// One manifest entry: the task name and the path of its saved XML copy.
    /// </summary>
    private sealed record Saved(string Path, string File);
}
