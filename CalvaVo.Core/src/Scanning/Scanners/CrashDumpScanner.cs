/*
 * Gathers crash data from three places into one deletion finding with summed bytes and item count:
 * the Minidump folder, MEMORY.DMP in the Windows folder, and the error-report archive under the
 * common application data folder. RecentCount then checks each collected target's last write time
 * against the 14-day window. A nonzero result is attached as a "crash-evidence:N" notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalvaVo.Core.Knowledge;

namespace CalvaVo.Core.Scanning.Scanners;

/// <summary>
/// Old crash dumps: minidumps, <c>MEMORY.DMP</c> and archived error reports. Dumps written recently
/// are counted into a notice as evidence a driver may still be failing.
/// </summary>
public sealed class CrashDumpScanner : IScanner
{
    /// <summary>"Recent": the two-week window the crash-evidence notice counts.</summary>
    public static readonly TimeSpan CrashEvidenceWindow = TimeSpan.FromDays(14);

    public string Name => "crash-dumps";

    public bool AppliesTo(MachineProfile machine) => true;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var reportData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        var allTargets = new List<ScanTarget>();
        long bytes = 0;
        int count = 0;

        var (minidumps, minidumpBytes, minidumpCount) = FolderContents.Measure(Path.Combine(windows, "Minidump"), context.Cancellation);
        allTargets.AddRange(minidumps);
        bytes += minidumpBytes;
        count += minidumpCount;

        var memory = Path.Combine(windows, "MEMORY.DMP");
        if (File.Exists(memory))
        {
            try
            {
                // If reading the size throws an IOException, MEMORY.DMP is left out of the
                // targets, the bytes and the count alike.
                var size = new FileInfo(memory).Length;
                allTargets.Add(new ScanTarget(memory, size, false));
                bytes += size;
                count++;
            }
            catch (IOException)
            {
            }
        }

        var (reports, reportBytes, reportCount) = FolderContents.Measure(
            Path.Combine(reportData, "Microsoft", "Windows", "WER", "ReportArchive"),
            context.Cancellation);
        allTargets.AddRange(reports);
        bytes += reportBytes;
        count += reportCount;

        // No finding is produced only when all three sources come up empty.
        if (count == 0)
        {
            yield break;
        }

        // Example: a dump written 5 days ago counts and one from 20 days ago does not. One recent
        // dump yields the notice "crash-evidence:1", and none leaves Notice null.
        int recentDumps = RecentCount(allTargets, DateTime.Now - CrashEvidenceWindow);
        yield return new ScanFinding
        {
            Notice = recentDumps > 0 ? $"crash-evidence:{recentDumps}" : null,
            KnowledgeId = "crash.dumps",
            Action = ActionKind.DeleteFiles,
            Risk = RiskLevel.Mild,
            Bytes = bytes,
            ItemCount = count,
            Targets = allTargets,
            RequiresAdmin = true,
            RecommendedByDefault = false,
            Evidence = EvidenceTag.Measured,
        };
    }

    /// <summary>
    /// Dumps whose last write is at or after <paramref name="since"/>. A target whose last write
    /// time cannot be read is treated as *not* recent.
    /// </summary>
    internal static int RecentCount(IEnumerable<ScanTarget> targets, DateTime since)
    {
        int recent = 0;
        foreach (var target in targets)
        {
            try
            {
                // A directory target uses the folder's own write time, not that of the newest file
                // inside. A path that no longer exists does not throw here: .NET returns a 1601
                // placeholder time, which is never at or after since.
                var modified = target.IsDirectory
                    ? Directory.GetLastWriteTime(target.Path)
                    : File.GetLastWriteTime(target.Path);
                if (modified >= since)
                {
                    recent++;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return recent;
    }
}
