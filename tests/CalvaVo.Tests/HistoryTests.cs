/*
 * Checks that history entries written to the one history file read back intact. A damaged line
 * comes back as a record with a problem instead of throwing, and a read-only history refuses to
 * append.
 */
using CalvaVo.Core.History;

namespace CalvaVo.Tests;

public sealed class HistoryTests
{
    [Fact]
    public void Entries_round_trip_and_a_damaged_line_is_reported_not_thrown()
    {
        using var dir = new TempDir();
        var history = new ActionHistory(dir.Path);
        var entry = new HistoryEntry { Kind = HistoryKind.Uninstall, Summary = "removed", Outcome = HistoryOutcome.Partial, Reversible = Reversibility.Yes };
        entry.Undo["action"] = "leftovers.restore";
        Assert.True(history.Append(entry));
        // Adds a broken line after the single entry in the one history file.
        File.AppendAllText(Directory.GetFiles(dir.Path).Single(), "{not json" + Environment.NewLine);

        var records = history.Read();

        Assert.Equal(2, records.Count);
        var back = records[0].Entry!;
        Assert.Equal((entry.Id, HistoryKind.Uninstall, HistoryOutcome.Partial, "leftovers.restore"),
            (back.Id, back.Kind, back.Outcome, back.Undo["action"]));
        Assert.Null(records[1].Entry);
        Assert.Equal(2, records[1].Line);
        Assert.NotEmpty(records[1].Problem);
        // A read-only history returns false from Append instead of writing.
        Assert.False(new ActionHistory(dir.Path, readOnly: true).Append(entry));
    }
}
