/*
 * Plain data holders with init-only properties, describing a disk partition, a device with its
 * hardware IDs, and the recovery environment's state. They contain no logic and are filled in by
 * code elsewhere.
 */
namespace CalvaVo.Core.Recovery;

public sealed class RecoveryPartition
{
    public int Number { get; init; }
    public string DriveLetter { get; init; } = "";
    public long SizeBytes { get; init; }
    public PartitionKind Kind { get; init; }
    public bool IsSystem { get; init; }
    public bool IsBoot { get; init; }
}

public sealed class RecoveryDevice
{
    public string Name { get; init; } = "";
    public string Class { get; init; } = "";
    /// <summary>
    /// Empty by default rather than null, so callers can enumerate it without checking.
    /// </summary>
    public IReadOnlyList<string> HardwareIds { get; init; } = Array.Empty<string>();
}

public sealed class WinReState
{
    public bool Enabled { get; init; }
    public string Location { get; init; } = "";
    public string BcdId { get; init; } = "";
    public long PartitionOffset { get; init; }
}
