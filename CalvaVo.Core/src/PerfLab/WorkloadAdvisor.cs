using System.Globalization;

namespace CalvaVo.Core.PerfLab;

/// <param name="LikelyLimit">The part furthest below what the workload asks for; null when every
/// reported part meets it.</param>
/// <param name="NotReported">Parts the workload depends on that the machine did not report, so
/// they could not be judged.</param>
public sealed record WorkloadAdvice(Component? LikelyLimit, IReadOnlyList<AdviceReason> Reasons, IReadOnlyList<Component> NotReported);

/// <summary>
/// Which part most likely holds this PC back for one kind of work, measured against what that
/// work usually asks for. Only reported figures are judged; a part the machine did not report is
/// named as such, never guessed.
/// </summary>
public static class WorkloadAdvisor
{
    const long GB = 1024L * 1024 * 1024;

    /// <summary>
    /// A hard disk as the system drive counts as meeting half of any workload's storage need:
    /// loading and scrubbing wait on it whatever its free space.
    /// </summary>
    const double HddRatio = 0.5;

    /// <summary>What each workload usually asks for: memory, processor threads, video memory (0
    /// when it does not depend on the graphics card) and free space on the system drive, in GB.</summary>
    static readonly Dictionary<Workload, (int RamGb, int Threads, int VramGb, int FreeGb)> Needs = new()
    {
        [Workload.Gaming] = (16, 8, 8, 100),
        [Workload.Streaming] = (16, 12, 6, 50),
        [Workload.VideoEditing] = (32, 12, 6, 200),
        [Workload.CreativeApps] = (16, 8, 4, 50),
        [Workload.Cad3D] = (32, 8, 8, 50),
        [Workload.Office] = (8, 4, 0, 20),
    };

    /// <remarks>No workload chosen yet reads as Gaming, the enum's default.</remarks>
    public static WorkloadAdvice Advise(SystemProfile p, Workload? workload)
    {
        var need = Needs[workload ?? Workload.Gaming];
        var reasons = new List<AdviceReason>();
        var notReported = new List<Component>();

        if (p.RamBytes is long ram)
            reasons.Add(new(Component.Memory, "lab.wl.r.ram", ram / (double)(need.RamGb * GB), Gb(ram), need.RamGb));
        else notReported.Add(Component.Memory);

        if (p.CpuThreads is int threads)
            reasons.Add(new(Component.Processor, "lab.wl.r.cpu", threads / (double)need.Threads, threads, need.Threads));
        else notReported.Add(Component.Processor);

        if (need.VramGb > 0)
        {
            if (p.VramBytes is long vram)
                reasons.Add(new(Component.Graphics, "lab.wl.r.gpu", vram / (double)(need.VramGb * GB), Gb(vram), need.VramGb));
            else notReported.Add(Component.Graphics);
        }

        // "HDD" and "USB HDD" are both hard disks.
        bool hdd = p.SystemDriveMedia?.EndsWith("HDD", StringComparison.Ordinal) == true;
        if (hdd) reasons.Add(new(Component.Storage, "lab.wl.r.hdd", HddRatio));
        if (p.SystemDriveFreeBytes is long free)
            reasons.Add(new(Component.Storage, "lab.wl.r.disk", free / (double)(need.FreeGb * GB), Gb(free), need.FreeGb));
        else if (!hdd) notReported.Add(Component.Storage);

        // The lowest ratio below 1 is the likely limit; ties go to the first listed.
        var worst = reasons.Where(r => r.Ratio < 1).OrderBy(r => r.Ratio).FirstOrDefault();
        return new WorkloadAdvice(worst?.Component, reasons, notReported);
    }

    /// <summary>Binary gigabytes as a number without the unit, one decimal at most: "16", "1.5".</summary>
    public static string Gb(long bytes) => (bytes / (double)GB).ToString("0.#", CultureInfo.CurrentCulture);
}
