/*
 * Drives the Recovery page from two stores: LinkStatus keeps the phone brand and records when
 * drivers were sent or Windows RE was changed, and a phone key held in PcLinkStore means the PC is
 * paired. Pairing, sending and the Windows RE change each set _rlBusy, disable the three buttons
 * and run their slow work through RunTracked. Each then clears the flag and calls
 * ShowRecoveryLink, so a result or failure colour set afterwards lands on top of the redraw.
 */
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CalvaVo.Core;
using CalvaVo.Core.Recovery;

namespace CalvaVo.App;

/// <summary>
/// The Recovery page: pair a phone over USB tethering, send it the network and storage drivers,
/// and put the recovery tool into Windows RE. The dot is grey when idle, blue while working,
/// green when paired or done and red when a step failed.
/// </summary>
public partial class MainWindow
{
    private void ShowRecoveryLink()
    {
        var status = LinkStatus.Load();
        bool paired;
        // Paired means a phone key is held; the store is opened only to read that and is disposed
        // at once.
        using (var me = PcLinkStore.LoadOrCreate()) paired = me.PhonePublicKey is not null;

        // Filling the picker and setting its index raise SelectionChanged; this flag makes
        // RlBrandChanged ignore those events, so the stored brand is not rewritten during the
        // redraw.
        _rlBrandLoading = true;
        RlBrand.ItemsSource = RlBrands.Select(b => new ComboBoxItem
        {
            Tag = b.Key, Content = b.Brand.Length > 0 ? b.Brand : _strings["rl.brand.other"],
        }).ToList();
        // A stored brand that is missing or not in RlBrands gives -1, which leaves the picker with
        // no selection.
        RlBrand.SelectedIndex = Array.FindIndex(RlBrands, b => b.Key == status.PhoneBrand);
        _rlBrandLoading = false;
        ShowBrandNote(status.PhoneBrand);

        if (!_rlBusy) RlState(paired ? RlGreen : RlGrey, _strings[paired ? "rl.paired" : "rl.notpaired"]);
        RlDrivers.Text = status.DriversBackedUpAt is { } sent
            ? string.Format(_strings["rl.drivers.sent"], sent.LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                status.DriverPackages, RainEngine.FormatSize(status.DriversBytes))
            : _strings["rl.drivers.never"];
        RlWinReText.Text = status.RecoveryInstalledAt is { } put
            ? string.Format(_strings["rl.winre.done"], put.LocalDateTime.ToString("yyyy-MM-dd HH:mm"))
            : _strings["rl.winre.never"];
        RlPairButton.IsEnabled = !_rlBusy;
        // Sending and the Windows RE change both need a paired phone, while pairing again is open
        // whenever no step is running.
        RlSendButton.IsEnabled = RlWinReButton.IsEnabled = paired && !_rlBusy;
    }

    private void RlState(Brush dot, string text)
    {
        RlDot.Background = dot;
        RlStateText.Text = text;
    }

    private void ShowBrandNote(string? brand)
    {
        // Some phones hide USB tethering or stop apps in the background; their note says where to look.
        var note = brand is not null && RlBrandNotes.Contains(brand);
        RlBrandNote.Text = note ? _strings["rl.brand.note." + brand] : "";
        RlBrandNote.Visibility = note ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RlBrandChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_rlBrandLoading || RlBrand.SelectedItem is not ComboBoxItem { Tag: string brand }) return;
        var status = LinkStatus.Load();
        status.PhoneBrand = brand;
        // A failed save turns the dot red with the reason, but the note below still follows the
        // new choice.
        try { status.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { RlState(RlRed, ex.Message); }
        ShowBrandNote(brand);
    }

    /// <summary>Pairs at once when the phone is on the cable; otherwise looks for it every two seconds for two minutes.</summary>
    private void RlPairClicked(object sender, RoutedEventArgs e)
    {
        // The busy flag blocks a second start until PairWith finishes or the search runs out.
        if (_rlBusy) return;
        _rlBusy = true;
        RlPairButton.IsEnabled = RlSendButton.IsEnabled = RlWinReButton.IsEnabled = false;
        if (LinkClient.FindPhone() is { } phone) { _ = PairWith(phone); return; }
        RlState(RlBlue, _strings["rl.connect"]);
        _rlStarted = DateTime.UtcNow;
        // The timer is created and its handler attached only once, so repeated clicks restart it
        // without adding a second Tick handler.
        if (_rlTimer is null)
        {
            _rlTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _rlTimer.Tick += RlLookForPhone;
        }
        _rlTimer.Start();
    }

    private void RlLookForPhone(object? sender, EventArgs e)
    {
        var phone = LinkClient.FindPhone();
        // With a two-second tick, about sixty looks fit in the two minutes counted from
        // _rlStarted; finding the phone or running out of time stops the timer.
        if (phone is null && DateTime.UtcNow - _rlStarted < TimeSpan.FromMinutes(2)) return;
        _rlTimer!.Stop();
        if (phone is not null) { _ = PairWith(phone); return; }
        _rlBusy = false;
        // The redraw runs first with busy cleared, and then the red no-phone state is laid over
        // the grey or green it set.
        ShowRecoveryLink();
        RlState(RlRed, _strings["rl.nophone"]);
    }

    private async Task PairWith(IPAddress phone)
    {
        string? error = null;
        try
        {
            using var me = PcLinkStore.LoadOrCreate();
            var profile = await RunTracked(() => RecoveryInventory.Read());
            // Both screens show six digits; the user says here whether they match.
            var result = await new LinkClient(phone).PairAsync(me, profile,
                code => MessageBox.Show(string.Format(_strings["rl.code"], code), "CalvaVo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes,
                step => RlState(RlBlue, _strings["rl.step." + step.ToString().ToLowerInvariant()]));
            // The PC's copy of the pairing and the chosen brand are saved only on success.
            if (result.Ok)
            {
                PcLinkStore.Save(me);
                var status = LinkStatus.Load();
                if (RlBrand.SelectedItem is ComboBoxItem { Tag: string brand }) status.PhoneBrand = brand;
                status.Save();
            }
            else error = result.Error;
        }
        catch (Exception ex) { error = ex.Message; }
        // Exceptions from pairing become error text here, so the busy flag is released and the red
        // state shows why.
        _rlBusy = false;
        ShowRecoveryLink();
        if (error is not null) RlState(RlRed, error);
    }

    /// <summary>The drivers a PC needs to reach the network and its disks, sealed to the paired phone.</summary>
    private async void RlSendClicked(object sender, RoutedEventArgs e)
    {
        if (_rlBusy) return;
        // The phone is looked for before anything is exported, so a missing phone costs no work
        // and leaves the busy flag untouched.
        if (LinkClient.FindPhone() is not { } phone) { RlState(RlRed, _strings["rl.nophone"]); return; }
        _rlBusy = true;
        RlPairButton.IsEnabled = RlSendButton.IsEnabled = RlWinReButton.IsEnabled = false;
        RlState(RlBlue, _strings["rl.sending"]);
        // Each send gets a fresh folder named with a new GUID, and the finally deletes it whether
        // or not the send worked.
        var work = Path.Combine(Path.GetTempPath(), "calvavo-bundle-" + Guid.NewGuid().ToString("N"));
        string message;
        var ok = false;
        try
        {
            var export = await RunTracked(() => DriverBundle.ExportCritical(work));
            using var me = PcLinkStore.LoadOrCreate();
            // When no driver packages are exported, the send is skipped and the message reports no
            // drivers; otherwise ok is whatever the phone transfer returns.
            ok = export.Infs.Count > 0 && await new LinkClient(phone).SendBundleAsync(me, export.Pack);
            if (ok)
            {
                var status = LinkStatus.Load();
                status.DriversBackedUpAt = DateTimeOffset.Now;
                status.DriversBytes = export.Pack.Length;
                status.DriverPackages = export.Infs.Count;
                status.Save();
            }
            message = _strings[ok ? "rl.sent" : export.Infs.Count == 0 ? "rl.nodrivers" : "rl.sendfailed"];
        }
        catch (Exception ex) { message = ex.Message; }
        finally { try { Directory.Delete(work, true); } catch { /* a temp folder left behind is harmless */ } }
        _rlBusy = false;
        ShowRecoveryLink();
        RlState(ok ? RlGreen : RlRed, message);
    }

    /// <summary>
    /// Adds the recovery tool, its pairing key and the USB network drivers to this PC's Windows RE
    /// image, once the same change has passed on a copy of it.
    /// </summary>
    private async void RlWinReApplyClicked(object sender, RoutedEventArgs e)
    {
        if (_rlBusy) return;
        var toolDir = AppContext.BaseDirectory;
        // The tool must sit beside the app's own files; without it the page says so and nothing is
        // asked or changed.
        if (!File.Exists(Path.Combine(toolDir, WinReInstaller.ToolExe)))
        {
            RlWinReText.Text = string.Format(_strings["rl.winre.notool"], WinReInstaller.ToolExe);
            return;
        }
        if (MessageBox.Show(_strings["rl.winre.ask"], "CalvaVo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        _rlBusy = true;
        RlPairButton.IsEnabled = RlSendButton.IsEnabled = RlWinReButton.IsEnabled = false;
        RlState(RlBlue, _strings["rl.winre.testing"]);
        var work = Path.Combine(Path.GetTempPath(), "calvavo-winre-" + Guid.NewGuid().ToString("N"));
        WinReReport? report = null;
        string? error = null;
        try
        {
            string pcKey;
            // The key is exported inside the using block, so the store is disposed before the long
            // Windows RE run starts.
            using (var me = PcLinkStore.LoadOrCreate()) pcKey = me.ExportForRecovery();
            report = await RunTracked(() => WinReInstaller.Apply(toolDir, pcKey, work));
        }
        catch (Exception ex) { error = ex.Message; }
        // A report without Ok, or no report at all after an exception, leaves the recorded install
        // time unchanged.
        if (report is { Ok: true })
        {
            var status = LinkStatus.Load();
            status.RecoveryInstalledAt = DateTimeOffset.Now;
            status.Save();
        }
        _rlBusy = false;
        ShowRecoveryLink();
        if (report is { Ok: true })
        {
            RlState(RlGreen, _strings["rl.winre.tested"]);
            RlWinReText.Text = string.Format(_strings["rl.winre.ok"], string.Join(", ", report.DriversAdded));
        }
        else
        {
            RlState(RlRed, _strings["rl.winre.failed"]);
            // The text prefers the exception message, then the report's own error, then the list
            // of missing items, and it is empty when none of these exist.
            RlWinReText.Text = error ?? report?.Error ?? string.Join(", ", report?.Missing ?? []);
        }
    }

    private void ApplyRecoveryLanguage()
    {
        NavRecovery.Content = _strings["nav.recovery"];
        RlHead.Text = _strings["rl.head"];
        RlNote.Text = _strings["rl.note"];
        RlBrandLabel.Text = _strings["rl.brand"];
        RlPairButton.Content = _strings["rl.pair"];
        RlSendButton.Content = _strings["rl.send"];
        RlWinReButton.Content = _strings["rl.winre"];
        if (RecoveryPage.Visibility == Visibility.Visible) ShowRecoveryLink();
    }
}
