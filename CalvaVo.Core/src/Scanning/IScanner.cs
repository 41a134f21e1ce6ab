using CalvaVo.Core;

namespace CalvaVo.Core.Scanning;

/// <summary>
/// One way of finding candidates. Implementations are grouped by what they look at (cache, logs,
/// downloads, ...).
/// </summary>
public interface IScanner
{
    string Name { get; }
    /// <summary>
    /// Lets a scanner declare whether it fits the given machine profile.
    /// </summary>
    bool AppliesTo(MachineProfile machine);
    IEnumerable<ScanFinding> Scan(ScanContext context);
}
