/*
 * Offers the current user's temp folder, measured with a one-day minAge, as a safe,
 * default-recommended deletion.
 */
using System;
using System.Collections.Generic;

namespace CalvaVo.Core.Scanning.Scanners;

public sealed class UserTempScanner : IScanner
{
    public string Name => "user-temp";

    public bool AppliesTo(MachineProfile machine) => true;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        // GetTempPath resolves to a per-user folder, which is why RequiresAdmin is left unset
        // here, unlike in the Windows Temp scanner.
        var (targets, bytes, count) = FolderContents.Measure(
            System.IO.Path.GetTempPath(),
            context.Cancellation,
            minAge: TimeSpan.FromDays(1));
        if (count == 0)
        {
            yield break;
        }
        yield return new ScanFinding
        {
            KnowledgeId = "temp.user",
            Action = ActionKind.DeleteFiles,
            Risk = Knowledge.RiskLevel.Safe,
            Bytes = bytes,
            ItemCount = count,
            Targets = targets,
            RecommendedByDefault = true,
            Evidence = EvidenceTag.Measured,
        };
    }
}
