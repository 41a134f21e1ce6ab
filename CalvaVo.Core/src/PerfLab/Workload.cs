namespace CalvaVo.Core.PerfLab;

/// <summary>What the machine is for. Six entries.</summary>
public enum Workload
{
    /// <summary>
    /// Gaming is value zero, the default for an unset workload.
    /// </summary>
    Gaming,
    Streaming,
    VideoEditing,
    CreativeApps,
    Cad3D,
    Office,
}
