/*
 * Handles the Plus/Pro settings controls, pushes localized text into every visible label, shows
 * the machine summary, switches pages when a navigation toggle changes and fills the dashboard
 * tiles. Settings handlers reload ScheduleConfig from disk, change one field and save it straight
 * back. `_loadingSettings` is raised whenever code moves a control itself, so those handlers
 * ignore the change. NavChanged shows each page whose toggle is checked and loads that page's data
 * lazily on its first visit. A null ItemsSource or a `_…Loaded` flag marks that first visit.
 * LoadDashboard runs its background reads one after another, and after each read it updates the
 * tiles and the health fields before calling RenderHealth.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using CalvaVo.Core;
using CalvaVo.Core.ProFeatures;
using CalvaVo.Core.Scheduling;

namespace CalvaVo.App;
public partial class MainWindow : Window
{
    /// <summary>
    /// Saves the Turbo exclusion list, rebuilt from scratch from every checkbox in TurboList each
    /// time any one of them toggles.
    /// </summary>
    private void TurboListChanged(object sender, RoutedEventArgs e)
    {
        // Changes made by code, such as loading settings or the revert below, raise
        // `_loadingSettings` and so never reach the save.
        if (_loadingSettings || sender is not CheckBox box) return;
        // Without Plus the toggle is flipped back. The flag is raised around that flip so the
        // revert re-enters this handler and returns at once instead of saving.
        if (!RequirePlus()) { _loadingSettings = true; box.IsChecked = !box.IsChecked; _loadingSettings = false; return; }   // checkboxes aren't ICommand sources, so the gate can't disable them
        _schedule = ScheduleConfig.Load();
        // Every box not checked is excluded, and `!= true` counts a null (indeterminate) state as
        // unchecked. Example: boxes tagged a, b, c with only a checked save [b, c]. Each box's Tag
        // must hold its item's string key.
        _schedule.TurboExclusions = TurboList.Children.OfType<CheckBox>().Where(b => b.IsChecked != true).Select(b => (string)b.Tag!).ToList();
        _schedule.Save();
    }

    /// <summary>
    /// An empty stored folder means "use the default", so the box shows HealthReport.DefaultFolder
    /// rather than a blank.
    /// </summary>
    private void ShowReportFolder() => ReportFolderBox.Text = _schedule.ReportFolder.Length > 0 ? _schedule.ReportFolder : HealthReport.DefaultFolder;

    /// <summary>
    /// Pro-gated folder picker. It opens at whatever the box currently shows, which is the default
    /// folder when nothing has been chosen.
    /// </summary>
    private void ReportFolderChooseClicked(object sender, RoutedEventArgs e)
    {
        if (!RequirePro()) return;
        var dialog = new OpenFolderDialog { InitialDirectory = ReportFolderBox.Text };   // cancel leaves the setting alone
        // ShowDialog returns a nullable bool, and only an explicit true counts as a choice.
        if (dialog.ShowDialog(this) != true) return;
        _schedule = ScheduleConfig.Load();
        _schedule.ReportFolder = dialog.FolderName;
        _schedule.Save();
        ShowReportFolder();
    }

    /// <summary>
    /// Stores an empty string, which ShowReportFolder reads as "default". Unlike choosing a folder,
    /// this reset isn't Pro-gated.
    /// </summary>
    private void ReportFolderResetClicked(object sender, RoutedEventArgs e)
    {
        _schedule = ScheduleConfig.Load();
        _schedule.ReportFolder = "";
        _schedule.Save();
        ShowReportFolder();
    }

    /// <summary>
    /// Rewrites every piece of UI text from `_strings` and hands the page-specific parts to the
    /// other Apply…Language methods. It then re-derives texts that mix strings with live state,
    /// such as health, boost state, license, next run and scan summary, so running it again after
    /// `_strings` changes redraws the whole window in the new language.
    /// </summary>
    private void ApplyLanguage()
    {
        // Automation names are what screen readers announce for these controls, so they are
        // localized alongside the visible text.
        AutomationProperties.SetName(LicenseKeyBox, _strings["a11y.license-key-box"]);
        AutomationProperties.SetName(ProKeyBox, _strings["a11y.pro-key-box"]);
        AutomationProperties.SetName(LanguagePicker, _strings["a11y.language-picker"]);
        AutomationProperties.SetName(HourPicker, _strings["a11y.hour-picker"]);
        AutomationProperties.SetName(RlBrand, _strings["a11y.rl-brand"]);
        AutomationProperties.SetName(CadencePicker, _strings["a11y.cadence-picker"]);
        AutomationProperties.SetName(ReportFolderBox, _strings["a11y.report-folder-box"]);
        AutomationProperties.SetName(ActivityList, _strings["a11y.activity-list"]);
        Tagline.Text   = _strings["app.tagline"];
        Title          = _strings["app.fullname"];

        NavDashboard.Content = _strings["nav.dashboard"];
        NavAutopilot.Content = _strings["nav.autopilot"];
        DashTitle.Text    = _strings["nav.dashboard"];
        DashSub.Text      = _strings["dash.subtitle"];
        DashQuick.Text    = _strings["dash.quick"];
        // `_whatsNew` swaps the regular dashboard note for the what's-new note.
        DashNote.Text     = _whatsNew ? _strings["whatsnew.note"] : _strings["dash.note"];
        DashNote2.Text    = _strings["dash.note2"];
        RenderHealth();
        // The Clean Pro nudge is refilled only while it is showing. A hidden one is filled when it
        // is next shown.
        if (CleanProNudge.Visibility == Visibility.Visible) FillCleanProNudge();
        TileJunkTitle.Text  = _strings["nav.clean"];
        TileDrvTitle.Text   = _strings["nav.drivers"];
        TileBoostTitle.Text = _strings["nav.boost"];
        TileRescTitle.Text  = _strings["nav.rescue"];
        TileJunkCaption.Text  = _strings["dash.canclean"];
        TileDrvCaption.Text   = _strings["dash.driversupd"];
        TileBoostCaption.Text = _strings["dash.optimal"];
        TileRescCaption.Text  = _strings["dash.alltools"];
        TileJunkButton.Content  = _strings["dash.scan"];
        TileDrvButton.Content   = _strings["dash.check"];
        TileBoostButton.Content = _strings["dash.boost"];
        TileRescButton.Content  = _strings["dash.open"];
        QaScanText.Text  = _strings["dash.smartscan"];
        QaDrvText.Text   = _strings["dash.managedrv"];
        QaBoostText.Text = _strings["dash.boostnow"];
        QaStartText.Text = _strings["dash.startupmgr"];
        // These value texts are fixed strings here and aren't taken from any measurement.
        TileBoostValue.Text = _strings["dash.ready"];
        TileRescValue.Text  = _strings["dash.ready"];
        TileJunkValue.Text = "—";
        TileDrvValue.Text  = "—";
        NavClean.Content     = _strings["nav.clean"];
        NavRuntimes.Content  = _strings["nav.runtimes"];
        NavRescue.Content    = _strings["nav.rescue"];
        NavHardware.Content  = _strings["nav.hardware"];
        // Group headings are upper-cased with the current culture's rules, so languages with their
        // own casing (such as Turkish dotted i) come out right.
        NavGroupOverview.Text    = _strings["nav.group.overview"].ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        NavGroupMaintenance.Text = _strings["nav.group.maintenance"].ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        NavGroupPerformance.Text = _strings["nav.group.performance"].ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        NavGroupSystem.Text      = _strings["nav.group.system"].ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        CleanTitle.Text   = _strings["nav.clean"];
        CleanNote.Text    = _strings["clean.note"];
        ApplyHistoryLanguage();
        ApplyProLanguage();
        SettingsTitle.Text = _strings["nav.settings"];
        SettingsNote.Text  = _strings["settings.note"];
        BoostFoundHead.Text   = _strings["boost.found"];
        BoostAppliedHead.Text = _strings["boost.applied"];
        ProSoonTitle.Text     = _strings["pro.soon"];
        ProSoonNote.Text      = _strings["pro.soon.note"];
        ApplyShieldLanguage();
        ApplyNetLanguage();
        ApplyRecoveryLanguage();
        ApplyLabLanguage();
        AutoHead.Text       = _strings["autopilot.head"];
        AutoNote.Text       = _strings["autopilot.note"];
        AutoRunButton.Content  = _strings["autopilot.run"];
        AutoCleanButton.Content = _strings["autopilot.runclean"];
        RtHead.Text       = _strings["runtime.head"];
        RtNote.Text       = _strings["runtime.note"];
        RtInstallButton.Content = _strings["runtime.install"];
        RescueHead.Text   = _strings["rescue.head"];
        RescueNote.Text   = _strings["rescue.note"];
        RescueDevHead.Text = _strings["rescue.devices"];
        RescueInboxButton.Content   = _strings["rescue.tryinbox"];
        RescueKitButton.Content     = _strings["rescue.makekit"];
        RescueInstallButton.Content = _strings["rescue.install"];
        HwHead.Text       = _strings["hw.head"];
        HwNote.Text       = _strings["hw.note"];
        NavDrivers.Content = _strings["nav.drivers"];
        NavBoost.Content   = _strings["nav.boost"];
        NavStartup.Content = _strings["nav.startup"];
        NavPrograms.Content = _strings["nav.programs"];
        NavSettings.Content = _strings["nav.settings"];
        BoostHead.Text    = _strings["boost.head"];
        BoostNote.Text    = _strings["boost.note"];
        EaseBackground.Content = _strings["boost.easebackground"];
        DetectGamesButton.Content = _strings["boost.detect"];
        ShowBoostState();
        StartupHead.Text  = _strings["startup.head"];
        StartupNote.Text  = _strings["startup.note"];
        ProgramsHead.Text = _strings["programs.head"];
        ProgramsNote.Text = _strings["programs.note"];
        AboutHead.Text    = _strings["about.head"];
        AboutName.Text    = _strings["app.fullname"];
        AboutAuthor.Text  = _strings["about.author"];
        CheckUpdateButton.Content  = _strings["update.check"];
        NotifyUpdates.Content      = _strings["settings.notifyupdates"];
        DownloadUpdateButton.Content = _strings["update.download"];
        ScanButton.Content    = _strings["scan.again"];
        PreviewButton.Content = _strings["action.preview"];
        CleanButton.Content   = _strings["action.clean"];
        ApplyProfileLanguage();
        DriversTitle.Text  = _strings["drivers.title"];
        DriversSource.Text = _strings["drivers.source"];
        DriversSafety.Text = _strings["drivers.safety"];
        CheckDriversButton.Content  = _strings["drivers.check"];
        BackupDriversButton.Content = _strings["drivers.backup"];
        AvailableHead.Text = _strings["drivers.available"];
        InstalledHead.Text = _strings["drivers.installed"];
        RestoreHead.Text   = _strings["drivers.restorepoints"];
        LanguageHead.Text = _strings["settings.language"];
        ScheduleHead.Text = _strings["settings.schedule"];
        CadenceLabel.Text = _strings["settings.cadence"];
        HourLabel.Text    = _strings["settings.hour"];
        IncludeMild.Content = _strings["settings.includemild"];
        PlusOptionsHead.Text = _strings["settings.plus.head"];
        ReportFolderLabel.Text = _strings["settings.report.label"];
        ReportFolderReset.Content = _strings["settings.report.reset"];
        LicenseHead.Text  = _strings["settings.license"];
        ActivateButton.Content   = _strings["settings.activate"];
        DeactivateButton.Content = _strings["settings.deactivate"];
        JournalHead.Text  = _strings["settings.journal"];
        OpenJournalButton.Content = _strings["settings.open"];
        UninstallButton.Content   = _strings["settings.uninstall"];
        // The journal path is shown as-is and isn't looked up in the string table.
        JournalPathLabel.Text     = JournalFolder;

        // Replacing ItemsSource and SelectedIndex would fire the picker's selection handler. The
        // flag is raised around that, and then put back to its previous value rather than false,
        // so a call made during settings load keeps the flag up.
        var wasLoading = _loadingSettings;
        _loadingSettings = true;
        var cadence = _schedule.Cadence;
        // `(int)cadence` indexes this array, so the order off, daily, weekly, monthly must match
        // the numeric order of the cadence enum.
        CadencePicker.ItemsSource = new[] { _strings["cadence.off"], _strings["cadence.daily"], _strings["cadence.weekly"], _strings["cadence.monthly"] };
        CadencePicker.SelectedIndex = (int)cadence;
        _loadingSettings = wasLoading;

        // The server notice text is refreshed only when the notice is shown, which ShowMachine
        // does for advise-only machines.
        if (ServerNotice.Visibility == Visibility.Visible)
            ServerNoticeText.Text = _strings["server.adviseonly"];

        ShowMachine();
        ShowLicense();
        ShowNextRun();
        // Before the first scan there is no summary to rebuild, and the status line is left as it
        // is.
        if (_hasScanned) StatusLine.Text = ScanSummaryText();
        UpdateSummary();
        // ToString(3) keeps major.minor.build, for example 2.4.1. An assembly with no version
        // shows "1.0.0".
        VersionLabel.Text = "v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");
    }

    /// <summary>
    /// Fills the machine card from `_engine.Machine`. On advise-only machines it also shows the
    /// server notice and hides the profile bar, and nothing here shows them again.
    /// </summary>
    private void ShowMachine()
    {
        var m = _engine.Machine;
        // Any kind other than laptop, server or virtual machine is labelled desktop.
        MachineKind.Text   = m.Kind switch { CalvaVo.Core.MachineKind.Laptop => _strings["machine.laptop"], CalvaVo.Core.MachineKind.Server => _strings["machine.server"], CalvaVo.Core.MachineKind.VirtualMachine => _strings["machine.vm"], _ => _strings["machine.desktop"] };
        // Example: OS caption "Windows 11 Pro" with manufacturer "Acme" and model "X1" gives
        // "Windows 11 Pro · <memory> RAM · Acme X1". A blank model drops the whole last segment,
        // even when a manufacturer is known.
        MachineDetail.Text = m.OsCaption + " · " + RainEngine.FormatMemory(m.TotalMemoryBytes) + " RAM" + (string.IsNullOrWhiteSpace(m.Model) ? "" : " · " + (m.Manufacturer + " " + m.Model).TrimEnd());
        // Each drive row is given the localized "free of" format so it can build its own text.
        Drives.ItemsSource = m.Drives.Select(d => new DriveRow(d, _strings["lab.ov.free"])).ToList();

        if (m.AdviseOnly)
        {
            ServerNotice.Visibility = Visibility.Visible;
            ServerNoticeText.Text   = _strings["server.adviseonly"];
            ProfileBar.Visibility   = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Sets every page's visibility from its own toggle, then starts whatever first-visit load the
    /// newly shown page needs.
    /// </summary>
    private void NavChanged(object sender, RoutedEventArgs e)
    {
        // Guards calls that arrive before the named pages have been assigned.
        if (CleanPage == null) return;
        DashboardPage.Visibility = NavDashboard.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AutopilotPage.Visibility = NavAutopilot.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RuntimesPage.Visibility = NavRuntimes.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RescuePage.Visibility   = NavRescue.IsChecked   == true ? Visibility.Visible : Visibility.Collapsed;
        RecoveryPage.Visibility = NavRecovery.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The recovery link is refreshed on every visit to that page, not just the first.
        if (NavRecovery.IsChecked == true) ShowRecoveryLink();
        HardwarePage.Visibility = NavHardware.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        LabPage.Visibility = NavLab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CleanPage.Visibility    = NavClean.IsChecked    == true ? Visibility.Visible : Visibility.Collapsed;
        DriversPage.Visibility  = NavDrivers.IsChecked  == true ? Visibility.Visible : Visibility.Collapsed;
        BoostPage.Visibility    = NavBoost.IsChecked    == true ? Visibility.Visible : Visibility.Collapsed;
        StartupPage.Visibility  = NavStartup.IsChecked  == true ? Visibility.Visible : Visibility.Collapsed;
        ProgramsPage.Visibility = NavPrograms.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ShieldPage.Visibility   = NavShield.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        NetPage.Visibility = NavNet.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        HistoryPage.Visibility  = NavHistory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ProPage.Visibility      = NavPro.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (NavPro.IsChecked == true) ShowPro();

        // A null ItemsSource marks a list that has never been loaded, so each of these loads runs
        // once, on the first visit.
        if (NavDrivers.IsChecked == true && InstalledDrivers.ItemsSource == null) LoadDriverInventory();
        // Game detection is skipped while a boost is active.
        if (NavBoost.IsChecked == true && BoostGames.ItemsSource == null && !_booster.IsBoosting) DetectGames(quiet: false);
        if (NavStartup.IsChecked == true && StartupItems.ItemsSource == null) LoadStartup();
        // Load takes the async loader and a callback that writes that page's status text.
        if (NavRuntimes.IsChecked == true && RuntimeItems.ItemsSource == null) Load(LoadRuntimes, t => RtStatus.Text = t);
        if (NavRescue.IsChecked   == true && RescueDevices.ItemsSource == null) Load(LoadRescue, t => RescueStatus.Text = t);
        if (NavHardware.IsChecked == true && HardwareItems.ItemsSource == null) Load(LoadHardware, t => HwStatus.Text = t);
        // The Lab needs a sweep before it knows anything, so it waits for the first visit and
        // only redraws on later ones.
        if (NavLab.IsChecked == true)
        {
            if (!_labStarted) { _labStarted = true; Load(LoadLab, t => LabStatus.Text = t); }
            else RenderLab();
        }
        if (NavPrograms.IsChecked == true && ProgramItems.ItemsSource == null) LoadPrograms();
        // `_dashLoaded` is shared with StartOnDashboard, so the dashboard loads once, whichever
        // path reaches it first.
        if (NavDashboard.IsChecked == true && !_dashLoaded) { _dashLoaded = true; Load(LoadDashboard, _ => { }); }
        if (NavShield.IsChecked == true && !_shieldLoaded)
        {
            _shieldLoaded = true;
            ShowShieldState();
            ShieldScanClicked(this, new RoutedEventArgs());   // the first look doesn't need a click
        }
        // In design preview the network page is never loaded.
        if (NavNet.IsChecked == true && !_netLoaded && !DesignPreview)
        {
            _netLoaded = true;
            Load(LoadNet, t => NetStatus.Text = t);
        }
        // Vendor items load alongside the driver inventory on the first drivers visit, and they
        // report no status.
        if (NavDrivers.IsChecked == true && VendorItems.ItemsSource == null) Load(LoadVendors, _ => { });
        // History has no guard and reloads on every visit.
        if (NavHistory.IsChecked == true) Load(LoadHistory, t => HistStatus.Text = t);
    }

    /// <summary>
    /// Starts the dashboard load without going through a navigation change. The shared flag stops a
    /// later visit from loading it again.
    /// </summary>
    private void StartOnDashboard()
    {
        if (_dashLoaded) return;
        _dashLoaded = true;
        Load(LoadDashboard, _ => { });
    }

    /// <summary>
    /// These shortcuts only check a navigation toggle. Page switching follows from that toggle's
    /// change.
    /// </summary>
    private void GoClean(object sender, RoutedEventArgs e)   { NavClean.IsChecked = true; }
    private void GoDrivers(object sender, RoutedEventArgs e) { NavDrivers.IsChecked = true; }
    private void GoBoost(object sender, RoutedEventArgs e)
    {
        NavBoost.IsChecked = true;
        // Straight through to settling in: the user asked for a boost, and it's reversible.
        if (!_booster.IsBoosting) BoostClicked(sender, e);
    }
    private void GoRescue(object sender, RoutedEventArgs e)  { NavRescue.IsChecked  = true; }
    private void GoStartup(object sender, RoutedEventArgs e) { NavStartup.IsChecked = true; }

    // Dashboard tiles: what the OS is, what the system volume has left, how many devices have no
    // driver and how many driver updates are offered. Each tile check is independent and degrades
    // to "—" on its own rather than failing the lot.
    private async Task LoadDashboard()
    {
        // Windows' real name; the split between editions lives in RecoveryInventory.
        var os = await RunTracked(() =>
        {
            // RunTracked is given the work, the caller's name and a text copy of the lambda. Any
            // failure, or a missing key, ends in plain "Windows".
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var name = k?.GetValue("ProductName") as string;
                // A missing or non-numeric build number becomes 0 before it is passed to
                // WindowsName.
                var build = int.TryParse(k?.GetValue("CurrentBuildNumber") as string, out var b) ? b : 0;
                return string.IsNullOrWhiteSpace(name) ? "Windows" : CalvaVo.Core.Recovery.RecoveryInventory.WindowsName(name!, build);   // Windows 11 says "Windows 10" here
            }
            catch { return "Windows"; }
        }, nameof(LoadDashboard), @"() =>
        {
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @""SOFTWARE\Microsoft\Windows NT\CurrentVersion"");
                var name = k?.GetValue(""ProductName"") as string;
                var build = int.TryParse(k?.GetValue(""CurrentBuildNumber"") as string, out var b) ? b : 0;
                return string.IsNullOrWhiteSpace(name) ? ""Windows"" : CalvaVo.Core.Recovery.RecoveryInventory.WindowsName(name!, build);   // Windows 11 says ""Windows 10"" here
            }
            catch { return ""Windows""; }
        }");

        // Reads the volume that holds the system directory. For example, a root of "C:\" yields
        // the name "C:".
        var (drive, free, total) = await RunTracked(static () =>
        {
            try
            {
                var d = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
                return (d.Name.TrimEnd('\\'), d.AvailableFreeSpace, d.TotalSize);
            }
            catch { return ("C:", 0L, 0L); }
        }, nameof(LoadDashboard), @"() =>
        {
            try
            {
                var d = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(Environment.SystemDirectory)!);
                return (d.Name.TrimEnd('\\'), d.AvailableFreeSpace, d.TotalSize);
            }
            catch { return (""C:"", 0L, 0L); }
        }");
        // Example: 500 GB total with 125 GB free gives 375 GB used and a fill fraction of 0.75.
        var used = total - free;
        DashOs.Text           = os + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit");
        DashDriveLetter.Text  = drive;
        if (total > 0)
        {
            DashDriveText.Text = string.Format(_strings["lab.ov.free"], RainEngine.FormatSize(free), RainEngine.FormatSize(total));
            // The clamp keeps the fraction within 0..1 even if free space is reported above the
            // total.
            var pct = Math.Clamp(used / (double)total, 0, 1);
            _healthDiskUsed = pct;   // and the Health summary card's own copy of the same read
            void SizeFill()
            {
                // The bar's width is the parent's laid-out width times the fraction, for example
                // 400 px × 0.75 = 300 px. Before layout the width is 0, so the bar is left
                // untouched.
                var w = ((DashDriveFill.Parent as FrameworkElement)?.ActualWidth ?? 0) * pct;
                if (w > 0) DashDriveFill.Width = w;
            }
            SizeFill();
            // Running SizeFill again on Loaded and on each parent resize keeps the bar
            // proportional after layout and after window resizes.
            DashDriveFill.Loaded += (_, _) => SizeFill();   // resized once laid out and whenever the container changes size
            if (DashDriveFill.Parent is FrameworkElement fillRoot) fillRoot.SizeChanged += (_, _) => SizeFill();
        }
        else DashDriveText.Text = _strings["dash.notyet"];
        // The boost tile reflects whether a boost is running at the moment the dashboard loads.
        TileBoostValue.Text = _strings[_booster.IsBoosting ? "dash.boosting" : "dash.ready"];

        // Feeds the Health summary card; whichever read is still behind leaves that segment
        // unrated (Pending above zero), and when the last one lands the card draws the score.
        _healthPendingReads++;
        // The pending-read count was raised just above and is lowered only after the driver
        // search, so every render in between treats the remaining segments as still waiting.
        RenderHealth();

        MeasureHealthExtras();

        // An ellipsis shows while devices without drivers are counted.
        TileRescValue.Text = "…";

        // -1 stands for a failed count, so the tile can tell "none" apart from "couldn't tell".
        var undriven = await RunTracked(static () => { try { return CalvaVo.Core.Rescue.OfflineDrivers.DevicesWithoutDrivers().Count; } catch { return -1; } }, nameof(LoadDashboard), "() =>\n        {\n            try { return CalvaVo.Core.Rescue.OfflineDrivers.DevicesWithoutDrivers().Count; }\n            catch { return -1; }\n        }");
        TileRescValue.Text    = undriven < 0 ? "—" : undriven.ToString();
        // Only an exact zero shows "all driven". A failure (-1) keeps the "no driver" caption
        // under a dash value.
        TileRescCaption.Text  = _strings[undriven == 0 ? "dash.alldriven" : "dash.nodriver"];
        // Null tells the health card this figure is unknown, not zero.
        _healthUndriven = undriven < 0 ? null : undriven;
        RenderHealth();

        TileDrvValue.Text   = "…";
        TileDrvCaption.Text = _strings["dash.asking"];
        // Design preview returns -1 without contacting Windows Update, which the next lines show
        // as a dash.
        var drivers = await RunTracked(static () => { try { return DesignPreview ? -1 : CalvaVo.Core.Drivers.WindowsUpdateDrivers.Search().Count; } catch { return -1; } }, nameof(LoadDashboard), "() =>\n        {\n            try { return DesignPreview ? -1 : CalvaVo.Core.Drivers.WindowsUpdateDrivers.Search().Count; }\n            catch { return -1; }\n        }");
        TileDrvValue.Text     = drivers < 0 ? "—" : drivers.ToString();
        // The preview caption is a fixed English string and doesn't come from the string table.
        TileDrvCaption.Text   = DesignPreview ? "Not checked in preview" :_strings[drivers < 0 ? "dash.couldnotask" : "dash.driversupd"];
        _healthDriverUpdates = drivers < 0 ? null : drivers;
        // Pairs with the earlier increment: once the last read has landed, this RenderHealth can
        // draw the score.
        _healthPendingReads--;
        RenderHealth();
        // Math.Max turns a failed search (-1) into 0 before the Pro banner sees the count.
        ShowProBanner(Math.Max(drivers, 0));
    }
}
