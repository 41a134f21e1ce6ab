/*
 * Measures the Delivery Optimization folder under SoftwareDistribution and, when it holds
 * anything, offers its contents as one safe, default-recommended deletion that requires admin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalvaVo.Core.Knowledge;

namespace CalvaVo.Core.Scanning.Scanners;

/// <summary>
/// Transferred (and seeded) update payloads that may cost a slower check for a future update.
/// </summary>
public sealed class DeliveryOptimizationScanner : IScanner
{
    public string Name => "delivery-optimization";

    public bool AppliesTo(MachineProfile machine) => true;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "DeliveryOptimization");
        var (targets, bytes, count) = FolderContents.Measure(folder, context.Cancellation);
        // A zero count from Measure produces no finding, so an empty cache never shows up as a
        // zero-byte entry.
        if (count == 0)
        {
            yield break;
        }

        yield return new ScanFinding
        {
            KnowledgeId = "delivery.optimization",
            Action = ActionKind.DeleteFiles,
            Risk = RiskLevel.Safe,
            Bytes = bytes,
            ItemCount = count,
            Targets = targets,
            RequiresAdmin = true,
            RecommendedByDefault = true,
            Evidence = EvidenceTag.Measured,
        };
    }
}
