/*
 * Turns one HistoryRecord into fixed display strings and brushes, all computed in the constructor.
 * The only state that changes later is IsExpanded. A record without an Entry comes from an
 * unreadable history line and becomes a warning row that names the file, the line and the problem.
 * For a readable entry, DetailText combines before/after values, evidence with its source tag, the
 * revert hint, the detail lines and a count of omitted details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using CalvaVo.Core;
using CalvaVo.Core.Localization;
using CalvaVo.Core.History;
using CalvaVo.Core.Scheduling;

namespace CalvaVo.App;

/// One history entry ready to draw.
public sealed class HistoryRow : INotifyPropertyChanged
{
    private bool _isExpanded;

    public HistoryRow(HistoryRecord record, Strings strings, bool canUndo = false, bool pro = true)
    {
        DetailsLabel = strings["action.details"];
        // When not Pro, the undo label gets the locked text appended. Whether undo is allowed is
        // still set separately by canUndo.
        UndoLabel = pro ? strings["history.undo"] : strings["history.undo"] + "  ·  " + strings["pro.locked"];
        CanUndo = canUndo;
        // Rows built from unreadable lines get Guid.Empty as their id.
        EntryId = record.Entry?.Id ?? Guid.Empty;

        var entry = record.Entry;
        if (entry == null)
        {
            When = "";
            KindLabel = strings["history.unreadable"];
            KindBrush = StatusBrushes.Warn;
            Summary = $"{record.File}, line {record.Line}: {record.Problem}";
            OutcomeLabel = ""; OutcomeBrush = StatusBrushes.Dim;
            ReversibleLabel = "";
            DetailText = "";
            return;
        }

        When = entry.When.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        // Localization keys are built from enum names. A Kind value X looks up "history.kind.X",
        // so each enum value needs a matching string.
        KindLabel = strings[$"history.kind.{entry.Kind}"];
        KindBrush = (Brush)System.Windows.Application.Current.Resources["Accent"];
        Summary = entry.Summary;
        OutcomeLabel = strings[$"history.outcome.{entry.Outcome}"];
        // Any outcome other than Ok or Partial is drawn in red.
        OutcomeBrush = entry.Outcome switch
        {
            HistoryOutcome.Ok => StatusBrushes.Good,
            HistoryOutcome.Partial => StatusBrushes.Warn,
            _ => StatusBrushes.Frozen(180, 35, 54),
        };
        ReversibleLabel = strings[$"history.reversible.{entry.Reversible}"];

        var lines = new System.Text.StringBuilder();
        // The union of keys shows values that exist on only one side. Before {a:1} and After {a:2,
        // b:3} give "a: 1 → 2" and "b: — → 3".
        foreach (var key in entry.Before.Keys.Union(entry.After.Keys))
            lines.AppendLine($"{key}: {entry.Before.GetValueOrDefault(key, "—")} → {entry.After.GetValueOrDefault(key, "—")}");
        foreach (var item in entry.Evidence)
            lines.AppendLine($"{item.Label}: {item.Value ?? strings["evidence.nodata"]}"
                             + $" ({strings[new EvidenceTag(item.Level, item.Source).LabelKey]})");
        if (entry.RevertHint != null) lines.AppendLine(entry.RevertHint);
        foreach (var detail in entry.Details) lines.AppendLine(detail);
        // Details left out of the entry are shown only as a count, for example "… +7".
        if (entry.DetailsOmitted > 0) lines.AppendLine($"… +{entry.DetailsOmitted}");
        // TrimEnd drops the final newline. If nothing was appended, DetailText is empty and
        // HasDetails is false.
        DetailText = lines.ToString().TrimEnd();
    }

    public string When { get; }
    public string KindLabel { get; }
    public Brush KindBrush { get; }
    public string Summary { get; }
    public string OutcomeLabel { get; }
    public Brush OutcomeBrush { get; }
    public string ReversibleLabel { get; }
    public string DetailText { get; }
    public string DetailsLabel { get; }
    public string UndoLabel { get; }
    public bool CanUndo { get; }
    public Guid EntryId { get; }

    public bool HasDetails => DetailText.Length > 0;
    public bool IsExpanded
    {
        get => _isExpanded;
        // The event is raised only when the value actually changes. This avoids redundant
        // notifications from two-way bindings.
        set { if (_isExpanded != value) { _isExpanded = value; Raise(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
