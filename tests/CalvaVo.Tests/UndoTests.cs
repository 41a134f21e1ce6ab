/*
 * Checks UndoAnything: entries with no recognised undo action are refused. Undoing a quarantine
 * restores the file, drops it from the quarantine and logs an undone entry in the default history.
 */
using CalvaVo.Core.History;
using CalvaVo.Core.Licensing;
using CalvaVo.Core.Shield;

namespace CalvaVo.Tests;

public sealed class UndoTests
{
    [Fact]
    public void An_entry_without_a_known_undo_action_is_refused()
    {
        Assert.False(UndoAnything.Undo(null).Ok);
        Assert.False(UndoAnything.Undo(new HistoryEntry()).Ok);
        var (ok, message) = UndoAnything.Undo(new HistoryEntry { Undo = { ["action"] = "format.disk", ["id"] = "x" } });
        Assert.False(ok);
        Assert.NotEmpty(message);
    }

    [Fact]
    public void Undo_of_a_quarantine_puts_the_file_back_and_is_counted()
    {
        using var dir = new TempDir();
        var path = dir.File("suspect.exe", "payload");
        var item = new Quarantine().Take(path, "test");
        // Take records its own history entry, which is found by the quarantine item's id, taking
        // the last match in the default history.
        var taken = ActionHistory.Default.Read().Select(r => r.Entry)
            .Last(e => e?.Undo.GetValueOrDefault("id") == item.Id)!;

        var (ok, _) = UndoAnything.Undo(taken);

        Assert.True(ok);
        Assert.Equal("payload", File.ReadAllText(path));
        Assert.DoesNotContain(new Quarantine().Items(), i => i.Id == item.Id);
        // The undo is logged as an entry whose After maps UndoneKey to the original entry's id.
        Assert.Contains(ActionHistory.Default.Read(), r => r.Entry?.After.GetValueOrDefault(TrialResults.UndoneKey) == taken.Id.ToString());
        // The stored copy is gone: a second undo has nothing to put back.
        Assert.False(UndoAnything.Undo(taken).Ok);
    }
}
