using System;
using System.Collections.Generic;
using System.IO;
using CalvaVo.Core.Knowledge;

namespace CalvaVo.Core.Scanning.Scanners;

/// <summary>
/// Possibly-rebuildable duplicate versions inside the Windows servicing store. No size is
/// measured, so the finding carries no evidence rather than an invented figure.
/// </summary>
public sealed class ComponentStoreScanner : IScanner
{
    public string Name => "component-store";

    public bool AppliesTo(MachineProfile machine) => true;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS");
        if (!Directory.Exists(store))
        {
            // No finding at all when the servicing store folder is absent; a store is never
            // reported that cannot be seen.
            yield break;
        }

        // Do not measure the store synchronously during scan creation.
        yield return new ScanFinding
        {
            KnowledgeId = "component.store",
            Action = ActionKind.SystemCommand,
            Risk = RiskLevel.Mild,
            Bytes = 0,
            ItemCount = 1,
            Command = "dism.exe /Online /Cleanup-Image /StartComponentCleanup",
            RequiresAdmin = true,
            RecommendedByDefault = false,
            Evidence = EvidenceTag.None,
        };
    }
}
