/*
 * Tests for two hardware inventory rows. One is the capacity row for a drive, which warns only
 * when a system drive is nearly full. The other is the reliability row built from the drive's raw
 * counters, where placeholder values are dropped before anything is shown.
 */
using CalvaVo.Core;
using CalvaVo.Core.Hardware;

namespace CalvaVo.Tests;

public sealed class HardwareTests
{
    private const long GiB = 1024L * 1024 * 1024;

    /// <summary>
    /// Used percent is rounded: 9 free of 2000 is 99.55%, shown as 100%. A warning needs a system
    /// drive with under 10% free, and exactly 10% free does not warn.
    /// </summary>
    [Theory]
    [InlineData(500, 40, true, "92% used", true)]
    [InlineData(500, 50, true, "90% used", false)]
    [InlineData(2000, 9, true, "100% used", true)]
    [InlineData(200, 9, false, "96% used", false)]
    public void Capacity_warns_only_for_a_tight_system_drive(long totalGiB, long freeGiB, bool system, string reading, bool warn)
    {
        var part = HardwareInventory.CapacityPart("C:", totalGiB * GiB, freeGiB * GiB, system);
        Assert.Equal((reading, warn, warn ? "hw.note.capacitytight" : null), (part.Reading, part.IsWarning, part.NoteKey));
    }

    [Fact]
    public void Drive_reliability_shows_what_the_firmware_reported_and_drops_placeholders()
    {
        // 0 and −1 become null, while 7 and 3 are kept.
        var raw = HardwareInventory.FromRaw(0, 7, -1, 3, null);
        Assert.Equal(new DiskReliability(null, 7, null, 3, null), raw);
        // An SSD shows its wear, an HDD only its read errors.
        Assert.Equal("wear 7 % · read errors 3", HardwareInventory.ReliabilityPart("SSD", raw, true).Detail);
        var hdd = HardwareInventory.ReliabilityPart("HDD", raw, false);
        Assert.Equal(("read errors 3", "hw.note.reportedbydrive", EvidenceTag.FromDevice), (hdd.Detail, hdd.NoteKey, hdd.Evidence));
        // A wear of 300 is dropped too, leaving no counters, an empty detail and no evidence.
        var silent = HardwareInventory.ReliabilityPart("HDD", HardwareInventory.FromRaw(null, 300, null, null, null), false);
        Assert.Equal(("", "hw.note.nocounters", EvidenceTag.None), (silent.Detail, silent.NoteKey, silent.Evidence));
    }
}
