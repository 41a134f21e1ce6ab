/*
 * Collects the thumbcache_*.db and iconcache_*.db files in the current user's Explorer folder into
 * one safe, default-recommended deletion, skipped on servers. It sizes each file itself instead of
 * using FolderContents. It leaves RequiresAdmin unset, since the folder sits under the user's
 * local application data.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalvaVo.Core.Scanning.Scanners;

/// <summary>
/// Explorer thumbnail/icon caches. Safe to delete — Explorer rebuilds them as folders are
/// viewed.
/// </summary>
public sealed class ThumbnailCacheScanner : IScanner
{
    public string Name => "thumbnail-cache";

    public bool AppliesTo(MachineProfile machine) =>
        machine.Kind != MachineKind.Server;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        var folder = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Explorer");
        if (!Directory.Exists(folder))
        {
            yield break;
        }

        var targets = new List<ScanTarget>();
        long bytes = 0;
        // Both patterns search only the top level of the folder, not its subfolders.
        foreach (var file in Directory.EnumerateFiles(folder, "thumbcache_*.db")
            .Concat(Directory.EnumerateFiles(folder, "iconcache_*.db")))
        {
            try
            {
                // A file whose length throws an IOException is left out entirely, so ItemCount
                // counts only the files that could be sized.
                var size = new FileInfo(file).Length;
                targets.Add(new ScanTarget(file, size, false));
                bytes += size;
            }
            catch (IOException)
            {
            }
        }

        if (targets.Count == 0)
        {
            yield break;
        }

        yield return new ScanFinding
        {
            KnowledgeId = "thumbnail.cache",
            Action = ActionKind.DeleteFiles,
            Risk = Knowledge.RiskLevel.Safe,
            Bytes = bytes,
            ItemCount = targets.Count,
            Targets = targets,
            RecommendedByDefault = true,
            Blocker = null,
            Evidence = EvidenceTag.Measured,
        };
    }
}
