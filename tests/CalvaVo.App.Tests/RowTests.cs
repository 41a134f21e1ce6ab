using CalvaVo.Core;
using CalvaVo.Core.Hardware;
using CalvaVo.Core.History;
using CalvaVo.Core.Knowledge;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Scanning;

namespace CalvaVo.App.Tests;

/// <summary>The row rules the Clean and History pages rest on (they run where WPF does: on Windows).</summary>
public sealed class RowTests
{
    /// <summary>
    /// English texts; the assertions compare against these.
    /// </summary>
    private static readonly Strings Strings = Strings.Load("en");

    [Fact]
    public void Only_unblocked_file_deletes_can_be_ticked_and_recommended_ones_start_ticked()
    {
        var entry = new KnowledgeEntry { Id = "temp.user", Title = "t" };
        // Only the action, blocker and recommended flag vary between rows.
        FindingRow Row(ActionKind action, string? blocker, bool recommended) => new(new ScanFinding
        {
            KnowledgeId = "temp.user", Action = action, Blocker = blocker, RecommendedByDefault = recommended,
            Notice = "crash-evidence:3", Bytes = 2048, Evidence = EvidenceTag.Measured,
        }, entry, Strings);

        var plain = Row(ActionKind.DeleteFiles, null, true);
        Assert.True(plain.CanBeSelected && plain.IsSelected);
        // 2048 bytes reads as "2 KB".
        Assert.Equal("2 KB", plain.Size);
        // The count after "crash-evidence:" appears in the notice text.
        Assert.Contains("3", plain.NoticeText);
        Assert.False(Row(ActionKind.DeleteFiles, "pending-reboot:x", false).CanBeSelected);
        Assert.Equal(Strings["blocker.pending-reboot"], Row(ActionKind.DeleteFiles, "pending-reboot:x", false).BlockerText);
        // A non-file action can't be ticked even without a blocker.
        Assert.False(Row(ActionKind.SystemCommand, null, false).CanBeSelected);
    }

    [Fact]
    public void A_part_named_by_a_string_key_shows_its_text_and_a_plain_name_stays()
    {
        PartRow Row(string name) => new(new Part { Group = "hw.group.temperature", Name = name }, Strings);
        // A name that is a string key shows its text; any other name is shown unchanged.
        Assert.Equal("No temperature reading", Row("hw.name.notemperature").Name);
        Assert.Equal("Samsung SSD 980", Row("Samsung SSD 980").Name);
    }

    [Fact]
    public void History_rows_name_the_outcome_and_list_the_evidence()
    {
        // The rows read the Accent brush from application resources; an Application is created and
        // Accent set only if missing.
        _ = System.Windows.Application.Current ?? new System.Windows.Application();
        System.Windows.Application.Current!.Resources["Accent"] ??= System.Windows.Media.Brushes.Blue;
        var entry = new HistoryEntry { Kind = HistoryKind.Clean, Summary = "s", Outcome = HistoryOutcome.Partial, DetailsOmitted = 2 };
        entry.Evidence.Add(new HistoryEvidence("freed", null, EvidenceLevel.Direct, EvidenceSourceKind.CalvaVoMeasurement));

        var row = new HistoryRow(new HistoryRecord(entry, "f", 1, ""), Strings);
        // A record without an entry shows its file, line and error, and gets Guid.Empty as its id.
        var broken = new HistoryRow(new HistoryRecord(null, "2026-01.jsonl", 7, "bad json"), Strings);

        Assert.Equal(Strings["history.outcome.Partial"], row.OutcomeLabel);
        // Evidence with a null value shows the no-data text.
        Assert.Contains("freed: " + Strings["evidence.nodata"], row.DetailText);
        // Two omitted details end the text with "… +2".
        Assert.EndsWith("… +2", row.DetailText);
        Assert.Equal("2026-01.jsonl, line 7: bad json", broken.Summary);
        Assert.Equal(Guid.Empty, broken.EntryId);
    }
}
