/*
 * Tests the ProFeatures helpers through their static entry points. The health report is saved with
 * the user and computer names masked, and the redactor replaces sensitive values with markers.
 * Slow-PC causes are ranked, the low-space rule and its scheduled guard are checked, and ghost
 * tasks are removed with per-run backups. An autopilot settings change is written to the action
 * history and then reversed from its undo data.
 */
using CalvaVo.Core;
using CalvaVo.Core.History;
using CalvaVo.Core.ProFeatures;
using CalvaVo.Core.Programs;
using CalvaVo.Core.Scheduling;

namespace CalvaVo.Tests;

/// <summary>
/// The "env" collection stops xUnit from running this class in parallel with the Shield tests,
/// which share it. Both touch state outside their temp folders: here the saved ScheduleConfig and
/// the action history.
/// </summary>
[Collection("env")]
public sealed class ProFeaturesTests
{
    [Fact]
    public void Health_report_is_saved_with_the_user_and_computer_hidden()
    {
        using var dir = new TempDir();
        // Collect names each check by its Kind and ToHtml gets an identity lookup, so the page
        // renders raw keys and needs no strings table.
        var html = HealthReport.ToHtml(HealthReport.Collect(c => c.Kind.ToString()), key => key);
        // The real user and computer names are appended after rendering, so any masking seen in
        // the file must come from Save itself.
        var path = HealthReport.Save(html + "<p>" + Environment.UserName + " on " + Environment.MachineName + "</p>", dir.Path);

        var saved = File.ReadAllText(path);
        // Save returns the path of the file it wrote, and that path must lie inside the folder it
        // was given.
        Assert.StartsWith(dir.Path, path);
        // The markers arrive HTML-escaped because they sit in the page's text, and the raw name
        // after a '>' must no longer be there.
        Assert.Contains("&lt;user&gt; on &lt;computer&gt;", saved);
        Assert.DoesNotContain(">" + Environment.UserName + " on ", saved);
    }

    [Fact]
    public void Redactor_replaces_each_value_with_its_marker_longest_first()
    {
        var values = new SensitiveValues("alice", "ALICE-PC", new[] { "0123456789abcdef" }, new[] { "192.168.1.20" }, new[] { "AA-BB-CC-DD-EE-FF" });
        var redactor = new Redactor(values, new[] { "alice@example.org" });

        // Matching ignores case: the lower-cased computer name, the capitalised user name and the
        // upper-case id are all caught. The computer name and the extra value both contain the
        // user name, so they must be replaced before it, or a stray <user> would be left inside
        // them. The extra value given to the Redactor comes out as <id>.
        Assert.Equal("<id> <computer> <user> <ip> <mac> <id> ok",
            redactor.Apply("alice@example.org alice-pc Alice 192.168.1.20 AA-BB-CC-DD-EE-FF 0123456789ABCDEF ok"));
    }

    [Fact]
    public void Slow_causes_are_ranked_heaviest_first_and_only_past_their_thresholds()
    {
        const long Gb = 1L << 30;
        // Only the 3 GB input can give the disk-full cause's Value of 3.0, so that Value is
        // reported in whole GB of the bytes passed in.
        var causes = SlowPcDoctor.Rank(new SlowInputs(100 * Gb, 3 * Gb, 2, 16 * Gb, 1 * Gb, 25, 1));
        Assert.Equal(new[] { SlowCauseKind.DiskFailing, SlowCauseKind.DiskFull, SlowCauseKind.Memory, SlowCauseKind.Crashes, SlowCauseKind.Startup },
            causes.Select(c => c.Kind));
        Assert.Equal(SlowFix.Clean, causes[1].Fix);
        Assert.Equal(3.0, causes[1].Value);

        // Healthy inputs rank nothing, and a startup count equal to StartupLimit is not past the
        // limit, so the threshold is exclusive.
        Assert.Empty(SlowPcDoctor.Rank(new SlowInputs(100 * Gb, 50 * Gb, 0, 16 * Gb, 8 * Gb, SlowPcDoctor.StartupLimit, 0)));
        // All-null inputs, with nothing measured, give an empty ranking rather than an exception.
        Assert.Empty(SlowPcDoctor.Rank(new SlowInputs(null, null, null, null, null, null, null)));
    }

    [Theory]
    [InlineData(500, 49, true)]   // over 90 % used
    [InlineData(500, 60, false)]
    [InlineData(60, 9, true)]     // under 10 GB free
    public void Space_is_low_by_the_capacity_warning_rule(long totalGb, long freeGb, bool low) =>
        Assert.Equal(low, SpaceGuard.IsLow(totalGb << 30, freeGb << 30));

    /// <summary>
    /// The drive reader throws, and RunIfDue returns null instead of letting the exception escape.
    /// </summary>
    [Fact]
    public void Space_guard_makes_no_engine_when_the_system_drive_cannot_be_read()
    {
        // An unreadable drive is not low: no engine is made and nothing is cleaned.
        Assert.Null(SpaceGuard.RunIfDue(new ScheduleConfig { SpaceGuard = true }, () => throw new InvalidOperationException(), default));
    }

    [Fact]
    public void Ghost_tasks_removed_in_two_quick_runs_each_restore_their_own()
    {
        using var tasks = new TempDir();
        using var backups = new TempDir();
        tasks.File("A", "<Task>a</Task>");
        tasks.File("B", "<Task>b</Task>");
        // The files A and B are the tasks' XML in the task folder, and the predicate approves
        // every task. Both runs write into the same backup folder.
        var first = GhostTasks.Remove([new GhostTask(@"\A", @"C:\gone\a.exe")], tasks.Path, backups.Path, _ => true, record: false);
        GhostTasks.Remove([new GhostTask(@"\B", @"C:\gone\b.exe")], tasks.Path, backups.Path, _ => true, record: false);

        var created = new List<string>();
        // Restore hands the creator the task name and the path of the backed-up XML. The result
        // shows that the first run's id finds only its own backup even after a second run followed
        // it.
        Assert.True(GhostTasks.Restore(first.Id, backups.Path, (name, xml) => { created.Add(name + " " + File.ReadAllText(xml)); return true; }));
        Assert.Equal([@"\A <Task>a</Task>"], created);
    }

    [Fact]
    public void Autopilot_settings_change_is_recorded_and_undone()
    {
        var before = new ScheduleConfig { Cadence = ScheduleCadence.Weekly, Hour = 4, AutopilotDrivers = true };
        var after = new ScheduleConfig { Cadence = ScheduleCadence.Daily, Hour = 4, AutopilotDrivers = true, ReportFolder = "elsewhere" };
        Assert.True(AutopilotPlus.Differs(before, after));
        // The second pair differs only in ReportFolder and is not a difference, so Differs ignores
        // that field.
        Assert.False(AutopilotPlus.Differs(after, new ScheduleConfig { Cadence = ScheduleCadence.Daily, Hour = 4, AutopilotDrivers = true }));

        after.Save();
        AutopilotPlus.RecordChange(before, after);
        // The shared history can hold earlier records, so the last entry whose undo action is
        // autopilot.set is taken.
        var undo = ActionHistory.Default.Read().Select(r => r.Entry).OfType<HistoryEntry>().Last(e => e.Undo.GetValueOrDefault("action") == "autopilot.set").Undo;
        Assert.True(AutopilotPlus.Restore(undo));

        var restored = ScheduleConfig.Load();
        // Cadence comes back from the before state, while ReportFolder keeps the saved value, so
        // Restore rewrites only the fields it recorded.
        Assert.Equal((ScheduleCadence.Weekly, 4, true, false, "elsewhere"),
            (restored.Cadence, restored.Hour, restored.AutopilotDrivers, restored.AutopilotReport, restored.ReportFolder));
        // Saving a default config leaves no changed schedule on disk for the other tests.
        new ScheduleConfig().Save();
    }
}
