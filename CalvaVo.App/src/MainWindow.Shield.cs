/*
 * Reads the guard's switch, its journal and the quarantine off the UI thread and shows them on the
 * Shield page, and passes the switch on to the dashboard health card. Each action that changes the
 * guard's state (the switch, a quarantine, a restore or a delete) ends by calling ShowShieldState,
 * so the page is read again from disk.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalvaVo.Core.Shield;

namespace CalvaVo.App;

/// <summary>
/// The Shield page: the guard's switch (the agent follows it), what it last raised the alarm
/// about, a look for suspicious files, and the quarantine.
/// </summary>
public partial class MainWindow
{
    private async void ShowShieldState()
    {
        try
        {
            // One background call gathers the config, the current alarm episode, the journal check
            // and the quarantine list, so the page is drawn from a single read.
            var (config, episode, broken, items) = await RunTracked(() =>
            {
                var journal = new ShieldJournal();
                return (ShieldConfig.Load(), journal.CurrentEpisode(), journal.Verify(), new Quarantine().Items());
            });
            // Setting IsChecked raises ShieldToggled; this flag makes that handler return, so
            // showing the state does not save it back and start another redraw.
            _loadingSettings = true;
            ShieldToggle.IsChecked = config.Enabled;
            _loadingSettings = false;
            // The health card reads this value, so it is redrawn here to add or drop the
            // protection-off issue.
            _healthShieldOn = config.Enabled;
            RenderHealth();

            // Off wins over any alarm. With the guard on and no episode the page says it is on;
            // otherwise it lists the level, time, score and each evidence line, translating a
            // line's rule key when ShieldEntry.Rule finds one and keeping the raw line when it
            // does not.
            ShieldStateText.Text = !config.Enabled ? _strings["shield.state.off"]
                : episode is null ? _strings["shield.state.on"]
                : string.Format(_strings["shield.state.alarm"], _strings["shield.level." + episode.Level.ToString().ToLowerInvariant()],
                      episode.WhenUtc.LocalDateTime.ToString("yyyy-MM-dd HH:mm"), episode.Score)
                  + string.Concat(episode.Evidence.Select(line => "\n• " + (ShieldEntry.Rule(line) is { } rule ? _strings[rule] + ": " + ShieldEntry.Rest(line) : line)))
                  + (episode.SnapshotTaken ? "\n" + _strings["shield.state.snapshot"] : "");
            ShieldStateText.Foreground = (Brush)FindResource(!config.Enabled ? "RiskMild" : episode is null ? "RiskSafe" : "RiskConsidered");
            // The journal is hash-chained: a line edited or removed breaks the chain there.
            ShieldJournalText.Text = broken is { } line
                ? string.Format(_strings["shield.journal.broken"], line)
                : _strings["shield.journal.ok"];
            ShieldQuarantine.ItemsSource = items.Select(i => new QuarantineRow(i, _strings)).ToList();
        }
        catch (Exception ex)
        {
            ShieldLine.Text = ex.Message;
        }
    }

    private void ShieldToggled(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        var config = ShieldConfig.Load();
        config.Enabled = ShieldToggle.IsChecked == true;
        config.Save();
        ShowShieldState();
    }

    private async void ShieldScanClicked(object sender, RoutedEventArgs e)
    {
        // The button stays off for the whole scan and comes back in the finally, even when the
        // scan throws.
        ShieldScanButton.IsEnabled = false;
        ShieldLine.Text = _strings["scan.running"];
        try
        {
            var folders = CanaryLattice.DefaultFolders();
            var hits = await RunTracked(() => _fileScanner.Scan(folders));
            ShieldHits.ItemsSource = hits.Select(h => new ScanHitRow(h, _strings)).ToList();
            ShieldLine.Text = hits.Count == 0
                ? string.Format(_strings["shield.scan.clean"], folders.Count)
                : string.Format(_strings["shield.scan.found"], hits.Count);
        }
        catch (Exception ex)
        {
            ShieldLine.Text = ex.Message;
        }
        finally
        {
            ShieldScanButton.IsEnabled = true;
        }
    }

    private void ShieldQuarantineClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ScanHitRow row }) return;
        if (MessageBox.Show(string.Format(_strings["shield.quarantine.ask"], row.Path), "CalvaVo",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // The reason stored with the file is the hit's text plus its detail, when it has one. If
        // the move fails, the row stays in the list and the page is not read again.
        try { new Quarantine().Take(row.Path, row.Text + (row.Detail.Length > 0 ? ": " + row.Detail : "")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShieldLine.Text = ex.Message;
            return;
        }
        // Only the quarantined row is dropped, matched by reference, and the other hits stay
        // without another scan.
        ShieldHits.ItemsSource = (ShieldHits.ItemsSource as IEnumerable<ScanHitRow>)?.Where(r => r != row).ToList();
        ShieldLine.Text = _strings["shield.quarantined"];
        ShowShieldState();
    }

    private void ShieldRestoreClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        // When Restore returns false the refusal message is shown, and the state is read again
        // after either message.
        try { ShieldLine.Text = _strings[new Quarantine().Restore(id) ? "shield.restored" : "shield.restore.refused"]; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShieldLine.Text = ex.Message; }
        ShowShieldState();
    }

    private void ShieldDeleteClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        if (MessageBox.Show(_strings["shield.delete.ask"], "CalvaVo",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        new Quarantine().Delete(id);
        ShowShieldState();
    }

    private void ApplyShieldLanguage()
    {
        NavShield.Content = _strings["nav.shield"];
        ShieldHead.Text = _strings["shield.head"];
        ShieldNote.Text = _strings["shield.note"];
        ShieldToggle.Content = _strings["shield.toggle"];
        ShieldScanButton.Content = _strings["shield.scan"];
        ShieldHitsHead.Text = _strings["shield.hits"];
        ShieldQuarantineHead.Text = _strings["shield.quarantine.head"];
        // Rows and the state line carry their text, so a page already read is read again.
        if (_shieldLoaded) ShowShieldState();
    }
}
