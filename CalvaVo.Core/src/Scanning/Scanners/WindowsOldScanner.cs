using System;
using System.Collections.Generic;
using System.IO;
using CalvaVo.Core.Knowledge;

namespace CalvaVo.Core.Scanning.Scanners;

/// <summary>
/// The previous Windows installation. Offered only as advice and never recommended by default;
/// while the folder is less than 10 days old the rollback window is reported as still open.
/// </summary>
public sealed class WindowsOldScanner : IScanner
{
    public string Name => "windows-old";

    public bool AppliesTo(MachineProfile machine) => true;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        var folder = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Windows.old");
        if (!Directory.Exists(folder))
        {
            yield break;
        }

        long bytes = FolderContents.DirectorySize(folder, context.Cancellation);
        // Age comes from the folder's creation time, e.g. a folder made 4 days ago keeps the
        // blocker on for about 6 more days.
        var age = DateTime.Now - Directory.GetCreationTime(folder);
        yield return new ScanFinding
        {
            KnowledgeId = "windows.old",
            Action = ActionKind.Advice,
            Risk = RiskLevel.Considered,
            Bytes = bytes,
            ItemCount = 1,
            Targets = new[] { new ScanTarget(folder, bytes, true) },
            RequiresAdmin = true,
            RecommendedByDefault = false,
            Blocker = age.TotalDays < 10 ? "rollback-window-open" : null,
            Evidence = EvidenceTag.Measured,
        };
    }
}
