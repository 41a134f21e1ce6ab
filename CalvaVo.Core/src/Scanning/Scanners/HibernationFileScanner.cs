/*
 * Reports hiberfil.sys at the system drive's root, on desktops and servers only, as a finding
 * whose command turns hibernation off with powercfg. The size is read directly when possible. When
 * access is denied, the size is estimated from installed memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalvaVo.Core.Knowledge;

namespace CalvaVo.Core.Scanning.Scanners;

/// <summary>
/// Turning hibernation off removes <c>hiberfil.sys</c> and quietly takes Fast Startup with it —
/// so it is framed as "stop using Hibernate", never "delete this file".
/// </summary>
public sealed class HibernationFileScanner : IScanner
{
    public string Name => "hibernation-file";

    public bool AppliesTo(MachineProfile machine) =>
        machine.Kind is MachineKind.Desktop or MachineKind.Server;

    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        // Falls back to C:\ when the system directory yields no root.
        var file = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "hiberfil.sys");
        long bytes;
        bool estimated = false;
        try
        {
            if (!File.Exists(file))
            {
                yield break;
            }
            bytes = new FileInfo(file).Length;
        }
        catch (IOException)
        {
            yield break;
        }
        catch (UnauthorizedAccessException)
        {
            // The estimate is 40% of total memory, so 16 GiB gives 6.4 GiB, and the finding is
            // tagged Estimated instead of Measured. An IOException drops the finding instead.
            bytes = (long)(context.Machine.TotalMemoryBytes * 0.4);
            estimated = true;
        }

        yield return new ScanFinding
        {
            KnowledgeId = "hibernation.file",
            Action = ActionKind.SystemCommand,
            Risk = RiskLevel.Considered,
            Bytes = bytes,
            ItemCount = 1,
            Command = "powercfg.exe /hibernate off",
            RequiresAdmin = true,
            RecommendedByDefault = false,
            Evidence = estimated ? EvidenceTag.Estimated(EvidenceSourceKind.WindowsApi) : EvidenceTag.Measured,
        };
    }
}
