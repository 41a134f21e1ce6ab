/*
 * Presents one slowdown cause as a row with its text, an optional fix action and a status dot
 * coloured by the cause's weight.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalvaVo.Core.Localization;
using CalvaVo.Core.ProFeatures;

namespace CalvaVo.App;

public sealed class SlowRow(SlowCause cause, string text, string fixLabel)
{
    public SlowCause Cause { get; } = cause;
    public string Text { get; } = text;
    public string FixLabel { get; } = fixLabel;
    /// <summary>
    /// An empty fix label means the row offers no fix.
    /// </summary>
    public bool HasFix => FixLabel.Length > 0;
    public SlowFix Fix => Cause.Fix;
    /// <summary>
    /// Weights of 80 and above get a dedicated colour, built as a new frozen brush on each read;
    /// lower weights use the shared warning brush.
    /// </summary>
    public Brush Dot => Cause.Weight >= 80 ? StatusBrushes.Frozen(180, 35, 54) : StatusBrushes.Warn;
}
