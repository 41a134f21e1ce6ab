/*
 * Checks the recovery-environment code without a live system. ReAgent XML is parsed into its
 * enabled flag, location, partition offset and BCD id, and Windows is named by build number. The
 * installer must stop with a reason when the given folder has no Windows RE.
 */
using CalvaVo.Core.Recovery;

namespace CalvaVo.Tests;

public sealed class RecoveryTests
{
    /// <summary>
    /// The enabled sample carries a BCD id, a location and a nonzero offset, and its install state
    /// is 1.
    /// </summary>
    const string Enabled = """
        <?xml version='1.0' encoding='utf-8'?>
        <WindowsRE version="2.0">
          <WinreBCD id="{1d6a2ec4-8f5b-11ee-9a4b-b8c1a2e5f001}"/>
          <WinreLocation path="\Recovery\WindowsRE" id="0" offset="1073741824" guid="{5a2b0c11-0000-0000-0000-100000000000}"/>
          <ImageLocation path="" id="0" offset="0" guid="{00000000-0000-0000-0000-000000000000}"/>
          <InstallState state="1"/>
        </WindowsRE>
        """;

    /// <summary>
    /// The disabled sample has an empty BCD id and location, a zero offset and install state 0.
    /// </summary>
    const string Disabled = """
        <?xml version='1.0' encoding='utf-8'?>
        <WindowsRE version="2.0">
          <WinreBCD id=""/>
          <WinreLocation path="" id="0" offset="0" guid="{00000000-0000-0000-0000-000000000000}"/>
          <InstallState state="0"/>
        </WindowsRE>
        """;

    /// <summary>
    /// Text that is not XML parses to the same empty state as a disabled environment instead of
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData(Enabled, true, @"\Recovery\WindowsRE", 1073741824L)]
    [InlineData(Disabled, false, "", 0L)]
    [InlineData("not xml", false, "", 0L)]
    public void ReAgent_xml_gives_the_recovery_environment_state(string xml, bool enabled, string location, long offset)
    {
        var state = RecoveryInventory.ParseReAgentXml(xml);
        Assert.Equal((enabled, location, offset), (state.Enabled, state.Location, state.PartitionOffset));
        Assert.Equal(enabled, state.BcdId.Length > 0);
    }

    /// <summary>
    /// Builds 19045 and 22631 lie on either side of the point where the name turns from 10 to 11,
    /// and only the number changes.
    /// </summary>
    [Theory]
    [InlineData("Windows 10 Pro", 19045, "Windows 10 Pro")]
    [InlineData("Windows 10 Pro", 22631, "Windows 11 Pro")]   // the registry still says 10 on Windows 11
    public void Windows_name_follows_the_build(string name, int build, string expected) =>
        Assert.Equal(expected, RecoveryInventory.WindowsName(name, build));

    [Fact]
    public void Test_on_copy_stops_with_a_reason_when_Windows_RE_is_not_there()
    {
        using var dir = new TempDir();
        var work = Path.Combine(dir.Path, "work");
        // The temp folder holds no Windows RE, so TestOnCopy fails with a reason.
        var report = WinReInstaller.TestOnCopy(dir.Path, "key", work);
        Assert.False(report.Ok);
        Assert.Contains("not enabled", report.Error);
        // The live image is never reached when the copy fails: no step beyond the test is taken.
        var applied = WinReInstaller.Apply(dir.Path, "key", work);
        // Apply returns exactly the copy test's error, which shows it runs that test first and
        // stops there.
        Assert.Equal((false, report.Error), (applied.Ok, applied.Error));
        Assert.DoesNotContain(applied.Steps, s => s.Contains("Windows RE off"));
    }
}
