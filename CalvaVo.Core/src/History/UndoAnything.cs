/*
 * Reverses one history entry by reading the "action" and "id" values from its undo map and passing
 * them to the matching restore. When a restore that needs an id has none, the request falls to the
 * default refusal. IO, access, JSON and invalid-operation errors come back as a failed result
 * carrying the exception's message. A successful undo is itself written to the history as not
 * reversible, with the undone entry's id stored under the trial's undo key.
 */
using CalvaVo.Core.Boost;
using CalvaVo.Core.Licensing;
using CalvaVo.Core.ProFeatures;
using CalvaVo.Core.Programs;
using CalvaVo.Core.Shield;

namespace CalvaVo.Core.History;

/// <summary>History → Undo: hands an entry's undo action to the restore that belongs to it.</summary>
public static class UndoAnything
{
    public static (bool Ok, string Message) Undo(HistoryEntry? entry)
    {
        if (entry is null) return (false, "This entry can't be read.");
        var id = entry.Undo.GetValueOrDefault("id");
        var action = entry.Undo.GetValueOrDefault("action");
        bool ok;
        try
        {
            switch (action)
            {
                case "leftovers.restore" when id is not null:
                    ok = DeepUninstall.Restore(id);
                    break;
                case "ghosttasks.restore" when id is not null:
                    ok = GhostTasks.Restore(id);
                    break;
                case "autopilot.set":
                    // Autopilot takes the whole undo map rather than an id, so it needs no id.
                    ok = AutopilotPlus.Restore(entry.Undo);
                    break;
                case "quarantine.restore" when id is not null:
                    ok = new Quarantine().Restore(id);
                    break;
                case "turbo.stop":
                    var turbo = new TurboMode();
                    if (!turbo.IsOn) return (false, "Turbo Mode is already off.");
                    var paused = turbo.Paused().Count;
                    // The paused count is read before stopping, and success needs Stop to return
                    // that same number. For example, 4 paused and 3 returned is reported as not
                    // everything put back.
                    ok = turbo.Stop() == paused;
                    break;
                default:
                    return (false, "This action can't be undone here.");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return (false, e.Message);
        }
        if (!ok) return (false, "Not everything could be put back.");

        // The trial's results count undos by this key.
        ActionHistory.Note(entry.Kind, "Undone: " + entry.Summary, true, Reversibility.No,
            after: new Dictionary<string, string> { [TrialResults.UndoneKey] = entry.Id.ToString() });
        return (true, "Undone.");
    }
}
