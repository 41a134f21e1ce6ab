using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using CalvaVo.Core.Knowledge;

namespace CalvaVo.Core.Scanning.Scanners;

/// <summary>
/// Unused update payloads that may cost a slower check for a future update. Removing the
/// *downloaded* payloads only — never the update history, never the servicing store itself.
/// </summary>
public sealed class WindowsUpdateCacheScanner : IScanner
{
    public string Name => "windows-update-cache";

    public bool AppliesTo(MachineProfile machine) => true;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download");
        // No age floor here: every downloaded payload counts, however new.
        var (targets, bytes, count) = FolderContents.Measure(folder, context.Cancellation);
        if (count == 0)
        {
            yield break;
        }

        yield return new ScanFinding
        {
            KnowledgeId = "windows.update.cache",
            Action = ActionKind.DeleteFiles,
            Risk = RiskLevel.Mild,
            Bytes = bytes,
            ItemCount = count,
            Targets = targets,
            RequiresAdmin = true,
            RecommendedByDefault = false,
            Blocker = PendingReboot() ? "pending-reboot" : null,
            Evidence = EvidenceTag.Measured,
        };
    }

    /// <summary>
    /// These keys are read but never deleted, even when the size evidence is fresh —
    /// clearing the cache cannot help while a restart is already waiting to load the install.
    /// </summary>
    internal static bool PendingReboot()
    {
        try
        {
            // Either key's mere presence means a restart is pending; their values are never read.
            using var cbs = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            if (cbs is not null)
            {
                return true;
            }

            using var update = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            return update is not null;
        }
        catch
        {
            // Any registry failure is read as "no restart pending", so the finding is then never
            // blocked.
            return false;
        }
    }
}
