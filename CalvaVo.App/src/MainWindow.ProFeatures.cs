/*
 * Handles clicks on the Pro feature rows. The clicked element's Tag carries the feature id. "slow"
 * skips every check, "turbo" and "ghost" require Plus, and every other id requires Pro. After
 * those checks, first use is recorded in settings. Long work then runs through RunTracked while
 * the row shows a busy label. Each case writes a Result text and a ResultBrush, and any exception
 * becomes the Result. The finally block always clears the busy label and calls ShowPro. The
 * handler is async void, so exceptions outside the try block are not caught here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CalvaVo.Core;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Programs;
using CalvaVo.Core.ProFeatures;
using CalvaVo.Core.History;
using CalvaVo.Core.Scheduling;

namespace CalvaVo.App;

/// <summary>
/// Pro features (Make Faster, Reports, space guard), Fix My PC.
/// </summary>
public partial class MainWindow
{
    private async void ProFeatureClicked(object? sender, RoutedEventArgs e)
    {
        // The sender's Tag must hold a string id, otherwise this cast throws.
        var id = (string)((FrameworkElement)sender!).Tag;
        // The handler does nothing when the id has no row or _proRows is null.
        var row = _proRows?.FirstOrDefault(r => r.Id == id);
        if (row == null) return;

        if (id == "slow") { await RunSlowDoctor(row); return; }

        // The conditional picks which check runs: RequirePlus for turbo and ghost, RequirePro for
        // the rest. A failed check returns before any work.
        if (id is "turbo" or "ghost" ? !RequirePlus() : !RequirePro()) return;
        // The settings are saved only when this id is newly added, so repeat clicks don't write
        // the file again.
        if (!_settings.ProTried.Contains(id)) { _settings.ProTried.Add(id); _settings.Save(); }
        // Undo only switches to the history page and never enters the busy state.
        if (id == "undo") { NavHistory.IsChecked = true; return; }
        // The update feature runs only after the user confirms. Cancel returns before the row
        // changes.
        if (id == "update" && MessageBox.Show(_strings["feat.update.confirm"], "CalvaVo",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        row.Busy = _strings["feat.running"];
        row.CanRun = false;
        row.Result = "";
        try
        {
            switch (id)
            {
                case "fix":
                {
                    var report = await RunTracked(() => FixMyPc.Run(new RainEngine()));
                    // Server machines get their own message. A negative DriverUpdates count is
                    // shown as a dash.
                    row.Result = report.IsServer
                        ? _strings["feat.fix.server"]
                        : string.Format(_strings["feat.fix.result"],
                              RainEngine.FormatSize(report.FreedBytes), report.Removed,
                              report.DriverUpdates >= 0 ? report.DriverUpdates.ToString() : "—",
                              report.RuntimesMissing)
                          + (report.RecentCrashReports > 0
                              ? " " + string.Format(_strings["notice.crash-evidence"], report.RecentCrashReports)
                              : "");
                    row.ResultBrush = StatusBrushes.Good;
                    break;
                }
                case "report":
                    // Each check's localization key comes from its lowercased Kind, and its value
                    // is formatted with "0.#". A Kind of Cpu with value 12.34 uses
                    // "feat.slow.c.cpu" with "12.3". An empty ReportFolder passes null. The saved
                    // path becomes OpenPath and is opened in the browser.
                    row.OpenPath = await RunTracked(() => HealthReport.Save(HealthReport.ToHtml(HealthReport.Collect(c =>
                        string.Format(_strings[$"feat.slow.c.{c.Kind.ToString().ToLowerInvariant()}"], c.Value.ToString("0.#"))), k => _strings[k]), _schedule.ReportFolder.Length > 0 ? _schedule.ReportFolder : null));
                    row.Result = string.Format(_strings["feat.report.saved"], row.OpenPath);
                    row.ResultBrush = StatusBrushes.Good;
                    OpenInBrowser(row.OpenPath);
                    break;
                case "ghost":
                {
                    var ghosts = await RunTracked(() => CalvaVo.Core.Programs.GhostTasks.Find());
                    // When no ghost tasks are found, the row reports success without asking the
                    // user anything.
                    if (ghosts.Count == 0)
                    {
                        row.Result = _strings["feat.ghost.none"];
                        row.ResultBrush = StatusBrushes.Good;
                        break;
                    }
                    // The prompt lists at most 15 entries and adds "…" when there are more. The
                    // count in the message is the full count.
                    var list = string.Join(Environment.NewLine,
                        ghosts.Take(15).Select(g => "• " + g.Path + "  →  " + g.Command));
                    var go = MessageBox.Show(
                        string.Format(_strings["feat.ghost.confirm"], ghosts.Count) + Environment.NewLine
                        + Environment.NewLine + list + (ghosts.Count > 15 ? Environment.NewLine + "…" : ""),
                        "CalvaVo", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                    // On cancel nothing is removed, and the row shows the found count in the
                    // warning brush.
                    if (go != MessageBoxResult.OK)
                    {
                        row.Result = string.Format(_strings["feat.ghost.found"], ghosts.Count);
                        row.ResultBrush = StatusBrushes.Warn;
                        break;
                    }
                    var done = await RunTracked(() => CalvaVo.Core.Programs.GhostTasks.Remove(ghosts));
                    row.Result = string.Format(_strings["feat.ghost.done"], done.Removed);
                    row.ResultBrush = StatusBrushes.Good;
                    break;
                }
                case "turbo":
                    // Turbo toggles on the current _turbo state. Starting it reads the exclusions
                    // fresh from the saved schedule config.
                    if (_turbo.IsOn)
                    {
                        var restored = await RunTracked(_turbo.Stop);
                        row.Result = string.Format(_strings["feat.turbo.off"], restored);
                        row.ResultBrush = StatusBrushes.Dim;
                    }
                    else
                    {
                        var paused = await RunTracked(() => _turbo.Start(ScheduleConfig.Load().TurboExclusions));
                        row.Result = string.Format(_strings["feat.turbo.on"], paused.Count);
                        row.ResultBrush = StatusBrushes.Good;
                    }
                    break;
                case "faster":
                {
                    var candidates = await RunTracked(MakeFaster.Candidates);
                    // This case only lists candidates in FasterPanel. No change is applied here.
                    FasterItems.ItemsSource = candidates.Select(c => new FasterRow(c)).ToList();
                    FasterPanel.Visibility = Visibility.Visible;
                    FasterPanel.BringIntoView();
                    row.Result = string.Format(_strings["feat.faster.found"], candidates.Count);
                    row.ResultBrush = StatusBrushes.Dim;
                    break;
                }

                case "space":
                {
                    // Space guard flips the flag and saves it at once, without RunTracked. Free
                    // space shows as a dash when SystemDrive returns null.
                    var config = ScheduleConfig.Load();
                    config.SpaceGuard = !config.SpaceGuard;
                    config.Save();
                    var free = SpaceGuard.SystemDrive();
                    row.Result = config.SpaceGuard
                        ? string.Format(_strings["feat.space.on"], free is { } f ? RainEngine.FormatSize(f.Free) : "—")
                        : _strings["feat.space.off"];
                    row.ResultBrush = config.SpaceGuard ? StatusBrushes.Good : StatusBrushes.Dim;
                    break;
                }
                case "update":
                {
                    var report = await RunTracked(() => UpdateEverything.Run());
                    row.Result = string.Format(_strings["feat.update.result"],
                        report.DriversInstalled, report.DriversOffered, report.RuntimesInstalled)
                        + (report.RebootRequired ? " " + _strings["feat.update.reboot"] : "");
                    // The brush turns to warning if any driver or runtime install failed, even
                    // when others succeeded.
                    row.ResultBrush = report.DriversFailed + report.RuntimesFailed == 0 ? StatusBrushes.Good : StatusBrushes.Warn;
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure in any feature shows its exception message on the row instead of ending
            // the handler.
            row.Result = ex.Message;
            row.ResultBrush = StatusBrushes.Frozen(180, 35, 54);
        }
        finally
        {
            // This runs on success, cancel and failure alike.
            row.Busy = "";
            ShowPro();
        }
    }
}
