/*
 * Wraps a startup entry for a toggleable list row. Display text, size, state colour and the
 * protected label are computed once from the entry. IsEnabled starts from the entry, stays mutable
 * and raises change notifications. Protected entries show a label and cannot be toggled.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalvaVo.Core;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Startup;

namespace CalvaVo.App;

public sealed class StartupRow(StartupEntry entry, Strings strings) : INotifyPropertyChanged
{
    public StartupEntry Entry { get; } = entry;
    public string Name { get; } = entry.Name;
    /// <summary>
    /// Skips a blank publisher, so the detail may be only the source label.
    /// </summary>
    public string Detail { get; } = string.Join(" · ",
        new[] { string.IsNullOrWhiteSpace(entry.Publisher) ? null : entry.Publisher, entry.SourceLabel }
            .Where(x => x != null));
    public string Command { get; } = entry.Command;
    public string Size { get; } = entry.ExecutableBytes > 0 ? RainEngine.FormatSize(entry.ExecutableBytes) : "";
    /// <summary>
    /// Empty text for unprotected entries, which HasProtectedLabel turns into false.
    /// </summary>
    public string ProtectedLabel { get; } = entry.IsProtected ? strings["startup.protected"] : "";
    public bool HasProtectedLabel => ProtectedLabel.Length > 0;
    public bool CanToggle { get; } = !entry.IsProtected;
    /// <summary>
    /// Fixed from the entry's initial state and does not follow later IsEnabled changes.
    /// </summary>
    public Brush StateBrush { get; } =
        entry.IsEnabled ? StatusBrushes.Good : StatusBrushes.Dim;

    private bool _isEnabled = entry.IsEnabled;
    public bool IsEnabled
    {
        get => _isEnabled;
        // Setting the same value is a no-op with no notification.
        set { if (_isEnabled == value) return; _isEnabled = value; Raise(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the caller's name, so the IsEnabled setter reports "IsEnabled".
    /// </summary>
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
