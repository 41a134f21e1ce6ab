/*
 * Turns core results (games, boost and Autopilot steps, drives, drivers, restore points, scan
 * findings, devices, hardware parts, runtimes, Shield hits, quarantined files) into rows the WPF
 * views bind to. Each constructor reads its source record once: it resolves text through the
 * Strings indexer, formats sizes with RainEngine.FormatSize, and picks brushes. After construction
 * only IsSelected and IsExpanded change. The rows that implement INotifyPropertyChanged raise
 * PropertyChanged for these only when the value actually changes. Rows a user can tick or act on
 * keep their source object (Game, Update, Finding, Runtime, Hit) so callers can work on the chosen
 * rows directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using CalvaVo.Core;
using CalvaVo.Core.Boost;
using CalvaVo.Core.Execution;
using CalvaVo.Core.Hardware;
using CalvaVo.Core.Knowledge;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Rescue;
using CalvaVo.Core.Runtimes;
using CalvaVo.Core.Scanning;
using CalvaVo.Core.Shield;

namespace CalvaVo.App;

public sealed class GameRow : INotifyPropertyChanged
{
    public GameRow(DetectedGame game, Strings strings)
    {
        Game = game;
        Name = game.Name;
        // Each reason key of the form "key:value" is shown as the translated key followed by the
        // raw value. A key without a colon is translated whole. With no reason keys, the line ends
        // in ": " and nothing after it.
        WhyLine = strings["boost.why"] + ": " + Translate(game.ReasonKeys, strings);
        PathLine = game.ExecutablePath;
        Memory = RainEngine.FormatSize(game.WorkingSetBytes);
        ConfidenceText = $"{game.Confidence}%";
        // The threshold is inclusive: confidence 85 gets the Good brush, 84 gets Warn.
        var high = game.Confidence >= 85;
        ConfidenceBrush = high ? StatusBrushes.Good : StatusBrushes.Warn;
        // Every row creates its own frozen border brush of the same fixed color.
        BorderBrush = Frozen(Color.FromRgb(35, 42, 52));
    }

    public DetectedGame Game { get; }
    public string Name { get; }
    public string WhyLine { get; }
    public string PathLine { get; }
    public string Memory { get; }
    public string ConfidenceText { get; }
    public System.Windows.Media.Brush ConfidenceBrush { get; }
    public System.Windows.Media.Brush BorderBrush { get; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Returning early on an equal value avoids a redundant PropertyChanged and any binding
        // loop it could start.
        set { if (_isSelected == value) return; _isSelected = value; Raise(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so Raise() inside IsSelected reports
    /// "IsSelected".
    /// </summary>
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private static string Translate(IReadOnlyList<string> keys, Strings strings) =>
        string.Join(", ", keys.Select(key =>
        {
            // Only the first colon splits the key. Everything after it, including further colons,
            // is kept as the untranslated value.
            var index = key.IndexOf(':');
            return index >= 0 ? strings[key[..index]] + " " + key[(index + 1)..] : strings[key];
        }));

    private static System.Windows.Media.Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush read-only, which lets WPF use it from any thread and skip
        // change tracking.
        brush.Freeze();
        return brush;
    }
}

public sealed class BoostStepRow
{
    public BoostStepRow(BoostStep step, Strings strings)
    {
        // The step id doubles as the localization key for the step's label.
        Text = strings[step.Id];
        Detail = step.Detail;
        Mark = step.Applied ? "✓" : "–";
        MarkBrush = step.Applied ? StatusBrushes.Good : StatusBrushes.Dim;
    }

    public string Text { get; }
    public string Detail { get; }
    public string Mark { get; }
    public System.Windows.Media.Brush MarkBrush { get; }
}

public sealed class DriveRow
{
    /// <summary>
    /// freeOf is a format string that receives the formatted free size as {0} and the total size as
    /// {1}.
    /// </summary>
    public DriveRow(DriveProfile drive, string freeOf)
    {
        Letter = drive.Letter;
        // Used space is derived from free space, e.g. FreePercent 30 gives a bar filled to 70.
        UsedPercent = 100 - drive.FreePercent;
        Caption = string.Format(freeOf,
            RainEngine.FormatSize(drive.FreeBytes),
            RainEngine.FormatSize(drive.TotalBytes));
        // IsCritical is tested before IsTight, so a drive flagged as both gets the critical color.
        Bar = drive.IsCritical
            ? new SolidColorBrush(Color.FromRgb(180, 35, 54))
            : drive.IsTight
                ? new SolidColorBrush(Color.FromRgb(146, 96, 0))
                : new SolidColorBrush(Color.FromRgb(22, 115, 69));
        Bar.Freeze();
    }

    public string Letter { get; }
    public double UsedPercent { get; }
    public string Caption { get; }
    public System.Windows.Media.Brush Bar { get; }
}

public sealed class AvailableDriverRow : INotifyPropertyChanged
{
    public AvailableDriverRow(CalvaVo.Core.Drivers.AvailableDriverUpdate update)
    {
        Update = update;
        Title = update.Title;
        // Manufacturer, model and date are joined with " · ", skipping any that are blank. A null
        // DriverDate simply drops out instead of leaving an empty segment.
        Detail = string.Join(" · ", new[] { update.Manufacturer, update.DriverModel, update.DriverDate?.ToString("yyyy-MM-dd") }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        // A size of zero or less shows nothing rather than a formatted "0".
        Size = update.SizeBytes > 0 ? RainEngine.FormatSize(update.SizeBytes) : "";
    }

    public CalvaVo.Core.Drivers.AvailableDriverUpdate Update { get; }
    public string Title { get; }
    public string Detail { get; }
    public string Size { get; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected == value) return; _isSelected = value; Raise(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class InstalledDriverRow
{
    public InstalledDriverRow(CalvaVo.Core.Drivers.InstalledDriver driver)
    {
        DeviceName = driver.DeviceName;
        Detail = string.Join(" · ", new[] { driver.Manufacturer, driver.Version, driver.DeviceClass }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        // A driver with no date shows an empty age.
        Age = driver.Date?.ToString("yyyy-MM-dd") ?? "";
        // Drivers flagged WorthReviewing get the Warn brush for their age; all others are dimmed.
        AgeBrush = driver.WorthReviewing ? StatusBrushes.Warn : StatusBrushes.Dim;
    }

    public string DeviceName { get; }
    public string Detail { get; }
    public string Age { get; }
    public System.Windows.Media.Brush AgeBrush { get; }
}

public sealed class RestorePointRow
{
    public RestorePointRow(CalvaVo.Core.Drivers.RestorePoint point, Strings strings, bool pro)
    {
        SequenceNumber = point.SequenceNumber;
        Description = point.Description;
        Created = point.Created.ToString("yyyy-MM-dd HH:mm");
        // Without Pro, the label only gains a "  ·  Pro" suffix. The row itself does nothing to
        // stop a restore.
        RestoreLabel = strings["drivers.restore"] + (pro ? "" : "  ·  Pro");
    }

    public int SequenceNumber { get; }
    public string Description { get; }
    public string Created { get; }
    public string RestoreLabel { get; }
}

public sealed class FindingRow : INotifyPropertyChanged
{
    public FindingRow(ScanFinding finding, KnowledgeEntry entry, Strings strings)
    {
        Finding = finding;
        Entry = entry;
        // With no evidence data, a dash replaces the size so an unmeasured byte count is not shown
        // as a real figure.
        Size = finding.Evidence.Level == EvidenceLevel.NoData ? "—" : RainEngine.FormatSize(finding.Bytes);

        // The key comes from the lowercased enum name, e.g. RiskLevel.Mild looks up "risk.mild".
        RiskLabel = strings["risk." + finding.Risk.ToString().ToLowerInvariant()];
        WhatLabel = strings["detail.what"];
        WhyLabel = strings["detail.why"];
        CostLabel = strings["detail.cost"];
        CautionLabel = strings["detail.caution"];
        DetailsLabel = strings["action.details"];
        // Only the part of the blocker before its first colon selects the message. A blocker
        // without a colon is used whole.
        BlockerText = finding.Blocker is null ? null
            : strings["blocker." + finding.Blocker.Split(':')[0]];

        EvidenceLabel = strings[finding.Evidence.LabelKey];
        // A notice such as "low:5" becomes string.Format(strings["notice.low"], "5"). Only the
        // text between the first and second colon fills {0}, and a notice with no colon passes "".
        NoticeText = finding.Notice is null ? null
            : string.Format(strings["notice." + finding.Notice.Split(':')[0]],
                finding.Notice.Split(':').ElementAtOrDefault(1) ?? "");

        // The initial tick is written to the field, so no PropertyChanged is raised while the row
        // is being built.
        _isSelected = finding.RecommendedByDefault;
    }

    public ScanFinding Finding { get; }
    public KnowledgeEntry Entry { get; }

    /// <summary>
    /// These texts are read through to the knowledge entry on every get instead of being copied.
    /// </summary>
    public string Title => Entry.Title;
    public string What => Entry.What;
    public string Why => Entry.Why;
    public string Cost => Entry.Cost;
    public string Caution => Entry.Caution;
    public bool HasCaution => !string.IsNullOrWhiteSpace(Entry.Caution);
    public string Size { get; }
    public string RiskLabel { get; }
    public string WhatLabel { get; }
    public string WhyLabel { get; }
    public string CostLabel { get; }
    public string CautionLabel { get; }
    public string DetailsLabel { get; }
    public string? BlockerText { get; }
    public bool HasBlocker => BlockerText is not null;
    public string EvidenceLabel { get; }
    public string? NoticeText { get; }
    public bool HasNotice => NoticeText is not null;

    /// <summary>
    /// Only DeleteFiles findings with no blocker may be ticked.
    /// </summary>
    public bool CanBeSelected => Finding.Action == ActionKind.DeleteFiles && Finding.Blocker is null;

    /// <summary>
    /// The brush is looked up in the application resources on every read. RiskLevel.Safe and Mild
    /// map to their own keys, and every other level uses "RiskConsidered".
    /// </summary>
    public System.Windows.Media.Brush RiskBrush => (System.Windows.Media.Brush)System.Windows.Application.Current
        .Resources[Finding.Risk switch
        {
            RiskLevel.Safe => "RiskSafe",
            RiskLevel.Mild => "RiskMild",
            _ => "RiskConsidered",
        }];

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            Raise();
        }
    }

    private bool _isExpanded;
    /// <summary>
    /// IsExpanded is view state only and does not affect the finding or the selection.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            Raise();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed record LanguageOption(string Code, string Name)
{
    // Each language by its own native name.
    private static readonly Dictionary<string, string> NativeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bg"] = "Български",
        ["en"] = "English",
        ["ru"] = "Русский",
        ["de"] = "Deutsch",
        ["es"] = "Español",
        ["tr"] = "Türkçe",
        ["pt"] = "Português (Brasil)",
        ["zh"] = "简体中文",
        ["ja"] = "日本語",
        ["ko"] = "한국어",
        ["vi"] = "Tiếng Việt",
        ["id"] = "Bahasa Indonesia",
        ["th"] = "ไทย",
    };

    /// <summary>
    /// The lookup ignores case but Code keeps the caller's spelling. An unknown code falls back to
    /// its upper-case form, e.g. "fr" is shown as "FR".
    /// </summary>
    public static LanguageOption For(string code) =>
        new(code, NativeNames.TryGetValue(code, out var name) ? name : code.ToUpperInvariant());

    /// <summary>
    /// Controls that display an item through ToString show the native name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>One Autopilot step; the step id is its localization key.</summary>
public sealed class AutopilotRow
{
    /// <summary>
    /// The state picks the mark and brush together. Failed uses the same 180,35,54 color as a
    /// critical drive, and any state not listed falls back to a dimmed dash.
    /// </summary>
    public AutopilotRow(AutopilotStep step, Strings strings)
    {
        Text = strings[step.Id];
        Detail = step.Detail;
        (Mark, MarkBrush) = step.State switch
        {
            StepState.Done => ("✓", StatusBrushes.Good),
            StepState.Failed => ("✕", StatusBrushes.Frozen(180, 35, 54)),
            StepState.Working => ("…", StatusBrushes.Warn),
            _ => ("–", StatusBrushes.Dim),
        };
    }

    public string Text { get; }
    public string Detail { get; }
    public string Mark { get; }
    public System.Windows.Media.Brush MarkBrush { get; }
}

/// <summary>One device without a working driver.</summary>
public sealed class DeviceRow
{
    public DeviceRow(UndrivenDevice device, Strings strings)
    {
        Name = device.Name;
        // Only the first hardware id is shown. An empty list yields null, which the blank filter
        // removes.
        Detail = string.Join(" · ", new[] { device.Class, device.HardwareIds.FirstOrDefault() }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        // The device's Reason is a localization key, not display text.
        Reason = strings[device.Reason];
    }

    public string Name { get; }
    public string Detail { get; }
    public string Reason { get; }
}

/// <summary>One hardware part; Group is the localized heading the Hardware page groups by.</summary>
public sealed class PartRow
{
    public PartRow(Part part, Strings strings)
    {
        // Both Group and Name are localization keys, so parts group under the translated heading.
        Group = strings[part.Group];
        Name = strings[part.Name];
        Detail = part.Detail;
        Reading = part.Reading;
        ReadingBrush = part.IsWarning ? StatusBrushes.Frozen(180, 35, 54) : StatusBrushes.Dim;
        // A null NoteKey leaves Note null, which makes HasNote false.
        Note = part.NoteKey is null ? null : strings[part.NoteKey];
    }

    public string Group { get; }
    public string Name { get; }
    public string Detail { get; }
    public string? Reading { get; }
    public System.Windows.Media.Brush ReadingBrush { get; }
    public string? Note { get; }
    public bool HasNote => !string.IsNullOrEmpty(Note);
}

/// <summary>One game runtime; a missing one starts ticked, an installed one cannot be ticked.</summary>
public sealed class RuntimeRow : INotifyPropertyChanged
{
    public RuntimeRow(Runtime runtime, Strings strings)
    {
        Runtime = runtime;
        Name = runtime.Name;
        Why = strings[runtime.WhyKey];
        // TrimEnd removes the trailing space when InstalledVersion is empty or null, leaving just
        // "✓".
        State = runtime.IsInstalled ? ("✓ " + runtime.InstalledVersion).TrimEnd() : strings["runtime.missing"];
        StateBrush = runtime.IsInstalled ? StatusBrushes.Good : StatusBrushes.Warn;
        // The initial tick is written to the field, so no PropertyChanged is raised during
        // construction.
        _isSelected = CanInstall;
    }

    public Runtime Runtime { get; }
    public string Name { get; }
    public string Why { get; }
    public string State { get; }
    public System.Windows.Media.Brush StateBrush { get; }
    public bool CanInstall => !Runtime.IsInstalled;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected == value) return; _isSelected = value; Raise(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>One suspicious file the Shield scan found; the hit id is its localization key.</summary>
public sealed class ScanHitRow(ScanHit hit, Strings strings)
{
    /// <summary>
    /// The hit is kept so that a quarantine request can act on the original finding.
    /// </summary>
    public ScanHit Hit { get; } = hit;
    public string Text { get; } = strings[hit.Id];
    public string Path { get; } = hit.Path;
    public string Detail { get; } = hit.Detail;
    public bool CanQuarantine { get; } = hit.CanQuarantine;
    public string QuarantineLabel { get; } = strings["shield.quarantine"];
    /// <summary>
    /// Severity is compared by enum order: Serious and everything above it get the red brush, and
    /// lower levels get Warn.
    /// </summary>
    public System.Windows.Media.Brush LevelBrush { get; } =
        hit.Level >= Severity.Serious ? StatusBrushes.Frozen(180, 35, 54) : StatusBrushes.Warn;
}

/// <summary>One file held in quarantine.</summary>
public sealed class QuarantineRow(QuarantinedItem item, Strings strings)
{
    /// <summary>
    /// The row does not keep the item, so Id is its only link back to the quarantined file for
    /// restore or delete.
    /// </summary>
    public string Id { get; } = item.Id;
    public string Path { get; } = item.OriginalPath;
    /// <summary>
    /// The capture time is converted from UTC to local time before formatting.
    /// </summary>
    public string Detail { get; } = $"{item.TakenUtc.LocalDateTime:yyyy-MM-dd HH:mm} · {RainEngine.FormatSize(item.Size)} · {item.Reason}";
    public string RestoreLabel { get; } = strings["shield.restore"];
    public string DeleteLabel { get; } = strings["shield.delete"];
}

/// <summary>The support tool of a maker whose hardware is in this PC.</summary>
public sealed record VendorRow(string Name, string Url, string OpenLabel);
