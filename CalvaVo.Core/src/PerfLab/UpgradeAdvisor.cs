namespace CalvaVo.Core.PerfLab;

public enum Confidence
{
    /// <summary>The computer reported the number; the advice is measurement.</summary>
    Verified,
    /// <summary>A reasonable estimate from a reading that is not reliable enough.</summary>
    Estimated,
    /// <summary>A generic hardware direction, not hardware-specific advice.</summary>
    Unverifiable,
}

/// <param name="Args">Arguments for <see cref="Key"/>; empty when the line takes none.</param>
public sealed record UpgradeAdvice(Component Component, string Key, Confidence Confidence, params object[] Args);

/// <summary>
/// Upgrade advice is given for parts where the gain can be measured;
/// everything else is framed generically. It is never phrased as "your
/// hardware is fine", but as what measurement can and cannot show.
/// </summary>
public static class UpgradeAdvisor
{
    /// <summary>
    /// Binary gigabytes, 1073741824 bytes.
    /// </summary>
    const long GB = 1024L * 1024 * 1024;

    public static IReadOnlyList<UpgradeAdvice> Advise(SystemProfile p)
    {
        var list = new List<UpgradeAdvice>();
        Memory(p, list);
        Storage(p, list);
        // Processor and graphics advice is always Unverifiable, and only laptops get their own
        // wording.
        list.Add(new(Component.Processor, p.IsLaptop == true ? "lab.up.cpu.laptop" : "lab.up.cpu.unverified", Confidence.Unverifiable));
        list.Add(new(Component.Graphics, p.IsLaptop == true ? "lab.up.gpu.laptop" : "lab.up.gpu.unverified", Confidence.Unverifiable));

        return list;
    }

    static void Memory(SystemProfile p, List<UpgradeAdvice> list)
    {
        // Any missing reading gives generic advice, as does a module count above the slot count,
        // since then the slot count can't be relied on.
        if (p.RamBytes is not long ram || p.RamType == null || p.RamFormFactor == null || p.RamSlots is not int slots || p.RamModules.Count == 0 || p.RamModules.Count > slots)
        {
            list.Add(new(Component.Memory, "lab.up.ram.unverified", Confidence.Unverifiable));
            return;
        }

        // At 32 GB or more no upgrade is suggested.
        if (ram >= 32 * GB)
        {
            list.Add(new(Component.Memory, "lab.up.ram.enough", Confidence.Verified, WorkloadAdvisor.Gb(ram)));
            return;
        }

        // Laptops are the soldered-memory case; a machine without
        // positive proof of being a desktop is not advised as one.
        var confidence = p.IsLaptop == false ? Confidence.Verified : Confidence.Estimated;
        int free = slots - p.RamModules.Count;
        // For example "DDR4-3200", or the type alone when no speed was read.
        string type = p.RamSpeedMHz is int speed ? $"{p.RamType}-{speed}" : p.RamType;

        if (free > 0)
        {
            long largest = p.RamModules.Max();
            // Suggests one more module the size of the largest present. For example, 2 × 8 GB in
            // four slots gives 8 GB added and 24 GB in total. Going past the reported maximum
            // gives the "atmax" line instead.
            long after = ram + largest;
            if (p.RamMaxBytes is long maxRam && after > maxRam)
                list.Add(new(Component.Memory, "lab.up.ram.atmax", Confidence.Verified, WorkloadAdvisor.Gb(maxRam)));
            else
                list.Add(new(Component.Memory, "lab.up.ram.add", confidence, WorkloadAdvisor.Gb(largest), type, p.RamFormFactor, WorkloadAdvisor.Gb(after)));
        }
        else
        {
            // Every slot filled with at most 16 GB, capped by the reported maximum. For example,
            // two slots holding 8 GB with a 32 GB maximum give 2 × 16 GB, which is 32 GB. Without
            // a maximum the cap is the current RAM, so "full" follows.
            long achievable = Math.Min(p.RamMaxBytes ?? ram, slots * 16 * GB);
            if (achievable > ram)
                list.Add(new(Component.Memory, "lab.up.ram.replace", confidence, slots, WorkloadAdvisor.Gb(achievable / slots), type, p.RamFormFactor, WorkloadAdvisor.Gb(achievable)));
            else list.Add(new(Component.Memory, "lab.up.ram.full", Confidence.Unverifiable, WorkloadAdvisor.Gb(ram)));
        }
    }

    static void Storage(SystemProfile p, List<UpgradeAdvice> list)
    {
        // A hard disk outranks low space. Space is low under 20 GB or under 10% free, so 30 GB
        // free of 500 GB (6%) qualifies. A known SSD with enough room adds no line.
        if (p.SystemDriveMedia == "HDD")
            list.Add(new(Component.Storage, "lab.up.disk.ssd", Confidence.Verified));
        else if (p.SystemDriveFreeBytes is long free && p.SystemDriveTotalBytes is long total && total > 0 && (free < 20 * GB || free * 100 / total < 10))
            list.Add(new(Component.Storage, "lab.up.disk.space", Confidence.Verified, WorkloadAdvisor.Gb(free), WorkloadAdvisor.Gb(total)));
        else if (p.SystemDriveMedia == null) list.Add(new(Component.Storage, "lab.up.disk.unknown", Confidence.Unverifiable));
    }
}
