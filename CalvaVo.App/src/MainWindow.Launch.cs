using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CalvaVo.Core;
using CalvaVo.Core.Boost;
using CalvaVo.Core.Licensing;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Updates;
using CalvaVo.Guard;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace CalvaVo.App;

public partial class MainWindow
{
    /// <summary>
    /// Closing with a boost on would leave the game killed, services stopped and plan
    /// switched, with nothing left to undo it. Close instead - end the boost - close:
    /// the shutdown runs while the window is still up, so this costs nothing.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!DesignPreview && _booster.IsBoosting) _booster.Stop();
        // Turbo is the same trap in a different coat: a session that is still on when the
        // window goes away leaves its wake-up and its overlay with nobody driving either.
        if (!DesignPreview && _turbo.IsOn) _turbo.Stop();
        if (!DesignPreview) SaveWindowPlacement();
        base.OnClosing(e);
    }

    // ---- the window's last place -------------------------------------

    // Clamped: a remembered screen that is no longer there would open the window off-screen,
    // where the user would never find it.
    private void RestoreWindowPlacement()
    {
        var w = _settings.Window;
        // With no saved placement, or one smaller than the window's minimum size, the default
        // startup position is kept.
        if (w == null || w.Width < MinWidth || w.Height < MinHeight) return;

        // With a virtual screen at 0..1920 wide, Left is accepted from -50 to 1770 (1920 - 150),
        // so at least part of the title bar stays on screen.
        double barely = 50, top = 10;   // less than this is visible - the title bar remains
        if (w.Left < SystemParameters.VirtualScreenLeft - barely
            || w.Top < SystemParameters.VirtualScreenTop - top
            || w.Left > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 150
            || w.Top > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - barely)
            return;

        // Manual must be set, or WindowStartupLocation would override the restored Left and Top.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = w.Left; Top = w.Top; Width = w.Width; Height = w.Height;
        // Set after: maximising a minimised window still restores it first.
        if (w.Maximized) WindowState = WindowState.Maximized;
    }

    private void SaveWindowPlacement()
    {
        // When maximised or minimised, Left/Top/ActualWidth describe the current state, not the
        // normal size, so RestoreBounds is used instead.
        var bounds = WindowState == WindowState.Normal
            ? new System.Windows.Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;   // where a maximised window would drop back to

        // A window that never got a size would save a zero-sized placement. Keeping the old one is
        // better.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return;

        _settings.Window = new WindowPlacement
        {
            Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height,
            Maximized = WindowState == WindowState.Maximized
        };
        _settings.Save();
    }

    // ---- uninstalling -------------------------------------------------

    private void UninstallSelfClicked(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show(_strings["settings.uninstall.ask"], "CalvaVo",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

        var uninstall = FindUninstallCommand();
        if (uninstall is null)
        {
            System.Windows.MessageBox.Show(PortableFolderNote, "CalvaVo",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Windows' own uninstaller. This window has to be closed first, or the uninstaller
        // finds its own files in use.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c start \"\" " + uninstall)
        {
            UseShellExecute = false, CreateNoWindow = true
        });
        // Close runs OnClosing, which ends any boost or turbo session and saves the placement
        // before the uninstaller runs.
        Close();
    }

    // Windows' list of installed programs, machine-wide first, then this user's.
    private static string? FindUninstallCommand()
    {
        // The first matching entry wins: 64-bit then 32-bit view under the machine hive, then the
        // same under the user's.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (var path in new[]
                     {
                         @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                         @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                     })
            {
                try
                {
                    using var root = hive.OpenSubKey(path);
                    if (root is null) continue;
                    foreach (var name in root.GetSubKeyNames())
                    {
                        using var entry = root.OpenSubKey(name);
                        var display = Convert.ToString(entry?.GetValue("DisplayName")) ?? "";
                        // A prefix match, case-insensitive, so edition names after "CalvaVo"
                        // still match.
                        if (!display.StartsWith("CalvaVo", StringComparison.OrdinalIgnoreCase)) continue;
                        var command = Convert.ToString(entry?.GetValue("UninstallString"));
                        // An entry with an empty UninstallString is passed over, and the search
                        // goes on to the next key.
                        if (!string.IsNullOrWhiteSpace(command)) return command;
                    }
                }
                catch { /* a key that cannot be read is simply skipped */ }
            }
        }
        return null;
    }

    private static string PortableFolderNote =>
        "This copy runs from a folder — there is nothing installed to remove. Delete the folder, and C:\\ProgramData\\CalvaVo with it, for a clean sweep.";

    // ---- the door at the top -----------------------------------------

    // One rule for each gate: show why, then say where it is held. The upgrade links live
    // on the Pro page only. Returns false when the user may not pass.
    private bool RequirePlus()
    {
        // Plus is a separate, stricter check than Pro. Both send the user to the Pro page with a
        // different message.
        if (ProGate.ActivePlus(_license)) return true;
        ((RadioButton)NavPro).IsChecked = true;
        ProPage.ScrollToTop();
        ProMessage.Text = _strings["pro.plus.needed"];
        return false;
    }

    private bool RequirePro()
    {
        if (ProGate.Active(_license)) return true;
        ((RadioButton)NavPro).IsChecked = true;
        ProPage.ScrollToTop();
        ProMessage.Text = _strings["pro.needed.here"];
        return false;
    }

    // ---- app version note --------------------------------------------

    // A note, never an update. Checked only when a check is due.
    private async System.Threading.Tasks.Task NoticeNewVersionQuietly()
    {
        try
        {
            // Off means off - not even the request.
            if (!_settings.NotifyUpdates) return;

            var now = DateTimeOffset.UtcNow;
            if (!UpdateNotice.DueForCheck(_settings.LastUpdateCheck, now)) return;

            // The request starts four seconds after this call, not while the window is still
            // loading.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(4));
            var info = await TrackAsync(
                () => UpdateCheck.LatestAsync(language: _strings.Language),
                _strings["progress.title.check-app-updates"]);
            // Stamped with the time taken before the delay, and only once the request has
            // succeeded. A failed request throws into the catch, so the next start tries again.
            _settings.LastUpdateCheck = now;
            _settings.Save();

            // _noticed is set only when the banner is shown, so Later and See act on the version
            // that is on display.
            if (!UpdateNotice.ShouldShow(info, UpdateCheck.CurrentVersion, _settings.DismissedUpdate, now)) return;

            _noticed = info;
            UpdateBarText.Text = string.IsNullOrWhiteSpace(info.Notes)
                ? $"{_strings["update.newversion"]} {info.Version}"
                : $"{_strings["update.newversion"]} {info.Version} — {info.Notes}";
            UpdateBarOpen.Content = _strings["update.see"];
            UpdateBarLater.Content = _strings["update.later"];
            UpdateBar.Visibility = Visibility.Visible;
        }
        catch { /* the note is a bonus - a failed check is simply no note */ }
    }

    // ---- the update banner --------------------------------------------

    private void NotifyUpdatesChanged(object sender, RoutedEventArgs e)
    {
        // Guarded because setting IsChecked while loading settings fires this handler, which would
        // otherwise save mid-load.
        if (_loadingSettings) return;
        _settings.NotifyUpdates = NotifyUpdates.IsChecked == true;
        _settings.Save();
        // Pulled at once, not at the next start.
        if (!_settings.NotifyUpdates) UpdateBar.Visibility = Visibility.Collapsed;
    }

    private void UpdateBarOpenClicked(object sender, RoutedEventArgs e)
    {
        var url = _noticed?.Url;
        if (!string.IsNullOrWhiteSpace(url)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        // The banner closes even when the notice had no link.
        UpdateBar.Visibility = Visibility.Collapsed;
    }

    private void UpdateBarLaterClicked(object sender, RoutedEventArgs e)
    {
        if (_noticed != null)
        {
            // The dismissal is saved as the version string. With nothing noticed, Later only hides
            // the bar.
            _settings.DismissedUpdate = _noticed.Version.ToString();
            _settings.Save();
        }
        UpdateBar.Visibility = Visibility.Collapsed;
    }
}
