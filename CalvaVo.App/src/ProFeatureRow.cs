/*
 * A bindable view model for one feature card. Its identity and appearance are required init-only
 * properties that are fixed once created. The mutable status properties raise PropertyChanged on
 * every set, even when the value is the same. Result and OpenPath also notify their derived
 * HasResult and HasOpen flags.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalvaVo.Core;
using CalvaVo.Core.History;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Programs;
using CalvaVo.Core.ProFeatures;
using CalvaVo.Core.Scheduling;
using CalvaVo.Core.Startup;

namespace CalvaVo.App;

/// One Pro feature as shown on the features page.
public sealed class ProFeatureRow : INotifyPropertyChanged
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }

    public required string Short { get; init; }

    public required string Icon { get; init; }

    public required Brush Orb { get; init; }
    public string ActionLabel { get => _actionLabel; set { _actionLabel = value; Raise(); } }
    public string Badge { get => _badge; set { _badge = value; Raise(); } }
    public Brush BadgeBrush { get => _badgeBrush; set { _badgeBrush = value; Raise(); } }
    public bool CanRun { get => _canRun; set { _canRun = value; Raise(); } }
    public string Busy { get => _busy; set { _busy = value; Raise(); } }
    /// <summary>
    /// HasResult is computed, so its change must be raised by hand whenever Result is set.
    /// </summary>
    public string Result { get => _result; set { _result = value; Raise(); Raise(nameof(HasResult)); } }
    public bool HasResult => _result.Length > 0;

    public Brush ResultBrush { get => _resultBrush; set { _resultBrush = value; Raise(); } }

    public string OpenPath
    {
        get => _openPath;
        set { _openPath = value; Raise(); Raise(nameof(HasOpen)); }
    }
    /// <summary>
    /// An empty OpenPath hides the open action. It becomes visible only after a feature stores a
    /// path.
    /// </summary>
    public bool HasOpen => _openPath.Length > 0;
    /// <summary>
    /// Unlike the properties above, OpenLabel raises no change notification, so it must be set
    /// before binding.
    /// </summary>
    public string OpenLabel { get; set; } = "";

    /// <summary>
    /// Every string starts empty, so the Has* flags start false and Length never meets null.
    /// </summary>
    private string _busy = "", _result = "", _actionLabel = "", _badge = "", _openPath = "";
    private bool _canRun = true;
    private Brush _resultBrush = StatusBrushes.Good;
    private Brush _badgeBrush = StatusBrushes.Dim;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
