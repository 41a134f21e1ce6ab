/*
 * Guards the user's folders against mass encryption by comparing decoy files with their recorded
 * fingerprints and inspecting files that recently changed. Start places the decoys and attaches
 * watchers whose events only add paths to a shared set; a one-shot timer runs Check, which judges
 * under the main lock and then re-arms itself. Judge turns decoy verdicts, ransom-note and entropy
 * tests and rename waves into scored evidence, and journals an alarm only when some piece is new.
 * Depending on the config, an alarm can then kill the processes holding the files, found through
 * Restart Manager, and request one WMI shadow copy per start.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using CalvaVo.Core.History;

namespace CalvaVo.Core.Shield;

/// <summary>
/// The always-on guard. Started, it lays the decoys in the user's folders and watches those folders; every
/// CheckSeconds it verifies the decoys and judges the files that changed since the last check, and journals
/// each new alarm with its severity, score and evidence. On an alarm it may stop the process holding the
/// files and take a shadow copy, as the config allows, by Windows' own means.
/// </summary>
public sealed class ShieldService : IDisposable
{
    /// <summary>Renamed documents in one folder before a wave of renames counts as evidence.</summary>
    private const int RenamedWave = 3;

    private readonly ShieldConfig _config;
    private readonly CanaryLattice _canaries;
    private readonly ShieldJournal _journal;
    private readonly object _gate = new();
    /// <summary>
    /// Paths reported by the watchers since the last check, compared case-insensitively so repeated
    /// events for one file collapse. It has its own lock so watcher threads never wait on a running
    /// check.
    /// </summary>
    private readonly HashSet<string> _changed = new(StringComparer.OrdinalIgnoreCase);
    // Evidence already journaled this session, so a decoy that stays encrypted is not re-alarmed every check.
    private readonly HashSet<string> _reported = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Null means not watching; Check and Stop also rely on this.
    /// </summary>
    private Timer? _timer;
    /// <summary>
    /// Limits snapshot attempts to one per Start, whether or not the attempt succeeds.
    /// </summary>
    private bool _snapshotTried;

    /// <summary>Null paths fall back to the shared canaries.json and shield.log under ProgramData.</summary>
    public ShieldService(ShieldConfig config, string? canaryStatePath = null, string? journalPath = null)
    {
        _config = config;
        _canaries = new CanaryLattice(canaryStatePath);
        _journal = new ShieldJournal(journalPath);
    }

    /// <summary>
    /// Reading under the gate means a caller waits until any running check has finished.
    /// </summary>
    public bool Watching { get { lock (_gate) return _timer is not null; } }

    /// <summary>
    /// A CheckSeconds of zero or less becomes one second, so the timer's due time stays positive.
    /// </summary>
    private TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(1, _config.CheckSeconds));

    public void Start()
    {
        lock (_gate)
        {
            if (_timer is not null) return;
            // Clearing the reported set means a restarted shield alarms again on evidence it saw
            // before.
            _reported.Clear();
            _snapshotTried = false;
            _journal.Write(new ShieldEntry { Kind = "log", Text = "shield.log.started" });
            var folders = CanaryLattice.DefaultFolders();
            // The decoys are placed before any watcher exists, so the writes that place them never
            // reach the changed set.
            _canaries.Place(folders);
            _journal.Write(new ShieldEntry { Kind = "log", Text = "shield.log.canaryplaced", Evidence = folders.ToList() });
            foreach (var folder in folders)
            {
                try
                {
                    var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                    // Deletions are not subscribed, so deleted files are not recorded as changed.
                    // For a rename, FullPath is the new name.
                    watcher.Created += Changed;
                    watcher.Changed += Changed;
                    watcher.Renamed += Changed;
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch { /* a folder that can't be watched still has its decoys checked */ }
            }
            // The period is infinite, so this fires once; Check re-arms it after each judgement.
            _timer = new Timer(_ => Check(), null, Interval, Timeout.InfiniteTimeSpan);
        }
    }

    public void Stop()
    {
        // Taking the gate makes Stop wait for a running check. A timer callback that was already
        // queued then sees a null timer and returns.
        lock (_gate)
        {
            if (_timer is null) return;
            _timer.Dispose();
            _timer = null;
            foreach (var watcher in _watchers) watcher.Dispose();
            _watchers.Clear();
            lock (_changed) _changed.Clear();
            _journal.Write(new ShieldEntry { Kind = "log", Text = "shield.log.stopped" });
        }
    }

    public void Dispose() => Stop();

    private void Changed(object sender, FileSystemEventArgs e)
    {
        // Runs on the watcher's threads and only records the path; all judging waits for the next
        // check.
        lock (_changed) _changed.Add(e.FullPath);
    }

    /// <summary>One check; the next is scheduled when this one ends, so checks never overlap.</summary>
    internal void Check()
    {
        lock (_gate)
        {
            if (_timer is null) return;
            try { Judge(); }
            catch { /* one failed check must not end the watch */ }
            // Re-armed even when Judge threw, so the watch goes on.
            _timer.Change(Interval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Scoring example: an encrypted decoy alone gives 60, which is an Attack; a ransom note alone
    /// gives 50, which is Serious; an encrypted-looking file (15) plus a rename wave (30) gives 45,
    /// also Serious; a missing decoy alone gives 5, a Note.
    /// </summary>
    private void Judge()
    {
        var evidence = new List<Evidence>();
        foreach (var check in _canaries.Verify())
        {
            // Any other verdict adds no evidence.
            var (rule, points) = check.Verdict switch
            {
                CanaryVerdict.Encrypted => ("shield.canary.encrypted", 60),
                CanaryVerdict.Changed => ("shield.canary.changed", 25),
                CanaryVerdict.Missing => ("shield.canary.missing", 5),
                _ => ("", 0),
            };
            if (points > 0) evidence.Add(new Evidence(rule, check.Canary.Path, check.Detail, points));
        }

        string[] changed;
        // Taking and clearing in one locked step means paths reported during this judgement are
        // kept for the next check.
        lock (_changed) { changed = _changed.ToArray(); _changed.Clear(); }
        var renamedIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in changed)
        {
            var name = Path.GetFileName(path);
            // The decoys are judged by Verify above.
            if (name.Contains(CanaryLattice.Marker, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) continue;
            try
            {
                // A file judged to be a ransom note is not also tested for entropy. The entropy
                // test needs an explicit false from LooksLikeItsOwnType, so an unknown type (null)
                // does not qualify, and the head must reach 7.2 bits per byte.
                if (RansomNote.IsCandidate(path) && RansomNote.JudgeFile(path) is { IsNote: true } note)
                    evidence.Add(new Evidence("shield.ransomnote", path, string.Join(", ", note.Signals), 50));
                else if (Entropy.LooksLikeItsOwnType(path) == false && Entropy.OfFile(path).Head is var head && head >= 7.2)
                    evidence.Add(new Evidence("shield.file.encrypted", path, $"{head:0.0} bits/byte", 15));
                // The rename test runs whatever the results above, and each folder is collected
                // once per check.
                if (RansomNote.LooksRenamedByEncryptor(name)) renamedIn.Add(Path.GetDirectoryName(path)!);
            }
            catch { /* a file that went away or is locked is judged next time it changes */ }
        }
        foreach (var folder in renamedIn)
        {
            var n = RansomNote.RenamedNeighbours(folder);
            // Each folder is judged by its count of renamed neighbours, with at least RenamedWave
            // needed for evidence.
            if (n >= RenamedWave) evidence.Add(new Evidence("shield.renamed", folder, n + " files", 30));
        }

        // Count, not Any: every piece has to be remembered, not only the first new one.
        if (evidence.Count(e => _reported.Add(e.ToString())) == 0) return;
        // Sorting by score puts the strongest piece first, and its rule becomes the alarm's text.
        // Pieces already reported still go into the alarm along with the new ones.
        evidence.Sort((a, b) => b.Score.CompareTo(a.Score));
        // The sum is capped at 100, so for example 60 + 50 + 15 gives a score of 100.
        var score = Math.Min(100, evidence.Sum(e => e.Score));
        var level = score >= 60 ? Severity.Attack : score >= 40 ? Severity.Serious : score >= 20 ? Severity.Suspicious : Severity.Note;
        _journal.Write(new ShieldEntry
        {
            Kind = "alarm", Level = level.ToString(), Score = score, Text = evidence[0].Rule,
            Evidence = evidence.Select(e => e.ToString()).ToList()
        });

        // Stop the damage first, then keep what is left.
        if (level == Severity.Attack && _config.MayStopProcess) StopWriters(evidence);
        if (level >= Severity.Serious && _config.MaySnapshot && !_snapshotTried)
        {
            // The flag is set before the attempt, so a failed snapshot is not retried until the
            // next Start.
            _snapshotTried = true;
            Snapshot(evidence);
        }
    }

    /// <summary>Ends the processes that Restart Manager says have the alarmed files open.</summary>
    private void StopWriters(List<Evidence> evidence)
    {
        // Only evidence paths that are existing files are used, so the folders behind rename waves
        // drop out here.
        var files = evidence.Select(e => e.Path).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        try
        {
            var stopped = new List<string>();
            // The process never kills itself, and each process id is handled once.
            foreach (var pid in ProcessesHolding(files).Where(p => p != Environment.ProcessId).Distinct())
            {
                using var process = Process.GetProcessById(pid);
                var name = $"{process.ProcessName} ({pid})";
                process.Kill(entireProcessTree: true);
                stopped.Add(name);
            }
            // Throwing sends an alarm with nothing to stop into the failure log instead of the
            // success entry.
            if (stopped.Count == 0) throw new InvalidOperationException("no process has the files open");
            _journal.Write(new ShieldEntry { Kind = "log", Text = "shield.log.processstopped", Evidence = stopped });
            ActionHistory.Note(HistoryKind.ShieldAction, "Stopped a process changing protected files: " + string.Join(", ", stopped),
                result: true, Reversibility.No, notes: files);
        }
        catch (Exception e)
        {
            _journal.Write(new ShieldEntry { Kind = "log", Text = "shield.log.processstop.failed", Evidence = [e.Message] });
        }
    }

    /// <summary>A client-accessible shadow copy of each volume the evidence is on, through WMI's Win32_ShadowCopy.</summary>
    private void Snapshot(List<Evidence> evidence)
    {
        // GetPathRoot gives a root such as C:\; a null root, or the empty root of a relative path,
        // is dropped.
        var volumes = evidence.Select(e => Path.GetPathRoot(e.Path)).OfType<string>().Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var volume in volumes)
        {
            try
            {
                using var shadow = new ManagementClass("Win32_ShadowCopy");
                using var args = shadow.GetMethodParameters("Create");
                args["Volume"] = volume;
                args["Context"] = "ClientAccessible";
                using var result = shadow.InvokeMethod("Create", args, null);
                var rc = Convert.ToUInt32(result["ReturnValue"]);
                // A nonzero return code from Create counts as a failure and is journaled as one.
                if (rc != 0) throw new InvalidOperationException("Win32_ShadowCopy.Create returned " + rc);
                var id = Convert.ToString(result["ShadowID"]) ?? "";
                _journal.Write(new ShieldEntry { Kind = "log", Text = "shield.log.snapshot", Evidence = [volume, id] });
                // The history entry records the vssadmin command that deletes this copy.
                ActionHistory.Note(HistoryKind.ShieldAction, "Shadow copy taken of " + volume, result: true, Reversibility.Yes,
                    how: "vssadmin delete shadows /shadow=" + id);
            }
            catch (Exception e)
            {
                _journal.Write(new ShieldEntry { Kind = "log", Text = "shield.log.snapshot.failed", Evidence = [volume, e.Message] });
            }
        }
    }

    /// <summary>
    /// Opens a Restart Manager session, registers the files, asks for the processes holding them,
    /// and ends the session in every case. No files gives an empty list.
    /// </summary>
    private static List<int> ProcessesHolding(string[] files)
    {
        if (files.Length == 0) return [];
        // The buffer has room for the session key and its terminator.
        var rc = RmStartSession(out var session, 0, new StringBuilder(33));
        if (rc != 0) throw new Win32Exception(rc);
        try
        {
            // Only files are registered, with no applications or services.
            rc = RmRegisterResources(session, (uint)files.Length, files, 0, IntPtr.Zero, 0, null);
            if (rc != 0) throw new Win32Exception(rc);
            uint count = 16;
            var info = new RmProcessInfo[count];
            rc = RmGetList(session, out var needed, ref count, info, out _);
            // When 16 slots are too few, the call is repeated with the size it reported. If the
            // list grows again between the two calls, the second call fails and the check below
            // throws.
            if (rc == ErrorMoreData)
            {
                count = needed;
                info = new RmProcessInfo[count];
                rc = RmGetList(session, out _, ref count, info, out _);
            }
            if (rc != 0) throw new Win32Exception(rc);
            // After the call, count is the number of entries filled, so unused slots are not read.
            return info.Take((int)count).Select(i => i.ProcessId).ToList();
        }
        finally { RmEndSession(session); }
    }

    private const int ErrorMoreData = 234;

    /// <summary>
    /// The layout must match the native process record, including the fixed-length name buffers;
    /// only ProcessId is read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME StartTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint SessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint session, int flags, StringBuilder key);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session, uint fileCount, string[] files, uint appCount,
        IntPtr apps, uint serviceCount, string[]? services);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] RmProcessInfo[] info, out uint rebootReasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint session);
}
