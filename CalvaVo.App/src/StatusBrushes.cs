/*
 * Supplies frozen solid-colour brushes for status indicators: a factory for any RGB colour plus
 * three shared instances.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalvaVo.App;

/// <summary>
/// The pages' own status colours.
/// </summary>
internal static class StatusBrushes
{
    public static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, so one instance can be shared across threads and
        // bindings.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Created once when the class is first used and shared by every row that reads them.
    /// </summary>
    public static readonly Brush Good = Frozen(22, 115, 69);
    public static readonly Brush Warn = Frozen(146, 96, 0);
    public static readonly Brush Dim = Frozen(82, 102, 115);
}
