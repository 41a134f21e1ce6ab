/*
 * Activating or deactivating a licence replaces `_license`, calls `ProGate.Reset`, and then
 * redraws the licence panel and next-run display from the new state. The journal button opens the
 * shared journal folder under ProgramData in Explorer.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CalvaVo.Core.Updates;
using CalvaVo.Guard;

namespace CalvaVo.App;

public partial class MainWindow
{
    private async void ActivateClicked(object sender, RoutedEventArgs e)
    {
        ActivateButton.IsEnabled = false;
        LicenseMessage.Text = _strings["drivers.checking"];
        var (_, message, state) = await TrackAsync(
            () => _licenses.ActivateAsync(LicenseKeyBox.Text), _strings["progress.title.check-licence"]);
        _license = state;
        // Called right after `_license` changes, before `ShowLicense` and `ShowNextRun` redraw
        // from it.
        ProGate.Reset();
        LicenseMessage.Text = message;

        ShowLicense();
        ShowNextRun();
        ActivateButton.IsEnabled = true;
    }

    private void DeactivateClicked(object sender, RoutedEventArgs e)
    {
        _licenses.Deactivate();
        // `_license` is reloaded rather than cleared, so it holds whatever `Load` returns once the
        // key is gone.
        _license = _licenses.Load();
        ProGate.Reset();
        LicenseKeyBox.Text = "";
        LicenseMessage.Text = "";

        ShowLicense();
        ShowNextRun();
    }

    // ---- CalvaVo Guard -----------------------------------------

    private static string JournalFolder => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CalvaVo", "journal");

    private void OpenJournalClicked(object sender, RoutedEventArgs e)
    {
        // Created first so Explorer always has a real folder to open; this does nothing if the
        // folder already exists.
        System.IO.Directory.CreateDirectory(JournalFolder);
        Process.Start(new ProcessStartInfo("explorer.exe", JournalFolder) { UseShellExecute = true });
    }
}
