/*
 * Wraps one startup entry as a selectable list row, computing its name and detail text once and
 * notifying bound views whenever the selection flag is set.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CalvaVo.Core.Localization;
using CalvaVo.Core.ProFeatures;
using CalvaVo.Core.Startup;

namespace CalvaVo.App;

public sealed class FasterRow(StartupEntry entry) : INotifyPropertyChanged
{
    public StartupEntry Entry { get; } = entry;
    public string Name { get; } = entry.Name;
    /// <summary>
    /// Joins publisher, source label and formatted executable size with " · "; an empty publisher
    /// or a zero size drops that part and its separator, leaving just the source label when both
    /// are missing.
    /// </summary>
    public string Detail { get; } =
        (entry.Publisher.Length > 0 ? entry.Publisher + " · " : "")
        + entry.SourceLabel
        + (entry.ExecutableBytes > 0 ? " · " + CalvaVo.Core.RainEngine.FormatSize(entry.ExecutableBytes) : "");

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Raises the change event on every set, even when the value is unchanged.
        set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
