using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace CalvaVo.Core.PerfLab;

/// <summary>
/// Machine profile: device, processor, memory, graphics adapter, system
/// drive, screen and Windows build. Fields that were not determined stay null.
/// </summary>
public sealed record SystemProfile
{
    /// <summary>
    /// All properties are init-only and nullable, so a field that was not read stays null rather
    /// than 0.
    /// </summary>
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    /// <summary>
    /// False is a real answer; only null means unknown. Known counts eight fields, so it ranges
    /// from 0 to 8: IsLaptop, CpuThreads, RamBytes, RamType, GpuName, VramBytes, SystemDriveMedia
    /// and SystemDriveFreeBytes.
    /// </summary>
    public bool? IsLaptop { get; init; }
    public string? CpuName { get; init; }
    public int? CpuCores { get; init; }
    public int? CpuThreads { get; init; }       // logical cores = threads
    public long? RamBytes { get; init; }
    public string? RamType { get; init; }
    public int? RamSpeedMHz { get; init; }
    public string? RamFormFactor { get; init; } // DIMM/SODIMM/Other
    /// <summary>Sizes of the individual memory modules.</summary>
    public IReadOnlyList<long> RamModules { get; init; } = [];
    public int? RamSlots { get; init; }
    /// <summary>Maximum supported memory size, not the installed amount.</summary>
    public long? RamMaxBytes { get; init; }
    /// <summary>Active graphics adapter.</summary>
    public string? GpuName { get; init; }       // NVIDIA GeForce RTX 4090
    public long? VramBytes { get; init; }
    public string? SystemDriveMedia { get; init; } // NVMe SSD / SSD / HDD / USB HDD
    /// <summary>
    /// Known counts free space but not total capacity, so reading only the total does not raise the
    /// score.
    /// </summary>
    public long? SystemDriveFreeBytes { get; init; }
    public long? SystemDriveTotalBytes { get; init; } // drive capacity: 95 GB left on a 256 GB drive is one story, on a 931 GB drive another
    public bool? HasSsd { get; init; }          // on any volume, not only the system one
    public int? ScreenWidth { get; init; }
    public int? ScreenHeight { get; init; }
    public int? RefreshHz { get; init; }
    public string? WindowsBuild { get; init; }

    /// <summary>How many key fields were determined.</summary>
    public int Known => new object?[] {
        IsLaptop, CpuThreads, RamBytes, RamType, GpuName, VramBytes,
        SystemDriveMedia, SystemDriveFreeBytes
    }.Count(x => x is not null);
}
