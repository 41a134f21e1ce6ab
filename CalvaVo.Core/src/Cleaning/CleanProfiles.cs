using CalvaVo.Core.Knowledge;
using CalvaVo.Core.Scanning;

namespace CalvaVo.Core.Cleaning;

/// <summary>Which findings each <see cref="CleanProfile"/> takes.</summary>
public static class CleanProfiles
{
    /// <summary>What an owner leaves behind beyond the caches: an earlier Windows with its files, and
    /// memory written to disk.</summary>
    private static readonly string[] Traces = { "windows.old", "hibernation.file" };

    /// <summary>
    /// Quick takes the safe findings recommended by default; Deep every safe or mild one; BeforeSale
    /// what Deep takes and the traces.
    /// </summary>
    public static bool Selects(CleanProfile profile, ScanFinding finding) => profile switch
    {
        CleanProfile.Quick => finding.Risk == RiskLevel.Safe && finding.RecommendedByDefault,
        CleanProfile.Deep => finding.Risk is RiskLevel.Safe or RiskLevel.Mild,
        _ => Selects(CleanProfile.Deep, finding) || Traces.Contains(finding.KnowledgeId),
    };

    /// <summary>The Recycle Bin is what the user can still take back, so Quick leaves it alone.</summary>
    public static bool EmptiesRecycleBin(CleanProfile profile) => profile != CleanProfile.Quick;
}
