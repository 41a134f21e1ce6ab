/*
 * Runs the window's driver rescue, hardware, game boost, startup, installed programs, update,
 * schedule and licence screens, mostly as event handlers and loaders that bind results to named
 * controls. Slow reads and installs run through RunTracked or TrackAsync and are awaited, and
 * their results are then wrapped in row objects for the lists. State shared across handlers
 * includes _booster and _games for boosting, _detection for the game scan, _schedule with
 * _loadingSettings for settings, _pendingUpdate between update check and download, and _license
 * for every plan check. ShowLicense calls ShowPlanEntryPoints and RenderHealth, so a licence
 * refresh updates chips, badges and health together.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CalvaVo.Core;
using CalvaVo.Core.Boost;
using CalvaVo.Core.Hardware;
using CalvaVo.Core.Licensing;
using CalvaVo.Core.Scheduling;
using CalvaVo.Core.Startup;
using CalvaVo.Core.Health;
using CalvaVo.Core.Rescue;
using CalvaVo.Core.Updates;
using CalvaVo.Guard;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Threading;
using ProFeatures = CalvaVo.Core.ProFeatures;
using DeepUninstall = CalvaVo.Core.Programs.DeepUninstall;
using InstalledPrograms = CalvaVo.Core.Programs.InstalledPrograms;
using Leftover = CalvaVo.Core.Programs.Leftover;

namespace CalvaVo.App;

public partial class MainWindow
{
    /// <summary>
    /// Asks for a folder, installs drivers from it and reports counts; the button stays disabled
    /// until the install returns, so a second install cannot start from it meanwhile.
    /// </summary>
    private async void RescueInstallClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = _strings["rescue.install"] };
        if (dialog.ShowDialog() != true)
            return;

        RescueInstallButton.IsEnabled = false;
        RescueStatus.Text = _strings["drivers.checking"];

        var result = await RunTracked(() => OfflineDrivers.InstallFromFolder(dialog.FolderName));

        // For example, 3 installed, 1 failed and a reboot needed gives the installed label, ": 3 ·
        // 1 ✕", then two spaces and the reboot text; zero failures and no reboot leave only ": 3".
        RescueStatus.Text = $"{_strings["rescue.installed"]}: {result.Installed}" +
                            (result.Failed > 0 ? $" · {result.Failed} ✕" : "") +
                            (result.RebootRequired ? "  " + _strings["rescue.needsreboot"] : "");
        RescueInstallButton.IsEnabled = true;
        // The old device list is dropped before LoadRescue fills it again from the system after
        // the install.
        RescueDevices.ItemsSource = null;
        await LoadRescue();
    }

    // ---------- Hardware ----------

    private async Task LoadHardware()
    {
        HwStatus.Text = _strings["scan.running"];
        // Each part from HardwareInventory.Read becomes a PartRow with localised text; the list is
        // built once and not refreshed here.
        var rows = (await RunTracked(() => HardwareInventory.Read()))
            .Select(p => new PartRow(p, _strings)).ToList();

        // The view groups PartRows by their Group key.
        var view = new System.Windows.Data.CollectionViewSource { Source = rows };
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Group"));
        HardwareItems.ItemsSource = view.View;
        // The status shows only the number of parts, with no label.
        HwStatus.Text = $"{rows.Count}";
    }

    // ---------- Boost for Games ----------

    private void ShowBoostState()
    {
        // Every boost control is derived from _booster.IsBoosting, so this can be called after any
        // start, stop or failure to bring the screen back in line.
        var boosting = _booster.IsBoosting;
        BoostButton.Content = boosting ? _strings["boost.stop"] : _strings["boost.start"];
        BoostBanner.Visibility = boosting ? Visibility.Visible : Visibility.Collapsed;
        DetectGamesButton.IsEnabled = !boosting;
        EaseBackground.IsEnabled = !boosting;
        // The boost button is always re-enabled, because it is the only way to stop a running
        // session.
        BoostButton.IsEnabled = true;
        if (boosting)
        {
            var session = _booster.Current;
            // A session with no game name, or no session object at all, shows the machine-wide
            // text.
            BoostBannerText.Text = string.IsNullOrWhiteSpace(session?.GameName)
                ? _strings["boost.active.machine"]
                : _strings["boost.active"] + " — " + session.GameName;
        }
    }

    /// <summary>
    /// Returns the scan already in progress rather than starting a second one, so overlapping
    /// callers share one result; the quiet flag of a later caller is ignored while the first scan
    /// runs.
    /// </summary>
    private Task DetectGames(bool quiet = false)
    {
        var running = _detection;
        // Matches only a non-null task that has not finished; null or completed starts a fresh
        // scan.
        if (running is { IsCompleted: false })
        {
            return _detection;
        }
        _detection = running = DetectGamesCore(quiet);
        return running;
    }

    private async Task DetectGamesCore(bool quiet)
    {
        if (!quiet)
            BoostStatus.Text = _strings["scan.running"];
        DetectGamesButton.IsEnabled = false;

        // The detector runs inside RunTracked, and the list is replaced only after it returns.
        var games = await RunTracked(() => new GameDetector().Detect());
        _games.Clear();
        _games.AddRange(games.Select(g => new GameRow(g, _strings)));
        // The first game is preselected so a boost started without a pick still targets a game.
        if (_games.Count > 0)
            _games[0].IsSelected = true;
        // _games is the same instance each time, so clearing ItemsSource first makes the list
        // control read the new contents.
        BoostGames.ItemsSource = null;   // force a rebuild
        BoostGames.ItemsSource = _games;

        // The empty message key depends on whether a boost is running, so an empty list reads
        // differently during a session.
        BoostEmpty.Text = _games.Count == 0 ? _strings[GameBooster.EmptyMessageKey(_booster.IsBoosting)] : "";
        // Quiet scans leave the status alone, so a message such as the restored text set just
        // before stays visible.
        if (!quiet && !_booster.IsBoosting)
            BoostStatus.Text = "";
        // DetectGamesButton was disabled above; ShowBoostState enables it again unless a boost is
        // running.
        ShowBoostState();
    }

    private async void DetectGamesClicked(object sender, RoutedEventArgs e) =>
        await DetectGames();

    /// <summary>
    /// Toggles the boost: stops a running session, or starts one for the selected game and, if none
    /// was selected, keeps scanning to add one.
    /// </summary>
    private async void BoostClicked(object sender, RoutedEventArgs e)
    {
        if (_booster.IsBoosting)
        {
            // Stop returns the steps it undid, which replace the applied list.
            var halted = _booster.Stop();
            BoostSteps.ItemsSource = halted.Steps
                .Select(step => new BoostStepRow(step, _strings)).ToList();
            BoostAppliedHead.Visibility = Visibility.Visible;
            BoostStatus.Text = _strings["boost.restored"];
            ShowBoostState();
            // Refresh the game list in the background.
            DetectGames(quiet: true);
            return;
        }

        // Falls back to the first row; with an empty list the game is null and Start runs without
        // a game.
        var game = _games.FirstOrDefault(g => g.IsSelected) ?? _games.FirstOrDefault();
        var steps = new List<BoostStepRow>();
        try
        {
            // Start can throw ProRequiredException, which is handled apart from other failures
            // below.
            var result = _booster.Start(game?.Game, EaseBackground.IsChecked == true);
            steps.AddRange(result.Steps.Select(step => new BoostStepRow(step, _strings)));

            BoostSteps.ItemsSource = steps.ToList();
            BoostAppliedHead.Visibility = Visibility.Visible;
            BoostStatus.Text = result.MemoryReleasedBytes > 0
                ? _strings["boost.released"] + ": " + RainEngine.FormatSize(result.MemoryReleasedBytes)
                : "";
            ShowBoostState();
        }
        catch (ProRequiredException)
        {
            MessageBox.Show(_strings["pro.needed"], "CalvaVo", MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Switches to the settings page after the notice.
            NavSettings.IsChecked = true;
            ShowBoostState();
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "CalvaVo", MessageBoxButton.OK, MessageBoxImage.Error);
            ShowBoostState();
            return;
        }

        // No game picked, so keep looking while the session runs. When
        // one is found it joins the existing cuts rather than replacing them.
        if (game != null)
            return;

        // The session may have been stopped during this await, so the check below skips AddGame
        // when no boost is running.
        await DetectGames(quiet: true);
        var found = _games.FirstOrDefault();
        if (found == null || !_booster.IsBoosting)
            return;
        var added = _booster.AddGame(found.Game);
        steps.AddRange(added.Steps.Select(step => new BoostStepRow(step, _strings)));
        // A new list is assigned so the control shows both the first steps and those AddGame
        // added.
        BoostSteps.ItemsSource = steps.ToList();
        ShowBoostState();
    }

    // ---------- Startup ----------

    private async Task LoadStartup()
    {
        StartupStatus.Text = _strings["scan.running"];
        // Each entry from StartupManager.Read is wrapped in a StartupRow.
        var rows = (await RunTracked(() => StartupManager.Read()))
            .Select(e => new StartupRow(e, _strings)).ToList();
        StartupItems.ItemsSource = rows;
        // For example, 12 entries with 5 enabled read as the count label then ": 5 / 12".
        StartupStatus.Text = $"{_strings["startup.count"]}: {rows.Count(r => r.IsEnabled)} / {rows.Count}";
    }

    private void StartupToggled(object sender, RoutedEventArgs e)
    {
        // Only a CheckBox whose Tag holds a StartupRow is handled; anything else is ignored.
        if (sender is not CheckBox { Tag: StartupRow row } toggle)
            return;
        var wanted = toggle.IsChecked == true;
        // A toggle that already matches the entry is dropped, so nothing is written or recorded.
        if (wanted == row.Entry.IsEnabled)
            return;
        if (!StartupManager.SetEnabled(row.Entry, wanted))
        {
            MessageBox.Show("Windows refused the change.", "CalvaVo", MessageBoxButton.OK, MessageBoxImage.Error);
            // When Windows rejects the change, the box goes back to its state before the click.
            toggle.IsChecked = !wanted;
            return;
        }
        // Recounts from the rows bound to the list; a source that is not StartupRows counts as
        // empty.
        var rows = (StartupItems.ItemsSource as IEnumerable<StartupRow>)?.ToList() ?? [];
        StartupStatus.Text = $"{_strings["startup.count"]}: {rows.Count(r => r.IsEnabled)} / {rows.Count}";
    }

    // ---------- Installed programs ----------

    private async Task LoadPrograms()
    {
        ProgramsStatus.Text = _strings["scan.running"];
        var programs = await RunTracked(() => InstalledPrograms.Read());
        // The label is built once for all rows, with the Plus chip appended when Plus is not
        // active.
        var deepLabel = _strings["programs.deep"] +
                        (ProGate.ActivePlus(_license) ? "" : "  ·  " + _strings["pro.plus.chip"]);
        var rows = programs.Select(p => new ProgramRow(p, _strings) { DeepLabel = deepLabel }).ToList();
        ProgramItems.ItemsSource = rows;
        // The total sums each program's EstimatedBytes and is shown formatted next to the count.
        var total = programs.Sum(p => p.EstimatedBytes);
        ProgramsStatus.Text = $"{_strings["programs.count"]}: {rows.Count} · {RainEngine.FormatSize(total)}";
    }

    private async void UninstallClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ProgramRow row })
            return;
        if (MessageBox.Show($"{_strings["programs.uninstall"]}: {row.Name}?\n\n{_strings["programs.note"]}",
                "CalvaVo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // A false result ends the handler with a warning and no refresh.
        if (!InstalledPrograms.StartUninstall(row.Program))
        {
            MessageBox.Show("This program did not register an uninstaller.", "CalvaVo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The uninstaller runs on its own, so progress is shown as opaque and a fixed three-second
        // wait precedes reloading the list.
        await TrackAsync(async () =>
        {
            OperationProgress.Opaque("Program uninstaller", "The program controls its own progress. Refreshing the program list shortly.");
            await Task.Delay(TimeSpan.FromSeconds(3));
            return true;
        }, _strings["progress.title.refresh-installed-programs"]);
        await LoadPrograms();
    }

    private async void DeepUninstallClicked(object sender, RoutedEventArgs e)
    {
        // The Plus check runs only after the sender is confirmed as a Button tagged with a
        // ProgramRow.
        if (sender is not Button { Tag: ProgramRow row } button || !RequirePlus())
            return;
        if (MessageBox.Show(string.Format(_strings["feat.deepuninstall.confirm"], row.Name),
                "CalvaVo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // Disable the button and update the status bar on the UI synchronously
        // BEFORE the offloaded work kicks off, so the click gets a visible echo
        // ("Waiting for ..." / disabled state).
        button.IsEnabled = false;
        ProgramsStatus.Text = string.Format(_strings["feat.deepuninstall.waiting"], row.Name);
        try
        {
            // Step 1: wait for the uninstaller for up to 10 min.
            if (!await TrackAsync(() => DeepUninstall.UninstallAndWait(row.Program, TimeSpan.FromMinutes(10)),
                    _strings["progress.title.program-uninstaller-progress-is-controlled-by-its-publisher"]))
            {
                ProgramsStatus.Text = string.Format(_strings["feat.deepuninstall.still"], row.Name);
                return;
            }
            // Step 2: look across every disk and the registry, fully offloaded.
            var leftovers = await RunTracked(() => DeepUninstall.FindFolders(row.Program, DeepUninstall.Roots(),
                    InstalledPrograms.Read().Select(p => p.InstallLocation ?? ""))
                .Concat(DeepUninstall.FindKeys(row.Program)).ToList());
            if (leftovers.Count == 0)
            {
                ProgramsStatus.Text = string.Format(_strings["feat.deepuninstall.none"], row.Name);
                return;
            }

            // At most 15 paths are listed; with 20 leftovers the preview has 15 lines and then a
            // final "…".
            var preview = string.Join("\n", leftovers.Take(15).Select(l => "• " + l.Path));
            if (leftovers.Count > 15)
                preview += "\n…";
            var size = RainEngine.FormatSize(leftovers.Sum(l => l.Bytes));
            if (MessageBox.Show(string.Format(_strings["feat.deepuninstall.found"], row.Name,
                        leftovers.Count, size, preview),
                    "CalvaVo", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK)
            {
                ProgramsStatus.Text = "";
                return;
            }
            // Only the removed count from the result is used; the first tuple element is
            // discarded.
            var (_, removed) = await RunTracked(() => DeepUninstall.RemoveLeftovers(row.Name, leftovers));
            ProgramsStatus.Text = string.Format(_strings["feat.deepuninstall.done"], removed, row.Name);
        }
        catch (Exception ex)
        {
            // Any failure in the steps above ends up as the status text.
            ProgramsStatus.Text = ex.Message;
        }
        finally
        {
            // LoadPrograms overwrites the status with the count and size, so the outcome is saved
            // first and put back unless it was empty, as after a cancel.
            var outcome = ProgramsStatus.Text;
            await LoadPrograms();          // LoadPrograms sets the count and size again
            if (outcome.Length > 0)
                ProgramsStatus.Text = outcome;
        }
    }
    // ---------- Updates ----------

    private async void CheckUpdateClicked(object sender, RoutedEventArgs e)
    {
        // The button is disabled while the check runs and enabled again at the end.
        CheckUpdateButton.IsEnabled = false;
        UpdateStatus.Text = _strings["drivers.checking"];
        _pendingUpdate = await TrackAsync(() => UpdateCheck.LatestAsync(
            language: _strings.Language), _strings["progress.title.check-app-updates"]);
        var version = UpdateCheck.CurrentVersion;
        // A null result and a version not newer than the current one are both reported as up to
        // date.
        if (_pendingUpdate is not null && _pendingUpdate.IsNewerThan(version))
        {
            // TrimEnd drops the trailing spaces left when the notes are empty.
            UpdateStatus.Text = $"{_strings["update.available"]}: {_pendingUpdate.Version}  {_pendingUpdate.Notes}".TrimEnd();
            DownloadUpdateButton.Visibility = Visibility.Visible;
        }
        else
        {
            UpdateStatus.Text = _strings["update.current"];
            DownloadUpdateButton.Visibility = Visibility.Collapsed;
        }
        CheckUpdateButton.IsEnabled = true;
    }

    private void DownloadUpdateClicked(object sender, RoutedEventArgs e)
    {
        // Without a pending update or with a blank URL, nothing is opened.
        if (_pendingUpdate is null || string.IsNullOrWhiteSpace(_pendingUpdate.Url))
            return;
        // Open the page rather than download here.
        Process.Start(new ProcessStartInfo(_pendingUpdate.Url) { UseShellExecute = true });
    }

    // ---------- Scheduling ----------

    private void ScheduleChanged(object sender, RoutedEventArgs e)
    {
        // Set while controls are filled or reset in code, so those changes neither save nor
        // re-enter here.
        if (_loadingSettings)
            return;
        // Settings are reloaded from storage and copied before the controls are read, so the copy
        // reflects what was saved.
        _schedule = ScheduleConfig.Load();
        var previous = new ScheduleConfig
        {
            Cadence = _schedule.Cadence, Hour = _schedule.Hour,
            AutopilotDrivers = _schedule.AutopilotDrivers,
            AutopilotReport = _schedule.AutopilotReport,
        };
        // Autopilot options need Plus; without it both boxes are cleared under the loading guard
        // so the unchecks do not call this handler again.
        if ((AutopilotDriversBox.IsChecked == true || AutopilotReportBox.IsChecked == true)
            && !RequirePlus())
        {
            _loadingSettings = true;
            AutopilotDriversBox.IsChecked = false;
            AutopilotReportBox.IsChecked = false;
            _loadingSettings = false;
        }
        // Math.Max turns an unselected picker's index of -1 into 0.
        _schedule.Cadence = (ScheduleCadence)Math.Max(0, CadencePicker.SelectedIndex);
        _schedule.Hour = Math.Max(0, HourPicker.SelectedIndex);
        _schedule.IncludeMildRisk = IncludeMild.IsChecked == true;
        _schedule.AutopilotDrivers = AutopilotDriversBox.IsChecked == true;
        _schedule.AutopilotReport = AutopilotReportBox.IsChecked == true;
        // Remember which language the background report uses.
        _schedule.ReportLanguage = _strings.Language;
        _schedule.Save();
        // A change is recorded only when AutopilotPlus reports a difference between the old and
        // new settings.
        if (ProFeatures.AutopilotPlus.Differs(previous, _schedule))
            ProFeatures.AutopilotPlus.RecordChange(previous, _schedule);
        ShowNextRun();
    }
    /// <summary>
    /// Lets the pickers' selection events share the same handler.
    /// </summary>
    private void ScheduleChanged(object sender, SelectionChangedEventArgs e) => ScheduleChanged(sender, (RoutedEventArgs)e);

    private void ShowNextRun()
    {
        // The paywall text is empty when Pro is unlocked and is appended to the next-run label
        // otherwise.
        var paywall = !Pro.Unlocked(ProGate.Active(_license)) ? _strings["pro.needed"] : "";
        if (_schedule.Cadence == ScheduleCadence.Off)
        {
            NextRunLabel.Text = paywall;
            return;
        }
        // With cadence on, the next run is computed from the current local time and shown as
        // year-month-day hour:minute.
        var next = _schedule.NextRun(DateTimeOffset.Now);
        NextRunLabel.Text = $"{_strings["settings.nextrun"]}: {next:yyyy-MM-dd HH:mm}"
                            + (paywall.Length == 0 ? "" : "  ·  " + paywall);
    }

    // ---------- Licence ----------

    private void ShowPlanEntryPoints()
    {
        // For example, Pro without Plus gives the Pro label, " · ", the Plus chip and an arrow;
        // Free points at buying instead.
        var pro = ProGate.Active(_license);
        var plus = ProGate.ActivePlus(_license);

        // The badge names the current plan and points at the next step up;
        // with Plus it is plain text.
        PlanBadge.Text = plus
            ? _strings["pro.plus.chip"]
            : pro
                ? _strings["plan.pro"] + "  ·  " + _strings["pro.plus.chip"] + " →"
                : _strings["plan.free"] + "  ·  " + _strings["pro.buy"] + " →";
        // With Plus the badge gets no hand cursor, matching PlanBadgeClicked doing nothing then.
        PlanBadge.Cursor = plus ? null : System.Windows.Input.Cursors.Hand;

        NavPro.Content = pro ? _strings["nav.pro"] : _strings["nav.pro"] + "  ·  " + ProChip();

        // Pro-only buttons carry a "Pro" chip in Free, so the user can see
        // where the paid line sits before they click. Plus surface chips
        // follow the same rule for Pro, and identify themselves as Plus.
        var proChip = pro ? "" : "  ·  Pro";
        // Plus-only controls show the Plus chip whenever Plus is not active, including on Pro.
        var plusChip = plus ? "" : "  ·  " + _strings["pro.plus.chip"];
        InstallDriversButton.Content = _strings["drivers.install"] + proChip;
        ReportFolderChoose.Content = _strings["settings.report.choose"] + proChip;
        AutopilotDriversBox.Content = _strings["settings.autopilot.drivers"] + plusChip;
        AutopilotReportBox.Content = _strings["settings.autopilot.report"] + plusChip;
        TurboListLabel.Text = _strings["settings.turbo.label"] + plusChip;
    }

    private void PlanBadgeClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!ProGate.ActivePlus(_license))
            NavPro.IsChecked = true;
    }

    private void ShowLicense()
    {
        ShowPlanEntryPoints();
        // The key and, when set, the expiry date are shown only while Pro is active.
        LicenseStatus.Text = ProGate.Active(_license)
            ? _strings["plan.pro"] + " · " + _license.Key +
              (_license.ExpiresUtc is { } until ? $" · {until:yyyy-MM-dd}" : "")
            : _strings["plan.free"];
        // Deactivate stays enabled whenever a key is stored, even if the plan is no longer active.
        DeactivateButton.IsEnabled = !string.IsNullOrEmpty(_license.Key);
        ProSoonPanel.Visibility = Visibility.Collapsed;
        LicenseKeyRow.Visibility = Visibility.Visible;
        LicenseStatus.Visibility = Visibility.Visible;
        // The banners are only hidden here when Pro is active; nothing in this method shows them
        // again.
        if (ProGate.Active(_license))
        {
            ProBanner.Visibility = Visibility.Collapsed;
            CleanProNudge.Visibility = Visibility.Collapsed;
        }
        RenderHealth();
    }

    private async Task RefreshLicenseQuietly()
    {
        // Without a stored key no refresh runs.
        if (string.IsNullOrEmpty(_license.Key))
            return;
        _license = await TrackAsync(() => _licenses.RefreshAsync(), _strings["progress.title.check-licence"]);
        // Reset runs before ShowLicense, which checks ProGate again for the refreshed licence.
        ProGate.Reset();
        ShowLicense();
    }
}
