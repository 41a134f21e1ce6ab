using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace CalvaVo.Core.PerfLab;

/// <summary>
/// Профиль машины: устройство, процессор, память, видеоадаптер, системный
/// диск, экран и сборка Windows. Неопределённые поля остаются null.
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
    public int? CpuThreads { get; init; }       // логические ядра = потоки
    public long? RamBytes { get; init; }
    public string? RamType { get; init; }
    public int? RamSpeedMHz { get; init; }
    public string? RamFormFactor { get; init; } // DIMM/SODIMM/Другой
    /// <summary>Объёмы модулей памяти по отдельности.</summary>
    public IReadOnlyList<long> RamModules { get; init; } = [];
    public int? RamSlots { get; init; }
    /// <summary>Максимально поддерживаемый объём памяти, не установленный.</summary>
    public long? RamMaxBytes { get; init; }
    /// <summary>Активный видеоадаптер.</summary>
    public string? GpuName { get; init; }       // NVIDIA GeForce RTX 4090
    public long? VramBytes { get; init; }
    public string? SystemDriveMedia { get; init; } // NVMe SSD / SSD / HDD / USB HDD
    /// <summary>
    /// Known counts free space but not total capacity, so reading only the total does not raise the
    /// score.
    /// </summary>
    public long? SystemDriveFreeBytes { get; init; }
    public long? SystemDriveTotalBytes { get; init; } // ёмкость диска: остаток 95 ГБ у диска 256 — одна история, 931 ГБ — другая
    public bool? HasSsd { get; init; }          // по любому тому, не только системному
    public int? ScreenWidth { get; init; }
    public int? ScreenHeight { get; init; }
    public int? RefreshHz { get; init; }
    public string? WindowsBuild { get; init; }

    /// <summary>Сколько ключевых полей определилось.</summary>
    public int Known => new object?[] {
        IsLaptop, CpuThreads, RamBytes, RamType, GpuName, VramBytes,
        SystemDriveMedia, SystemDriveFreeBytes
    }.Count(x => x is not null);
}
