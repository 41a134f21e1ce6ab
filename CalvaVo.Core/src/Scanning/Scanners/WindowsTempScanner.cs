/*
 * Offers the Temp folder inside the Windows directory, measured with a one-day minAge, as a safe,
 * default-recommended deletion that requires admin.
 */
using System;
using System.Collections.Generic;

namespace CalvaVo.Core.Scanning.Scanners;

public sealed class WindowsTempScanner : IScanner
{
    public string Name => "windows-temp";

    public bool AppliesTo(MachineProfile machine) => true;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        var windows = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        // This uses the same one-day minAge as the user temp scanner. Because the folder lies
        // under the Windows directory, the finding is marked RequiresAdmin.
        var (targets, bytes, count) = FolderContents.Measure(windows, context.Cancellation, minAge: TimeSpan.FromDays(1));
        if (count == 0)
        {
            yield break;
        }
        yield return new ScanFinding
        {
            KnowledgeId = "temp.system",
            Action = ActionKind.DeleteFiles,
            Risk = Knowledge.RiskLevel.Safe,
            Bytes = bytes,
            ItemCount = count,
            Targets = targets,
            RequiresAdmin = true,
            RecommendedByDefault = true,
            Evidence = EvidenceTag.Measured,
        };
    }
}
