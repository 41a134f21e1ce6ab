/*
 * Sums the CBS logs and the Panther setup folder into one safe, default-recommended deletion that
 * requires admin. Each folder is measured with a seven-day minAge, and their targets, bytes and
 * counts are added together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalvaVo.Core.Knowledge;

namespace CalvaVo.Core.Scanning.Scanners;

/// <summary>
/// Old servicing and setup logs. Not the active rollback folders — only logs
/// untouched for at least 7 days.
/// </summary>
public sealed class SetupLogScanner : IScanner
{
    public string Name => "setup-logs";

    public bool AppliesTo(MachineProfile machine) => true;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var folders = new[]
        {
            Path.Combine(windows, "Logs", "CBS"),
            Path.Combine(windows, "Panther"),
        };

        var allTargets = new List<ScanTarget>();
        long bytes = 0;
        int count = 0;
        foreach (var folder in folders)
        {
            // Example: 3 items totalling 2 MB from CBS and none from Panther still give one
            // finding with a count of 3. Only a zero count across both folders skips the finding.
            var (targets, folderBytes, folderCount) = FolderContents.Measure(folder, context.Cancellation, TimeSpan.FromDays(7));
            allTargets.AddRange(targets);
            bytes += folderBytes;
            count += folderCount;
        }
        if (count == 0)
        {
            yield break;
        }
        yield return new ScanFinding
        {
            KnowledgeId = "setup.logs",
            Action = ActionKind.DeleteFiles,
            Risk = RiskLevel.Safe,
            Bytes = bytes,
            ItemCount = count,
            Targets = allTargets,
            RequiresAdmin = true,
            RecommendedByDefault = true,
            Evidence = EvidenceTag.Measured,
        };
    }
}
