using System.Diagnostics;
using System.Text.Json;
using CalvaVo.Core.History;
using CalvaVo.Core.Scanning;

namespace CalvaVo.Core.Execution;

public sealed class CleanExecutor
{
    private readonly PathSafety _safety;
    private readonly string _journalDirectory;
    private readonly ActionHistory _history;

    /// <summary>Path names above these are summarised in the history entry.</summary>
    public const int HistoryPathLimit = 200;

    /// <summary>
    /// A history passed in wins over the one derived from the journal folder.
    /// </summary>
    public CleanExecutor(PathSafety safety, string? journalDirectory = null, ActionHistory? history = null)
    {
        _safety = safety;
        // Without a folder, journals go under the shared program data folder and use the default
        // history.
        _journalDirectory = journalDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaVo", "journal");
        // A custom journal folder keeps its own history beside it.
        _history = history ?? (journalDirectory == null ? ActionHistory.Default : new ActionHistory(Path.Combine(journalDirectory, "history"), readOnly: false));
    }

    public CleanResult Execute(IEnumerable<ScanFinding> selected, bool dryRun, CancellationToken cancellation = default)
    {
        var result = new CleanResult { WasDryRun = dryRun };

        // Measured before and after, the difference is what was really reclaimed. The estimate shown in
        // the plan counts what the scan still found; files changing or re-filling while a clean runs make
        // the two differ, and the headline is the one on disk.
        var freeBefore = SystemDriveFree();

        var findings = selected.ToList();
        // One step per delete target, one for a delete with no targets, one for any other action.
        // Three targets, an empty delete and a command give 5.
        var totalSteps = findings.Sum(f => f.Action == ActionKind.DeleteFiles ? Math.Max(1, f.Targets.Count) : 1);
        var completedSteps = 0;
        var verb = dryRun ? OperationProgress.Text("progress.message.preview-targets") : OperationProgress.Text("progress.message.clean-targets");
        OperationProgress.Report(verb, 0, totalSteps);

        foreach (var finding in findings)
        {
            // Cancelling throws out of Execute, so a cancelled run writes neither journal nor
            // history.
            cancellation.ThrowIfCancellationRequested();

            if (finding.Blocker is not null)
            {
                // Covers the whole finding, so the stepped total stays honest when a blocked rule is skipped.
                result.Skipped.Add(finding.KnowledgeId + ": " + finding.Blocker);
                completedSteps += finding.Action == ActionKind.DeleteFiles ? Math.Max(1, finding.Targets.Count) : 1;
                OperationProgress.Report(verb, completedSteps, totalSteps, OperationProgress.Text("progress.message.skipped-blocked-targets"));
                continue;
            }

            switch (finding.Action)
            {
                case ActionKind.DeleteFiles:
                    foreach (var target in finding.Targets)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        OperationProgress.Report(verb, completedSteps, totalSteps, target.Path);
                        Remove(target, dryRun, result, isCrashEvidence: finding.KnowledgeId == "crash.dumps");
                        OperationProgress.Report(verb, ++completedSteps, totalSteps, OperationProgress.Text("progress.message.0-targets-1-2-skipped", result.RemovedCount, RainEngine.FormatSize(result.FreedBytes), result.Skipped.Count));
                    }
                    if (finding.Targets.Count == 0)
                        OperationProgress.Report(verb, ++completedSteps, totalSteps, OperationProgress.Text("progress.message.no-targets-in-this-selection"));
                    break;
                case ActionKind.SystemCommand:
                    // dism and similar run for a minute or more with no side output.
                    OperationProgress.Opaque(OperationProgress.Text("progress.message.windows-maintenance"), OperationProgress.Text("progress.message.windows-is-answering-this-step-cannot-be-measured"));
                    if (!string.IsNullOrEmpty(finding.Command))
                        RunCommand(finding.Command, dryRun, result);
                    OperationProgress.Report(verb, ++completedSteps, totalSteps, OperationProgress.Text("progress.message.command-returned"));
                    break;
                case ActionKind.Advice:
                    result.Skipped.Add(finding.KnowledgeId + ": advice only, nothing was executed");
                    OperationProgress.Report(verb, ++completedSteps, totalSteps, OperationProgress.Text("progress.message.advice-only"));
                    break;
            }
        }

        OperationProgress.Opaque(OperationProgress.Text("progress.message.saving-clean-results"), OperationProgress.Text("progress.message.writing-the-journal"));
        result.JournalPath = WriteJournal(result);

        // History is written only for real runs that removed, ran or failed something. Previews
        // and runs with only skips leave the journal alone as their record.
        if (!dryRun && (result.RemovedCount > 0 || result.Commands.Count > 0 || result.Errors.Count > 0))
            _history.Append(ToHistory(result, freeBefore, SystemDriveFree()));

        return result;
    }

    internal static HistoryEntry ToHistory(CleanResult result, long? freeBefore, long? freeAfter)
    {
        var items = new List<string>(result.CrashEvidenceRemoved);
        // Dumps already listed in CrashEvidenceRemoved are left out here, matched by path plus a
        // space as written in Remove. Crash lines therefore come first and are never capped.
        var removed = result.Removed
            .Where(r => !result.CrashEvidenceRemoved.Any(c => c.StartsWith(r.Path + " ", StringComparison.OrdinalIgnoreCase)))
            .Select(r => r.Path + " (" + RainEngine.FormatSize(r.Bytes) + ")")
            .ToList();
        // Only ordinary removals are capped; every command and error is kept. With 250 removals,
        // 200 are listed and DetailsOmitted is 50.
        items.AddRange(removed.Take(HistoryPathLimit));
        items.AddRange(result.Commands.Select(c => "command: " + c));
        items.AddRange(result.Errors.Select(e => "error: " + e));

        // No errors gives Ok, errors with at least one removal give Partial, otherwise
        // Failed. Skips never change the outcome.
        var entry = new HistoryEntry
        {
            Kind = HistoryKind.Clean,
            Origin = ActionHistory.Origin,
            Summary = RainEngine.FormatSize(result.FreedBytes) + " · " + result.RemovedCount + " items"
                      + (result.Commands.Count > 0 ? $" · {result.Commands.Count} Windows commands" : ""),
            // Deletion is forever: Windows and applications recreate what they need, one by one, as they notice it is gone.
            Reversible = Reversibility.No,
            RevertHint = "Deleted files are not kept. Windows and programs recreate what they need.",
            Outcome = result.Errors.Count == 0 ? HistoryOutcome.Ok : result.RemovedCount > 0 ? HistoryOutcome.Partial : HistoryOutcome.Failed,
            Details = items,
            DetailsOmitted = Math.Max(0, removed.Count - HistoryPathLimit),
            Evidence = { new HistoryEvidence("freed", RainEngine.FormatSize(result.FreedBytes), EvidenceLevel.Direct, EvidenceSourceKind.CalvaVoMeasurement) },
        };
        if (freeBefore is { } before) entry.Before["system drive free"] = RainEngine.FormatSize(before);
        if (freeAfter is { } after) entry.After["system drive free"] = RainEngine.FormatSize(after);
        if (result.JournalPath is not null) entry.After["journal"] = result.JournalPath;
        return entry;
    }

    /// <summary>Free space on the Windows drive in bytes, or null when it cannot be read.</summary>
    private static long? SystemDriveFree()
    {
        try
        {
            // Falls back to C:\ when the system directory has no root.
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch { return null; }
    }

    private void Remove(ScanTarget target, bool dryRun, CleanResult result, bool isCrashEvidence = false)
    {
        // Checked in previews too, so a preview lists only what a real run would accept at that
        // moment.
        if (!_safety.IsDeletable(target.Path, out var reason))
        {
            result.Skipped.Add(target.Path + ": " + reason);
            return;
        }

        if (dryRun)
        {
            // A preview adds the scanned size without touching the disk.
            result.FreedBytes += target.Bytes;
            result.RemovedCount++;
            result.Removed.Add(new RemovedItem(target.Path, target.Bytes));
            return;
        }

        // Written down before it is deleted — this record is the only way to say what the user threw away.
        var written = isCrashEvidence ? LastWrite(target) : null;
        try
        {
            if (target.IsDirectory)
            {
                // A target already gone is neither counted nor skipped; it appears in no list.
                if (!Directory.Exists(target.Path)) return;
                Directory.Delete(target.Path, recursive: true);
            }
            else
            {
                if (!File.Exists(target.Path)) return;
                // File.Delete refuses read-only files, so the attributes are cleared first.
                File.SetAttributes(target.Path, FileAttributes.Normal);
                File.Delete(target.Path);
            }
            // The size counted is the scan's figure, not re-measured after deletion.
            result.FreedBytes += target.Bytes;
            result.RemovedCount++;
            result.Removed.Add(new RemovedItem(target.Path, target.Bytes));
            if (isCrashEvidence)
                result.CrashEvidenceRemoved.Add($"{target.Path} ({RainEngine.FormatSize(target.Bytes)}, written {written:yyyy-MM-dd HH:mm})");
        }
        catch (IOException)
        {
            // A recursive delete failing here may already have removed part of the tree; none of
            // it is counted.
            result.Skipped.Add(target.Path + ": in use");
        }
        catch (UnauthorizedAccessException)
        {
            result.Skipped.Add(target.Path + ": access denied");
        }
        catch (Exception ex)
        {
            // Anything other than in-use or access-denied becomes an error and shapes the history
            // outcome.
            result.Errors.Add(target.Path + ": " + ex.Message);
        }
    }

    /// <summary>Last write time of the target itself; a directory's tree is not walked.</summary>
    private static DateTime? LastWrite(ScanTarget target)
    {
        // A null time prints as empty text in the crash evidence line.
        try { return target.IsDirectory ? Directory.GetLastWriteTime(target.Path) : File.GetLastWriteTime(target.Path); }
        catch { return null; }
    }

    private static void RunCommand(string command, bool dryRun, CleanResult result)
    {
        if (dryRun)
        {
            result.Skipped.Add("would run: " + command);
            return;
        }
        // Recorded before it runs, so a command that fails to start still counts and triggers a
        // history entry.
        result.Commands.Add(command);
        try
        {
            // Command strings like "dism.exe /Online ..." are split at the first space; no shell is involved.
            var parts = command.Split(' ', 2);
            var psi = new ProcessStartInfo(parts[0], parts.Length > 1 ? parts[1] : "")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(psi);
            if (process is null) { result.Errors.Add(command + ": could not start"); return; }
            // Both outputs are drained while it runs, so a tool that writes more than a pipe holds
            // is not left blocked on a write.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Only exit code 0 counts as success.
            process.WaitForExit();
            if (process.ExitCode != 0)
                result.Errors.Add($"{command}: exit code {process.ExitCode}");
        }
        catch (Exception ex)
        {
            result.Errors.Add(command + ": " + ex.Message);
        }
    }

    private string? WriteJournal(CleanResult result)
    {
        try
        {
            Directory.CreateDirectory(_journalDirectory);
            var path = Path.Combine(_journalDirectory, $"clean-{DateTime.Now:yyyyMMdd-HHmmss}{(result.WasDryRun ? "-preview" : "")}.json");
            using var stream = File.Create(path);
            // The journal holds removals, skips and errors, but not the commands or the crash
            // evidence lines.
            JsonSerializer.Serialize(stream, new { time = DateTimeOffset.Now, result.WasDryRun, result.FreedBytes, result.Removed, result.Skipped, result.Errors },
                new JsonSerializerOptions { WriteIndented = true });
            return path;
        }
        catch (Exception ex)
        {
            result.Errors.Add("journal: " + ex.Message);
            return null;
        }
    }
}
