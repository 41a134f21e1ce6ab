using CalvaVo.Core;
using CalvaVo.Core.History;
using CalvaVo.Core.Scanning;

namespace CalvaVo.Tests;

/// <summary>
/// TMPDIR is changed process-wide, so these tests must not run alongside others in the env
/// collection.
/// </summary>
[Collection("env")]
public sealed class CleanTests
{
    [Fact]
    public void Scan_then_clean_removes_only_old_temp_files_and_records_it()
    {
        using var dir = new TempDir();
        var oldA = dir.File("old-a.tmp", new string('a', 1000), daysOld: 3);
        var oldB = dir.File("old-b.log", new string('b', 500), daysOld: 2);
        // Written just now, so it is younger than the cut-off and must survive the clean.
        var fresh = dir.File("fresh.tmp", "new");
        var previous = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", dir.Path + "/");
        try
        {
            var engine = new RainEngine();
            var finding = Assert.Single(engine.Scan().Findings, f => f.KnowledgeId == "temp.user");
            Assert.Equal(2, finding.ItemCount);
            // 1000 + 500 bytes from the two old files.
            Assert.Equal(1500, finding.Bytes);
            Assert.Equal("Your temporary files", engine.Knowledge.Get(finding.KnowledgeId, "en").Title);

            // A dry run counts what it would remove but leaves both files in place.
            var preview = engine.Execute(new[] { finding }, dryRun: true);
            Assert.Equal(2, preview.RemovedCount);
            Assert.True(File.Exists(oldA) && File.Exists(oldB));

            // The same targets with a Blocker set. It must be skipped with its reason, so the
            // removed count stays at 2 and is not doubled.
            var blocked = new ScanFinding { KnowledgeId = "temp.user", Action = ActionKind.DeleteFiles, Targets = finding.Targets, Blocker = "pending-reboot" };
            var result = engine.Execute(new[] { finding, blocked }, dryRun: false);
            Assert.Equal(2, result.RemovedCount);
            Assert.Equal(1500, result.FreedBytes);
            Assert.Contains(result.Skipped, s => s.Contains("pending-reboot"));
            Assert.False(File.Exists(oldA) || File.Exists(oldB));
            Assert.True(File.Exists(fresh));
            Assert.True(File.Exists(result.JournalPath));
            // The history entry links back to this run's journal.
            Assert.Contains(ActionHistory.Default.Read(), r => r.Entry is { Kind: HistoryKind.Clean } e
                && e.After.GetValueOrDefault("journal") == result.JournalPath);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", previous);
        }
    }

    [Fact]
    public async Task A_command_that_writes_more_than_a_pipe_holds_still_finishes()
    {
        // About 1 MB of output is more than an OS pipe buffer holds. If the output isn't drained,
        // the child blocks and Execute never returns, which the 30 s race below catches.
        var command = new ScanFinding { KnowledgeId = "component.store", Action = ActionKind.SystemCommand, Command = "head -c 1000000 /dev/zero" };
        var run = Task.Run(() => new RainEngine().Execute(new[] { command }, dryRun: false));

        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
        Assert.Empty((await run).Errors);
    }

    [Fact]
    public void Folder_contents_leave_out_files_younger_than_the_cut_off()
    {
        using var dir = new TempDir();
        dir.File("old.txt", "12345", daysOld: 2);
        dir.File("new.txt", "1");
        dir.File("sub/old.txt", "123", daysOld: 5);
        // Writing sub/old.txt made the folder look new. Back-dating it lets the cut-off treat sub
        // as one old target.
        Directory.SetLastWriteTime(Path.Combine(dir.Path, "sub"), DateTime.Now.AddDays(-5));

        var (_, allBytes, allCount) = FolderContents.Measure(dir.Path, default);
        var (targets, bytes, count) = FolderContents.Measure(dir.Path, default, TimeSpan.FromDays(1));

        // Without a cut-off: 5 + 1 + 3 = 9 bytes in 3 items. With a one-day cut-off, new.txt drops
        // out: 8 bytes in 2 items.
        Assert.Equal((9L, 3), (allBytes, allCount));
        Assert.Equal((8L, 2), (bytes, count));
        Assert.Contains(targets, t => t.IsDirectory && t.Bytes == 3);
        // A missing folder measures as empty rather than throwing.
        Assert.Equal(0, FolderContents.Measure(Path.Combine(dir.Path, "missing"), default).Count);
    }

    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(5L * 1024 * 1024, "5 MB")]
    [InlineData(3L << 40, "3 TB")]
    public void Sizes_read_in_the_largest_whole_unit(long bytes, string expected)
    {
        // Invariant culture fixes the decimal separator as ".", so "1.5 KB" matches on any
        // machine.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        Assert.Equal(expected, RainEngine.FormatSize(bytes));
    }
}
