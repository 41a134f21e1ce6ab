using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalvaVo.Core;
using CalvaVo.Core.History;
using CalvaVo.Core.Licensing;
using CalvaVo.Core.Localization;
using CalvaVo.Core.ProFeatures;
using CalvaVo.Core.Scheduling;
using CalvaVo.Guard;

namespace CalvaVo.App;

/// <summary>
/// The Pro page: the plans and their prices, the trial, and the buttons
/// that buy, activate, manage and move a licence.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Rewrites the Pro page's wording when the language is switched.
    /// </summary>
    void ApplyProLanguage()
    {
        ShowPlanEntryPoints();
        ProHead.Text = _strings["pro.head"];
        ProSub.Text = _strings["pro.sub"];
        ProManage.Content = _strings["pro.manage"];
        ProMove.Content = _strings["pro.move"];
        ProRestore.Content = _strings["pro.restore"];
        ProActivate.Content = _strings["pro.activate"];
        ProKeyHint.Text = _strings["pro.key.hint"];
        ProWhyNot.Content = _strings["pro.whynot"];
        ProTrust.Text = _strings["pro.trust"];
        PlanYearlyBadge.Text = _strings["pro.best"];
        foreach (var (key, title, price, per, detail, buy) in new[]
        {
            ("monthly", PlanMonthlyT, PlanMonthlyP, PlanMonthlyPer, PlanMonthlyD, BuyMonthly),
            ("yearly", PlanYearlyT, PlanYearlyP, PlanYearlyPer, PlanYearlyD, BuyYearly),
            ("lifetime", PlanLifetimeT, PlanLifetimeP, PlanLifetimePer, PlanLifetimeD, BuyLifetime),
        })
        {
            title.Text = _strings["pro.plan." + key + ".t"].ToUpperInvariant();
            price.Text = _strings["pro.plan." + key + ".p"];
            per.Text = _strings["pro.plan." + key + ".per"];
            detail.Text = _strings["pro.plan." + key + ".d"];
            buy.Content = _strings["pro.buy"];
        }
        ProPlusT.Text = _strings["pro.plus.plan.t"];
        ProPlusLine.Text = _strings["pro.plus.plan.line"];
        ProPlusBadge.Text = _strings["pro.plus.badge"];
        BuyPlusMonthly.Content = _strings["pro.plus.plan.monthly.p"] + " " + _strings["pro.plan.monthly.per"];
        BuyPlusYearly.Content = _strings["pro.plus.plan.yearly.p"] + " " + _strings["pro.plan.yearly.per"];
        BuyPlusLifetime.Content = _strings["pro.plus.plan.lifetime.p"] + " " + _strings["pro.plan.lifetime.per"];
        PayPalYearly.Content = PayPalLifetime.Content = _strings["pro.pay.orpaypal"];
        FasterHead.Text = _strings["feat.faster.head"];
        FasterNote.Text = _strings["feat.faster.note"];
        FasterApply.Content = _strings["feat.faster.apply"];
        // Clearing the cache makes the next ShowPro rebuild the rows in the new language. The page
        // is redrawn now only if it is showing, and otherwise when it is next opened.
        _proRows = null;                // the rows still carry the old language's titles
        if (ProPage.Visibility == Visibility.Visible) ShowPro();
    }

    void ShowPro()
    {
        var active = ProGate.Active(_license);

        // The rows are built once per language, in the order of the cards.
        var resources = System.Windows.Application.Current.Resources;
        // The rows are cached until ApplyProLanguage clears _proRows, so titles and descriptions
        // are read only once per language. The badge and action labels below are still refreshed
        // on every call.
        _proRows ??= ProCards
            .Select(c => new ProFeatureRow
            {
                Id = c.Id,                                  // for the badge lookup below
                Title = _strings["feat." + c.Id + ".t"],
                Description = _strings["feat." + c.Id + ".d"],
                Short = _strings["feat." + c.Id + ".s"],
                Icon = c.Path,
                Orb = (Brush)resources[c.Orb],
            })
            .ToList();
        foreach (var row in _proRows)
        {
            // A feature can be run only while its Busy text is empty.
            row.CanRun = row.Busy.Length == 0;
            // Turbo and ghost belong to Pro Plus, so their badge follows that plan.
            var plusFeature = row.Id is "turbo" or "ghost";
            var owned = plusFeature ? ProGate.ActivePlus(_license) : active;
            row.Badge = owned
                ? _strings[plusFeature ? "pro.plus.included" : "pro.included"]
                : _strings[plusFeature ? "pro.plus.chip" : "pro.locked"];
            row.BadgeBrush = owned ? StatusBrushes.Good : StatusBrushes.Dim;
            row.OpenLabel = _strings["feat.report.open"];
            row.ActionLabel = row.Id switch
            {
                // The feature owns its own on/off state, so the button speaks
                // for it instead of offering a separate popup.
                "space" => ScheduleConfig.Load().SpaceGuard
                    ? _strings["feat.space.a_off"]
                    : _strings["feat.space.a_on"],
                "turbo" => _turbo.IsOn
                    ? _strings["feat.turbo.a_off"]
                    : _strings["feat.turbo.a_on"],
                _ => _strings["feat." + row.Id + ".a"],
            };
        }
        ProFeatureItems.ItemsSource ??= _proRows;

        var researching = _license.Billing == "trial";
        ProBuyPanel.Visibility = active && !researching ? Visibility.Collapsed : Visibility.Visible;
        ProPlusPanel.Visibility = ProGate.ActivePlus(_license) ? Visibility.Collapsed : Visibility.Visible;

        bool trialEnded = researching && !active;
        // The remaining time is rounded up to whole days and never goes below zero. For example,
        // 2.1 days left shows as 3, and a trial already past its expiry shows as 0 ("last day").
        // The value is null outside a running trial or when there is no expiry.
        int? daysLeft = researching && active && _license.ExpiresUtc is DateTimeOffset e
            ? Math.Max(0, (int)Math.Ceiling((e - DateTimeOffset.UtcNow).TotalDays))
            : null;
        // In the last week of a running trial the strip offers the plans
        // together with the days that are left.
        bool startOffer = daysLeft is not null and <= 7;
        ProTrialStrip.Visibility = !active || startOffer ? Visibility.Visible : Visibility.Collapsed;
        if (startOffer)
        {
            // With three days or fewer left the heading switches to the more urgent wording.
            ProTrialHead.Text = _strings[daysLeft is not null && daysLeft <= 3
                ? "pro.trial.keepnow" : "pro.trial.keep"];
            ProTrialLine.Text = TrialLeftText(daysLeft!.Value) + "\n" + _strings["pro.trial.paynow"];
            ProTrialStart.Content = _strings["pro.trial.viewplans"];
        }
        else
        {
            ProTrialHead.Text = _strings[trialEnded ? "pro.trial.ended.head" : "pro.trial.head"];
            ProTrialLine.Text = _strings[trialEnded ? "pro.trial.ended.line" : "pro.trial.line"];
            ProTrialStart.Content = _strings[trialEnded ? "pro.trial.ended.why" : "pro.trial.start"];
        }
        // What the tester tried becomes part of the offer once it is about to end.
        if (startOffer)
            ProTrialLine.Text += "\n" + TrialTriedText();
        if (researching)
            AddTrialResults();

        // The server's prices replace the static ones only where a panel
        // that shows them is visible.
        if (ProBuyPanel.Visibility == Visibility.Visible)
            ShowRegionalPrice();
        if (ProBuyPanel.Visibility == Visibility.Visible || ProPlusPanel.Visibility == Visibility.Visible)
            ShowServerPrices();

        // A paying customer is not asked why they did not buy.
        ProWhyNot.Visibility = active && !researching ? Visibility.Collapsed : Visibility.Visible;
        // A Pro Plus billing value carries a "proplus-" prefix. Cutting it turns "proplus-yearly"
        // into "yearly", so both plan families share the plan keys used below.
        var plan = _license.Billing.StartsWith("proplus-", StringComparison.Ordinal)
            ? _license.Billing["proplus-".Length..]
            : _license.Billing;
        // Only an active subscription has a billing portal to manage.
        ProManage.Visibility = active && plan is "monthly" or "yearly"
            ? Visibility.Visible : Visibility.Collapsed;
        // Moving devices needs a key.
        ProMove.Visibility = string.IsNullOrEmpty(_license.Key) ? Visibility.Collapsed : Visibility.Visible;

        // The localized status text begins with "Pro · ", which is cut off and replaced by a "Pro
        // · " or "Pro Plus · " prefix. The format arguments are the plan title, with "Pro" when
        // the plan has no title key; the local expiry date, or "—"; the machine count, at least 1;
        // and the machine limit, 3 when the licence gives none.
        ProStatus.Text = active
            ? (_license.IsProPlusPlan ? "Pro Plus · " : "Pro · ")
              + string.Format(
                  _strings[plan == "lifetime" ? "pro.status.lifetime" : "pro.status.pro"]["Pro · ".Length..],
                  _strings.Has("pro.plan." + plan + ".t") ? _strings["pro.plan." + plan + ".t"] : "Pro",
                  _license.ExpiresUtc?.LocalDateTime.ToString("yyyy-MM-dd") ?? "—",
                  Math.Max(1, _license.Machines),
                  _license.MaxMachines > 0 ? _license.MaxMachines : 3)
              + (_license.CancelAtPeriodEnd ? "  ·  " + _strings["pro.status.cancelling"] : "")
              + (_license.SubscriptionStatus == "past_due" ? "  ·  " + _strings["pro.status.pastdue"] : "")
              + (daysLeft is null ? "" : "  ·  " + TrialLeftText(daysLeft.Value))
            : _strings[!string.IsNullOrEmpty(_license.Key) && _license.Plan == LicensePlan.Pro
                       && !_license.LeaseValid && !_license.IsExpired
                ? "pro.status.needcheck" : "pro.status.free"];
    }

    /// <summary>
    /// What the trial produced, in the tester's own numbers: the space freed,
    /// the cleanups, the startup changes, the drivers and the undos. Null
    /// when there is no trial or the history has nothing to show.
    /// </summary>
    async Task<string?> TrialResultsText()
    {
        // Without an expiry date there is no trial end to count back from, so there are no
        // results.
        if (_license.Billing != "trial" || _license.ExpiresUtc is not DateTimeOffset expires) return null;
        // Disk access off the interface thread, so the panel appears at once.
        var results = await Task.Run(() =>
        {
            try { return TrialResults.ForTrialEnding(
                ActionHistory.Default.Read()
                    .Where(r => r.Entry is not null).Select(r => r.Entry!), expires); }
            catch { return new TrialResults(0, 0, 0, 0, 0, 0); }
        });
        if (!results.Any) return null;
        var parts = new List<string>();
        if (results.FreedBytes > 0)
            parts.Add(string.Format(_strings["pro.results.freed"], RainEngine.FormatSize(results.FreedBytes)));
        if (results.Cleanups > 0)
            parts.Add(string.Format(_strings["pro.results.cleanups"], results.Cleanups));
        if (results.AutomaticCleanups > 0)
            parts.Add(string.Format(_strings["pro.results.auto"], results.AutomaticCleanups));
        if (results.StartupChanges > 0)
            parts.Add(string.Format(_strings["pro.results.startup"], results.StartupChanges));
        if (results.DriversInstalled > 0)
            parts.Add(string.Format(_strings["pro.results.drivers"], results.DriversInstalled));
        if (results.Undos > 0)
            parts.Add(string.Format(_strings["pro.results.undos"], results.Undos));
        // The wording depends on whether the trial has ended by the time the history has been
        // read.
        var ended = !ProGate.Active(_license);
        return string.Format(_strings[ended ? "pro.results.ended" : "pro.results.during"],
            string.Join(" · ", parts));
    }

    /// <summary>
    /// How many of the trial's tools the tester tried, and which one to try next.
    /// </summary>
    string TrialTriedText()
    {
        // Tried tools are counted in the order of TrialTools, so the "next" suggestion is always
        // the first untried one in that list.
        var tried = TrialTools.Where(_settings.ProTried.Contains).ToList();
        var line = string.Format(_strings["pro.tried.line"], tried.Count, TrialTools.Length);
        // Once every tool has been tried, only the count is shown.
        var next = TrialTools.FirstOrDefault(t => !tried.Contains(t));
        return next is null ? line : line + " " + string.Format(_strings["pro.tried.next"], _strings["feat." + next + ".t"]);
    }

    /// <summary>
    /// Shows the regional percentage the server reports, beside the buy
    /// panel, when there is one. It is asked only once.
    /// </summary>
    async void ShowRegionalPrice()
    {
        // The answer is kept after the first reply, including a zero, so the server is not asked
        // again. It is asked again only while the stored value is null.
        _regionalPercent ??= await _licenses.RegionalPercentAsync();
        // The buy panel may have been hidden while the request was awaited, so its visibility is
        // checked again here.
        ProRegional.Visibility = _regionalPercent > 0 && ProBuyPanel.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        if (_regionalPercent > 0)
            ProRegionalText.Text = string.Format(_strings["pro.regional"], _regionalPercent);
    }

    /// <summary>
    /// Adds the trial results once they are known. The line is only changed
    /// when it still shows what it showed before the history was read.
    /// </summary>
    async void AddTrialResults()
    {
        // The text is captured before the await. If ShowPro rewrites the line meanwhile, the stale
        // results are not written over the new text.
        var line = ProTrialLine.Text;
        var results = await TrialResultsText();
        if (results is null || ProTrialLine.Text != line) return;
        if (!ProGate.Active(_license))      // ended while it was being read
            ProTrialHead.Text = _strings["pro.results.head"];
        // The results go above the existing line, so the offer and days-left text stay below them.
        ProTrialLine.Text = results + "\n" + line;
    }

    /// <summary>
    /// The prices as the server charges them, asked at most every ten
    /// minutes; a failed answer keeps the last one, and an offer that has
    /// ended is dropped.
    /// </summary>
    async Task<PriceList?> ServerPricesAsync()
    {
        // The time is stamped before the await, so calls that arrive while a request is in flight
        // reuse the current prices instead of asking again.
        if (DateTimeOffset.UtcNow - _pricesAskedUtc > TimeSpan.FromMinutes(10))
        {
            _pricesAskedUtc = DateTimeOffset.UtcNow;
            // A null answer keeps the previous list rather than wiping prices already shown.
            _prices = await _licenses.PricesAsync() ?? _prices;
            // The entry points are refreshed because the chip's price may have changed.
            ShowPlanEntryPoints();
        }
        var offer = _prices?.Offer;
        // An offer past its end is removed even when the list was not fetched again, so a cached
        // offer never outlives its end time.
        if (offer is not null && offer.EndsUtc <= DateTimeOffset.UtcNow)
            _prices = _prices! with { Offer = null };
        return _prices;
    }

    /// <summary>Cents written in the format of the yearly price text.</summary>
    string Euro(int cents)
    {
        var reference = _strings["pro.plan.yearly.p"];
        // The decimal separator is taken from the yearly price text in the current language. For
        // example, if that text is "€49,99", then 1299 cents becomes "€12,99". Any currency sign
        // and spacing around the number are kept.
        var separator = Regex.Match(reference, @"\d+([.,])\d{2}");
        var amount = (cents / 100).ToString(CultureInfo.InvariantCulture)
                   + (separator.Success ? separator.Groups[1].Value : ".")
                   + (cents % 100).ToString("00", CultureInfo.InvariantCulture);
        return separator.Success
            ? reference[..separator.Index] + amount + reference[(separator.Index + separator.Length)..]
            : "€" + amount;
    }

    /// <summary>
    /// The Pro chip with the server's current monthly price; without an
    /// answer the chip keeps its static wording.
    /// </summary>
    string ProChip()
    {
        var chip = _strings["pro.chip"];
        if (_prices?.NowCents("monthly") is not int cents) return chip;
        // This matches a euro price written with the sign before or after the number. Only the
        // first match is replaced with the server's monthly price.
        var reference = Regex.Match(chip, @"€\s?\d+[.,]\d{2}|\d+[.,]\d{2}\s?€");
        return reference.Success
            ? chip[..reference.Index] + Euro(cents) + chip[(reference.Index + reference.Length)..]
            : chip;
    }

    /// <summary>
    /// Plan name and price, with the list price struck through while an
    /// offer runs.
    /// </summary>
    void PlanLine(System.Windows.Controls.TextBlock target, string plan, PriceList? prices)
    {
        target.Inlines.Clear();
        var now = prices?.NowCents(plan) is int cents ? Euro(cents) : _strings["pro.plan." + plan + ".p"];
        target.Inlines.Add(new System.Windows.Documents.Run(
            _strings["pro.plan." + plan + ".t"] + " · " + now));
        // The struck-through list price appears only for a plan on offer that also has a list
        // price.
        if (prices is not null && prices.OnOffer(plan) && prices.ListCents.TryGetValue(plan, out var full))
            target.Inlines.Add(new System.Windows.Documents.Run("  " + Euro(full))
            { TextDecorations = System.Windows.TextDecorations.Strikethrough, FontWeight = System.Windows.FontWeights.Normal });
    }

    /// <summary>
    /// The prices as the server charges them today. A failed request leaves
    /// the static wording untouched and hides the offer banner.
    /// </summary>
    async void ShowServerPrices()
    {
        var prices = await ServerPricesAsync();
        if (prices is null) { ProOffer.Visibility = Visibility.Collapsed; return; }

        // During an offer the list price is struck through before the period.
        foreach (var (plan, now, full) in new[]
        {
            ("monthly", PlanMonthlyP, PlanMonthlyPer),
            ("yearly", PlanYearlyP, PlanYearlyPer),
            ("lifetime", PlanLifetimeP, PlanLifetimePer),
        })
        {
            var cents = prices.NowCents(plan);
            // A plan the server does not price keeps its static wording.
            if (cents is null) continue;
            now.Text = Euro(cents.Value);
            // The period text is rebuilt on every call, so a struck-through price from an earlier
            // offer does not stay behind.
            full.Inlines.Clear();
            if (prices.OnOffer(plan) && prices.ListCents.TryGetValue(plan, out var normal))
                full.Inlines.Add(new System.Windows.Documents.Run(Euro(normal) + "  ")
                { TextDecorations = System.Windows.TextDecorations.Strikethrough });
            full.Inlines.Add(new System.Windows.Documents.Run(_strings["pro.plan." + plan + ".per"]));
        }
        // Pro Plus stays one plan; only its price moves.
        foreach (var (plan, button) in new[]
        {
            ("monthly", BuyPlusMonthly), ("yearly", BuyPlusYearly), ("lifetime", BuyPlusLifetime),
        })
        {
            // A Pro Plus plan the server does not price keeps the static label set in
            // ApplyProLanguage.
            if (prices.NowCents("proplus-" + plan) is not int cents) continue;
            button.Content = Euro(cents) + " " + _strings["pro.plan." + plan + ".per"];
        }

        ProOffer.Visibility = prices.Offer is null ? Visibility.Collapsed : Visibility.Visible;
        if (prices.Offer is { } offer)
        {
            ProOfferTitle.Text = offer.TitleFor(_strings.Language);
            ProOfferBody.Text = offer.BodyFor(_strings.Language);
            // The body is hidden when the offer has no text in this language.
            ProOfferBody.Visibility = ProOfferBody.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    string TrialLeftText(int days) => days switch
    {
        <= 0 => _strings["pro.trial.lastday"],
        1 => _strings["pro.trial.left1"],
        _ => string.Format(_strings["pro.trial.left"], days),
    };

    void BuyClicked(object sender, System.Windows.RoutedEventArgs e)
        => Buy((string)((System.Windows.FrameworkElement)sender).Tag);

    void PayPalClicked(object sender, System.Windows.RoutedEventArgs e)
        => Buy((string)((System.Windows.FrameworkElement)sender).Tag, "app_pp", payPal: true);

    void Buy(string plan, string src = "app", bool payPal = false)
    {
        // The buyer confirms the terms before the checkout page opens.
        var consent = _strings["pro.consent"];
        // The last blank line splits the consent text before its final paragraph. A PayPal
        // purchase replaces that final paragraph with the PayPal wording. Any other purchase
        // inserts the currency paragraph before it. If there is no blank line, the extra paragraph
        // is appended at the end.
        var idx = consent.LastIndexOf("\n\n", StringComparison.Ordinal);
        if (payPal)
            consent = (idx > 0 ? consent[..idx] : consent) + "\n\n" + _strings["pro.consent.paypal"];
        else
            consent = idx > 0
                ? consent[..idx] + "\n\n" + _strings["pro.consent.currency"] + consent[idx..]
                : consent + "\n\n" + _strings["pro.consent.currency"];
        // Nothing opens unless OK is chosen; closing the box counts as cancelling.
        if (System.Windows.MessageBox.Show(consent, "CalvaVo Pro",
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Information)
            != System.Windows.MessageBoxResult.OK)
            return;
        // The PayPal address is used only for plans that LicenseService.PayPalPlan accepts; other
        // plans go to the normal checkout. The consent flag and the source are appended with "&"
        // after the address's own query.
        var url = (payPal && LicenseService.PayPalPlan(plan) ? _licenses.PayPalBuyUrl(plan)
                                                            : _licenses.BuyUrl(plan))
                  + "&consent=1&src=" + Uri.EscapeDataString(src);
        OpenInBrowser(url);
        ProMessage.Text = _strings["pro.bought.hint"];
    }

    void ProRestoreClicked(object sender, System.Windows.RoutedEventArgs e)
        => OpenInBrowser("https://vendor.example/pro/restore");

    void ProWhyNotClicked(object sender, System.Windows.RoutedEventArgs e)
        => OpenInBrowser("https://vendor.example/pro/feedback?source=app");

    async void ProTrialClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        // In a running trial the button shows the plans. After the trial has ended it opens the
        // feedback page. A new trial is started only when there is no trial billing at all.
        if (_license.Billing == "trial" && ProGate.Active(_license))
        {
            // During the trial the button leads to the plans.
            ProBuyPanel.BringIntoView();
            return;
        }
        // After the trial ends there is nothing to start again; the button
        // asks why instead.
        if (_license.Billing == "trial")
        {
            OpenInBrowser("https://vendor.example/pro/feedback?source=trial");
            return;
        }
        // The button is disabled while the request runs, so a second click cannot start another
        // one.
        ProTrialStart.IsEnabled = false;
        ProMessage.Text = _strings["feat.running"];
        var (ok, message, state) = await this.TrackAsync(
            () => _licenses.StartTrialAsync(), _strings["progress.title.check-licence"]);
        // The returned state is applied even when the request fails. ProGate is reset afterwards
        // so that Active and ActivePlus read the new licence.
        _license = state;
        ProGate.Reset();
        ProMessage.Text = ok ? _strings["pro.trial.started"] : message;
        ProTrialStart.IsEnabled = true;
        ShowPro();
        ShowLicense();
        // The page is brought up to date before the question is asked.
        if (ok) MaybeAskRemind();
    }

    async void ProActivateClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        ProActivate.IsEnabled = false;
        ProMessage.Text = _strings["feat.running"];
        var (_, message, state) = await this.TrackAsync(
            () => _licenses.ActivateAsync(ProKeyBox.Text), _strings["progress.title.check-licence"]);
        // The message is shown whether or not activation succeeded, since it carries either the
        // confirmation or the reason for failure.
        _license = state;
        ProGate.Reset();
        ProMessage.Text = message;
        ProActivate.IsEnabled = true;
        ShowPro();
        ShowLicense();
    }

    /// <summary>
    /// The billing portal's address is asked of the server each time; on
    /// failure its message is shown instead.
    /// </summary>
    async void ProManageClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        ProMessage.Text = _strings["feat.running"];
        var (ok, url) = await this.TrackAsync(
            () => _licenses.PortalUrlAsync(), _strings["progress.title.check-licence"]);
        // On failure the second value holds the error message instead of an address.
        if (ok) { OpenInBrowser(url); ProMessage.Text = ""; }
        else ProMessage.Text = url;
    }

    async void ProMoveClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show(_strings["pro.move.confirm"], "CalvaVo",
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.OK)
            return;
        // After the release the licence is read again.
        var (_, message) = await this.TrackAsync(
            () => _licenses.ReleaseAsync(), _strings["progress.title.check-licence"]);
        // The licence is read again from storage rather than taken from the release call, so the
        // page matches what was saved after the device was released.
        _license = _licenses.Load();
        ProGate.Reset();
        ProMessage.Text = message;
        ShowPro();
        ShowLicense();
    }
}
