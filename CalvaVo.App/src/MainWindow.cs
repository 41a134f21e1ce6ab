/*
 * Drives the Pro side of the main window. It shows the slow-PC doctor's ranked causes and recent
 * crashes, and routes fix links, undo and apply actions to the matching feature rows. It chooses
 * among the trial-ending banner, the snoozed state and the regular offer, and fills the buy cards
 * from server prices. It runs the trial-reminder email prompt and the cleaning-profile buttons.
 * The methods share _license, _settings, _strings, _proRows, _rows and _profile. Order matters: a
 * trial start replaces _license and calls ProGate.Reset before ShowPro and MaybeAskRemind read it.
 */
namespace CalvaVo.App;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using CalvaVo.Core.Cleaning;
using CalvaVo.Core.History;
using CalvaVo.Core.Localization;
using CalvaVo.Core.ProFeatures;
using CalvaVo.Core.Scanning;
using CalvaVo.Core.Startup;
using CalvaVo.Guard;

public partial class MainWindow
{
    /// <summary>
    /// Marks the feature row busy, disables its Run button and clears the old result before any
    /// work is awaited, so a stale answer never sits beside the spinner.
    /// </summary>
    private async Task RunSlowDoctor(ProFeatureRow row)
    {
        row.Busy = _strings["feat.running"];
        row.CanRun = false;
        row.Result = "";
        try
        {
            // Rank is fed the output of Measure; RunTracked is given the method name and a text of
            // the lambda along with the work.
            IReadOnlyList<CalvaVo.Core.ProFeatures.SlowCause> causes = await RunTracked<IReadOnlyList<CalvaVo.Core.ProFeatures.SlowCause>>(() => CalvaVo.Core.ProFeatures.SlowPcDoctor.Rank(CalvaVo.Core.ProFeatures.SlowPcDoctor.Measure()), "RunSlowDoctor", "() => SlowPcDoctor.Rank(SlowPcDoctor.Measure())");

            // Free people see the answer per row (they bought that answer); the choice
            // among fixes is paid, the panel and the vendor page are not.
            var pro = ProGate.Active(_license);
            // Each cause becomes a SlowRow whose sentence is looked up under "feat.slow.c." plus
            // the lowercased Kind, with Value formatted "0.#" (12.34 shows as "12.3", 4.0 as "4").
            // A cause with no fix gets empty text; Pro users see the fix name, free users see it
            // wrapped in the "feat.slow.fix.pro" format.
            SlowItems.ItemsSource = causes.Select(c => new SlowRow(
                c,
                string.Format(_strings["feat.slow.c." + c.Kind.ToString().ToLowerInvariant()], c.Value.ToString("0.#")),
                c.Fix == SlowFix.None ? "" : pro ? _strings["feat.slow.fix." + c.Fix.ToString().ToLowerInvariant()] : string.Format(_strings["feat.slow.fix.pro"], _strings["feat.slow.fix." + c.Fix.ToString().ToLowerInvariant()]))).ToList();
            SlowHead.Text = _strings["feat.slow.t"];
            SlowNote.Text = causes.Count == 0
                ? _strings["feat.slow.none"]
                : string.Format(_strings["feat.slow.found"], causes.Count);
            // Crash lookup runs only after the slow rows are on screen and covers the last 30 days
            // of local time.
            IReadOnlyList<CalvaVo.Core.Doctor.BlueScreen> crashes = await RunTracked<IReadOnlyList<CalvaVo.Core.Doctor.BlueScreen>>(() => CalvaVo.Core.Doctor.CrashDecoder.Recent(DateTime.Now.AddDays(-30)), "RunSlowDoctor", "() => CrashDecoder.Recent(DateTime.Now.AddDays(-30))");
            ShowBlueScreens(crashes);
            SlowPanel.Visibility = Visibility.Visible;
            SlowPanel.BringIntoView();
            // The feature row repeats the panel's note; it is green when nothing was found and
            // amber otherwise.
            row.Result = SlowNote.Text;
            row.ResultBrush = causes.Count == 0 ? StatusBrushes.Good : StatusBrushes.Warn;
        }
        catch (Exception ex)
        {
            // A failure from either tracked call lands here; the row shows the exception message
            // in red and the panel is not made visible.
            row.Result = ex.Message;
            row.ResultBrush = StatusBrushes.Frozen(180, 35, 54);
        }
        finally
        {
            // Busy text is cleared whether or not the work threw, and ShowPro refreshes the
            // feature list afterwards.
            row.Busy = "";
            ShowPro();
        }
    }

    private void ShowBlueScreens(IReadOnlyList<CalvaVo.Core.Doctor.BlueScreen> crashes)
    {
        // The block collapses for an empty list. Otherwise a counted header is followed by one
        // bullet per crash: short local date and time, the name plus a space only when it is
        // non-empty, and the code as eight hex digits (255 prints as 0x000000FF).
        CrashDecoded.Visibility = crashes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (crashes.Count == 0) return;
        CrashDecoded.Text = string.Format(_strings["crash.head"], crashes.Count) + Environment.NewLine
            + string.Join(Environment.NewLine, crashes.Select(c => $"• {c.When:g} · {(c.Name.Length > 0 ? c.Name + " " : "")}(0x{c.Code:X8}): {_strings[c.ExplainKey]}"));
    }

    /// A row's fix link: straight to the one fix that matters.
    private void SlowFixClicked(object sender, RoutedEventArgs e)
    {
        // Pro is checked first; the sender's Tag carries the SlowFix value of the row that was
        // clicked.
        if (!RequirePro()) return;
        var fix = (SlowFix)((FrameworkElement)sender).Tag!;
        // A clean fix goes to the "fix" feature; every other fix goes to "faster".
        var target = fix == SlowFix.Clean ? "fix" : "faster";
        // The row lookup only confirms the target feature exists; the click is then replayed with
        // a fresh element tagged with the target id, so ProFeatureClicked handles it as if that
        // feature's own button was pressed.
        var row = _proRows?.FirstOrDefault(r => r.Id == target);
        if (row is not null) ProFeatureClicked(new FrameworkElement { Tag = target }, e);
    }

    // ---- Pro features: the standing assurance (applying was a one-off, paid for once) --
    private void ProOpenClicked(object sender, RoutedEventArgs e)
    {
        // The button's Tag is the feature row Id; nothing opens unless that row reports an open
        // path.
        var row = _proRows?.FirstOrDefault(r => r.Id == (string)((FrameworkElement)sender).Tag!);
        if (row is not null && row.HasOpen) OpenInBrowser(row.OpenPath!);
    }

    private void FasterApplyClicked(object sender, RoutedEventArgs e)
    {
        // With no rows bound, nothing happens; otherwise only the ticked entries are passed to
        // Apply.
        if (FasterItems.ItemsSource is not IEnumerable<FasterRow> rows) return;
        var done = MakeFaster.Apply(rows.Where(r => r.IsSelected).Select(r => r.Entry).ToList());
        var fasterRow = _proRows?.FirstOrDefault(r => r.Id == "faster");
        // The count Apply returns goes into the "faster" row's result, and the panel closes
        // whether or not that row exists.
        if (fasterRow is not null) { fasterRow.Result = string.Format(_strings["feat.faster.result"], done); fasterRow.ResultBrush = StatusBrushes.Good; }
        FasterPanel.Visibility = Visibility.Collapsed;
    }

    private async void UndoClicked(object sender, RoutedEventArgs e)
    {
        // Pro is required; the Tag Guid picks the history record, and a record that is no longer
        // in the history ends the click silently.
        if (!RequirePro()) return; var id = (Guid)((FrameworkElement)sender).Tag!;
        var entry = ActionHistory.Default.Read().FirstOrDefault(r => r.Entry?.Id == id)?.Entry;
        if (entry is null) return;
        var (ok, message) = await RunTracked<(bool, string)>(() => UndoAnything.Undo(entry), "UndoClicked", "() => UndoAnything.Undo(entry)");
        // A cadence came back that was off: show it, don't leave the picker lying.
        if (ok && entry.Undo.GetValueOrDefault("action") == "autopilot.set")
        {
            // After an undone autopilot change the saved schedule is reloaded. The picker index is
            // set from the Cadence enum's integer value, so picker order has to follow that enum's
            // order; _loadingSettings is raised only across the rebuild and selection.
            _schedule = CalvaVo.Core.Scheduling.ScheduleConfig.Load();
            _loadingSettings = true;
            BuildSchedulePickers();
            CadencePicker.SelectedIndex = (int)_schedule.Cadence;
            _loadingSettings = false;
            ShowNextRun();
        }
        // History is reloaded before the status line is set; a failed undo appends the returned
        // message to the failure text.
        await LoadHistory();
        HistStatus.Text = ok ? _strings["history.undo.done"] : _strings["history.undo.failed"] + " " + message;
    }

    // ---- Pro banner on the plans: enough of what it finds to need the rest --------
    private async void ShowProBanner(int driversOffered)
    {
        // A "later" given before the trial's end doesn't count once the trial runs.
        var dismissed = _settings.ProOfferDismissedUtc;
        // Example: a snooze made on the trial's first day, with the trial ending later, is
        // dropped, so the 14-day snooze below cannot hide the banner while the trial is still
        // running.
        if (dismissed is { } was && _license.Billing == "trial" && _license.ExpiresUtc is { } expires && was < expires)
            dismissed = null;

        // The trial's last days: what goes away with it.
        if (ProGate.Active(_license) && _license.Billing == "trial" && _license.ExpiresUtc is { } end
            && end - DateTimeOffset.UtcNow <= TimeSpan.FromDays(3)
            && !(_settings.ProOfferDismissedUtc is { } later && later >= end - TimeSpan.FromDays(3)))
        {
            // Days left round up and never go negative: 2.1 days shows 3, 0.4 shows 1, and a past
            // end shows 0. This branch needs an active trial with at most three days left and no
            // "later" dated on or after three days before the end.
            var daysLeft = Math.Max(0, (int)Math.Ceiling((end - DateTimeOffset.UtcNow).TotalDays));
            var lines = new List<string> { TrialLeftText(daysLeft) };
            var ending = await TrialResultsText();
            if (ending is not null) lines.Add(ending);
            // Only the trial tools the user actually tried are listed, kept in TrialTools order
            // and named by their feature titles.
            var tried = TrialTools.Where(_settings.ProTried.Contains).Select(t => _strings["feat." + t + ".t"]).ToList();
            if (tried.Count > 0) lines.Add(string.Format(_strings["pro.ending.lose"], string.Join(", ", tried)));
            lines.Add(_strings["pro.trial.paynow"]);
            ProBannerTitle.Text = _strings["pro.ending.title"];
            ProBannerChip.Text = ProChip();
            ProBannerLine.Text = string.Join("\n", lines);
            ProBannerTry.Content = _strings["pro.trial.viewplans"];
            ProBannerPlans.Visibility = ProBannerDot.Visibility = Visibility.Collapsed;
            ProBannerLater.Content = _strings["pro.banner.later"];
            // The buy cards replace the Try button, and the return skips the regular banner built
            // below.
            ShowBannerBuy(true);
            ProBanner.Visibility = Visibility.Visible;
            RenderHealth();
            return;
        }

        // Because && binds before ||, the banner hides either for active Pro or for a snooze under
        // 14 days old; dismissed may already have been cleared above.
        if (ProGate.Active(_license) || dismissed is { } since && DateTimeOffset.UtcNow - since < TimeSpan.FromDays(14))
        {
            ProBanner.Visibility = Visibility.Collapsed;
            RenderHealth();
            return;
        }

        // The first-choice card shows once for users who never had a trial. The flag is saved
        // before the card appears so it won't come back on the next start, and the banner below is
        // still built.
        if (_license.Billing != "trial" && !_settings.ProFirstChoiceShown && !DesignPreview)
        {
            _settings.ProFirstChoiceShown = true;
            _settings.Save();
            ProFirstTitle.Text = _strings["pro.first.title"];
            ProFirstLine.Text = _strings["pro.first.line"];
            ProFirstNote.Text = _strings["pro.first.note"];
            ProFirstStart.Content = _strings["pro.first.start"];
            ProFirstStay.Content = _strings["pro.results.stay"];
            ProFirstChoice.Visibility = Visibility.Visible;
        }

        // Counting startup candidates turns any exception into 0, so a failed count drops the
        // startup phrase instead of aborting the banner.
        var startup = await RunTracked<int>(() => { try { return MakeFaster.Candidates().Count; } catch { return 0; } }, "ShowProBanner", "() => { try { return MakeFaster.Candidates().Count; } catch { return 0; } }");
        // Active Pro returned above, so a "trial" billing reaching this point is an ended trial.
        var weekUsed = _license.Billing == "trial";
        _proBannerTrialStarted = false;
        ProBannerTitle.Text = _strings["pro.banner.title"];
        ProBannerChip.Text = ProChip();
        var results = weekUsed ? await TrialResultsText() : null;
        if (results is not null) ProBannerTitle.Text = _strings["pro.results.head"];
        ProBannerTry.Content = _strings[weekUsed ? "pro.trial.viewplans" : "pro.banner.try"];
        ProBannerPlans.Content = _strings["pro.banner.plans"];
        // For an ended trial these settings are overwritten when ShowBannerBuy(true) re-shows
        // Plans with the "view plans" text.
        ProBannerPlans.Visibility = ProBannerDot.Visibility = weekUsed ? Visibility.Collapsed : Visibility.Visible;
        ProBannerLater.Content = _strings[weekUsed ? "pro.results.stay" : "pro.banner.later"];
        var found = new List<string>();
        if (driversOffered > 0) found.Add(string.Format(_strings["pro.banner.drivers"], driversOffered));
        if (startup > 0) found.Add(string.Format(_strings["pro.banner.startup"], startup));
        ShowBannerBuy(weekUsed);
        // Trial results win; otherwise the findings are listed, for example 2 drivers and 5
        // startup items become two phrases joined by ", ", or the generic line when both counts
        // are 0. The trial note is added only while a trial is unused, and the facts line is
        // appended in every case.
        ProBannerLine.Text = (results ?? (found.Count == 0 ? _strings["pro.banner.generic"] : string.Format(_strings["pro.banner.line"], string.Join(", ", found))))
            + (weekUsed ? "" : "\n" + _strings["pro.banner.trialnote"]) + "\n" + _strings["pro.banner.facts"];
        ProBanner.Visibility = Visibility.Visible;
        RenderHealth();
    }

    /// <summary>
    /// Visibility is set at once, and the plan lines are filled without prices before the server
    /// call is awaited, so the card is never blank while prices load.
    /// </summary>
    private async void ShowBannerBuy(bool show)
    {
        ProBannerBuy.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ProBannerTry.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        ProBannerOffer.Visibility = Visibility.Collapsed;
        if (!show) return;
        ProBannerPlans.Content = _strings["pro.trial.viewplans"];
        ProBannerPlans.Visibility = ProBannerDot.Visibility = Visibility.Visible;
        ProBannerLeadCard.Content = ProBannerSecondCard.Content = _strings["pro.pay.card"];
        ProBannerLeadPayPal.Content = ProBannerSecondPayPal.Content = "PayPal";
        PlanLine(ProBannerLeadT, "lifetime", null);
        PlanLine(ProBannerSecondT, "yearly", null);
        var prices = await ServerPricesAsync();
        // The yearly plan leads only when the server's offer names it; with no prices or no offer,
        // lifetime leads.
        var lead = prices?.Offer?.Lead == "yearly" ? "yearly" : "lifetime";
        var second = lead == "lifetime" ? "yearly" : "lifetime";
        // These Tags are the plan ids that the card and PayPal click handlers pass to Buy.
        ProBannerLeadCard.Tag = ProBannerLeadPayPal.Tag = lead;
        ProBannerSecondCard.Tag = ProBannerSecondPayPal.Tag = second;
        PlanLine(ProBannerLeadT, lead, prices);
        PlanLine(ProBannerSecondT, second, prices);
        var offer = prices?.Offer;
        // The buy block is checked again after the await, since a later ShowBannerBuy(false) may
        // have collapsed it in the meantime.
        if (offer is not null && ProBannerBuy.Visibility == Visibility.Visible)
        {
            var body = offer.BodyFor(_strings.Language);
            ProBannerOffer.Text = offer.TitleFor(_strings.Language) + (body.Length > 0 ? "\n" + body : "");
            ProBannerOffer.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The plan id comes from the Tag set in ShowBannerBuy; the second argument labels where the
    /// purchase started.
    /// </summary>
    private void ProBannerBuyClicked(object sender, RoutedEventArgs e)
        => Buy((string)((FrameworkElement)sender).Tag!, "app_trialend");

    /// The same offer in PayPal.
    private void ProBannerPayPalClicked(object sender, RoutedEventArgs e)
        => Buy((string)((FrameworkElement)sender).Tag!, "app_trialend_pp", payPal: true);

    private void MaybeAskRemind()
    {
        // Only while more than two days of the trial are left.
        if (DesignPreview || _settings.RemindAnswered || _license.Billing != "trial") return;
        // Active Pro and a known expiry are also required, and the cut-off is 2.2 days, which is
        // two days and about five hours.
        if (!ProGate.Active(_license) || _license.ExpiresUtc is not { } end || end - DateTimeOffset.UtcNow < TimeSpan.FromDays(2.2)) return;
        if (ProFirstChoice.Visibility == Visibility.Visible) return; // one at a time
        RemindTitle.Text = _strings["remind.title"];
        RemindLine.Text = _strings["remind.line"];
        RemindEmailHint.Text = _strings["remind.hint"];
        RemindConsentText.Text = _strings["remind.consent"];
        RemindSend.Content = _strings["remind.send"];
        RemindNo.Content = _strings["remind.no"];
        RemindPrivacy.Content = _strings["remind.privacy"];
        RemindMessage.Visibility = Visibility.Collapsed;
        // Each time the prompt opens, consent is unticked and the old message hidden, and focus
        // goes to the email box.
        RemindConsent.IsChecked = false;
        RemindAsk.Visibility = Visibility.Visible;
        RemindEmail.Focus();
    }

    private async void RemindSendClicked(object sender, RoutedEventArgs e)
    {
        // After a successful send the button reads "close", so a later click only hides the
        // prompt.
        if (_remindSent) { RemindAsk.Visibility = Visibility.Collapsed; return; }
        var email = RemindEmail.Text.Trim();
        var problem = !System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]{1,64}@[^@\s]+\.[^@\s]{2,}$") ? "remind.bademail"
            : RemindConsent.IsChecked != true ? "remind.needconsent" : null;
        if (problem is null)
        {
            // The button stays disabled for the length of the request, preventing a second send,
            // and is re-enabled whatever the outcome.
            RemindSend.IsEnabled = false;
            var (ok, _) = await _licenses.RemindAsync(email, _strings.Language);
            RemindSend.IsEnabled = true;
            if (!ok) problem = "remind.failed";
        }
        RemindMessage.Visibility = Visibility.Visible;
        // Errors show in red and return early, leaving the prompt open for a retry with
        // RemindAnswered still unset.
        if (problem is not null) { RemindMessage.Foreground = StatusBrushes.Frozen(180, 35, 54); RemindMessage.Text = _strings[problem]; return; }

        // Saving RemindAnswered is what stops MaybeAskRemind from asking again.
        _settings.RemindAnswered = true;
        _settings.Save();
        _remindSent = true;
        RemindMessage.Foreground = StatusBrushes.Good;
        RemindMessage.Text = _strings["remind.sent"];
        RemindSend.Content = _strings["remind.close"];
        RemindNo.Visibility = Visibility.Collapsed;
        RemindEmail.IsEnabled = RemindConsent.IsEnabled = false;
    }

    private void RemindNoClicked(object sender, RoutedEventArgs e)
    {
        // A refusal is stored the same way as a send, so the question isn't asked again.
        _settings.RemindAnswered = true;
        _settings.Save();
        RemindAsk.Visibility = Visibility.Collapsed;
    }

    private void RemindPrivacyClicked(object sender, RoutedEventArgs e)
        => OpenInBrowser("https://www.vendor.example/" + (_strings.Language == "en" ? "" : _strings.Language + "/") + "privacy");

    // Same offer, route that fits the compact card (ButtonStyle hugs its text).
    private async void ProBannerTryClicked(object sender, RoutedEventArgs e)
    {
        // Once a trial has been started here, or billing is already a trial, the button only
        // switches to the Pro page.
        if (_proBannerTrialStarted || _license.Billing == "trial") { NavPro.IsChecked = true; return; }
        ProBannerTry.IsEnabled = false;
        var (ok, _, state) = await TrackAsync(() => _licenses.StartTrialAsync(), _strings["progress.title.check-licence"]);
        // The returned state replaces _license even when the start fails, and ProGate.Reset runs
        // before anything reads the gate.
        _license = state; ProGate.Reset();
        ProBannerTry.IsEnabled = true;
        // On failure the button is usable again and the error replaces the banner line.
        if (!ok) { ProBannerLine.Text = _strings["pro.banner.trialerror"]; return; }
        ShowPro();
        ShowLicense();
        _proBannerTrialStarted = true;
        ProBannerTitle.Text = _strings["pro.banner.active.title"];
        ProBannerLine.Text = _strings["pro.banner.active.line"];
        ProBannerTry.Content = _strings["pro.banner.explore"];
        ProBanner.Visibility = Visibility.Visible;
        RenderHealth();
        // The remind prompt comes last because its checks need the new active trial license in
        // place.
        MaybeAskRemind();
    }

    private void ProBannerPlansClicked(object sender, RoutedEventArgs e) => NavPro.IsChecked = true;

    private void ProFirstStartClicked(object sender, RoutedEventArgs e)
    {
        // The card is hidden first because MaybeAskRemind does nothing while it is visible.
        ProFirstChoice.Visibility = Visibility.Collapsed;
        ProBannerTryClicked(sender, e);
    }

    private void ProFirstStayClicked(object sender, RoutedEventArgs e) => ProFirstChoice.Visibility = Visibility.Collapsed;

    private void ProBannerLaterClicked(object sender, RoutedEventArgs e)
    {
        // The timestamp starts the 14-day snooze that ShowProBanner checks.
        _settings.ProOfferDismissedUtc = DateTimeOffset.UtcNow;
        _settings.Save();
        ProBanner.Visibility = Visibility.Collapsed;
        RenderHealth();
    }

    private static void OpenInBrowser(string url)
    {
        // Shell execute hands the address to the system's default handler; any failure to launch
        // is swallowed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // ---- Cleaning profiles: what to take now / sale mode ---------------------------
    private void ApplyProfileLanguage()
    {
        // Relabels the three buttons, then ShowProfile rewrites the note in the new language.
        ProfileLabel.Text = _strings["profile.label"];
        ProfileQuick.Content = _strings["profile.quick"];
        ProfileDeep.Content = _strings["profile.deep"];
        ProfileSale.Content = _strings["profile.sale"];
        ShowProfile();
    }

    private async void ProfileClicked(object sender, RoutedEventArgs e)
    {
        // The button Tag must be a CleanProfile name; anything else is ignored. A scan runs first
        // if none has been done.
        if (sender is not Button { Tag: string tag } || !Enum.TryParse<CleanProfile>(tag, out var profile)) return;
        if (!_hasScanned) await RunScan();
        // The selection is replaced outright: rows the profile doesn't pick are unticked, and rows
        // that can't be selected stay off.
        foreach (var row in _rows)
            row.IsSelected = row.CanBeSelected && CleanProfiles.Selects(profile, row.Finding);
        _profile = profile;
        ShowProfile();
        UpdateSummary();
    }

    private void ShowProfile()
    {
        foreach (var (button, profile) in new[] { (ProfileQuick, CleanProfile.Quick), (ProfileDeep, CleanProfile.Deep), (ProfileSale, CleanProfile.BeforeSale) })
        {
            // The active profile's button gets a light fill and semibold text; the others go
            // transparent and normal.
            var on = _profile == profile;
            button.Background = on ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#E8F0FE")! : System.Windows.Media.Brushes.Transparent;
            button.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
        // With no profile chosen the note is hidden and its text falls through to empty.
        ProfileNote.Visibility = _profile is null ? Visibility.Collapsed : Visibility.Visible;
        ProfileNote.Text = _profile switch
        {
            CleanProfile.Quick => _strings["profile.quick.note"],
            CleanProfile.Deep => _strings["profile.deep.note"],
            CleanProfile.BeforeSale => _strings["profile.sale.note"],
            _ => "",
        };
    }

    private string? RecycleBinQuestion()
    {
        // Returns null unless the chosen profile empties the recycle bin and the scan produced a
        // "recycle.bin" row; otherwise it returns one line with that row's title, size and cost.
        if (_profile is not { } profile || !CleanProfiles.EmptiesRecycleBin(profile)) return null;
        var bin = _rows.FirstOrDefault(r => r.Finding.KnowledgeId == "recycle.bin");
        return bin is null ? null : $"  ! {bin.Title} — {bin.Size}: {bin.Cost}";
    }
}
