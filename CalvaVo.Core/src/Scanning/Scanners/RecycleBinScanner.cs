using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CalvaVo.Core.Knowledge;

namespace CalvaVo.Core.Scanning.Scanners;

/// <summary>
/// What the Recycle Bin holds. The executor never empties it: the app does that itself, only for the
/// profiles that say so, and this finding puts the question into the clean's confirmation.
/// </summary>
public sealed class RecycleBinScanner : IScanner
{
    public string Name => "recycle-bin";

    public bool AppliesTo(MachineProfile machine) => true;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        // A null root asks for the bins of all drives together.
        var info = new RecycleBinInfo { Size = Marshal.SizeOf<RecycleBinInfo>() };
        if (SHQueryRecycleBinW(null, ref info) != 0 || info.Items == 0)
        {
            // Unreadable or empty: nothing to ask about.
            yield break;
        }

        yield return new ScanFinding
        {
            KnowledgeId = "recycle.bin",
            Action = ActionKind.Advice,
            Risk = RiskLevel.Considered,
            Bytes = info.Bytes,
            ItemCount = (int)Math.Min(info.Items, int.MaxValue),
            RecommendedByDefault = false,
            Evidence = EvidenceTag.Measured,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RecycleBinInfo { public int Size; public long Bytes; public long Items; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? rootPath, ref RecycleBinInfo info);
}
