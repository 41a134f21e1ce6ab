/*
 * Maps tracked calls to localized progress titles, runs a design smoke pass that captures PNG
 * snapshots and a text log, and loads and draws the Lab page's eco ledger. LoadLabEco fills
 * _labEco through RunTracked and uses _labEcoBusy to block a second load while one is running,
 * then calls RenderLab. RenderLabEco appends headings, four cards and a repeat button to
 * LabEcoBody, and starts a load itself when no ledger has been read yet. RunDesignSmoke uses that
 * same load path, waits for tracked activities between captures, and closes the window at the end
 * whether or not a step threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalvaVo.Core;
using CalvaVo.Core.History;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Eco;

namespace CalvaVo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks a progress title by ordinal, case-sensitive substring match against the caller and
    /// expression text, falling back to a generic title.
    /// </summary>
    private string ActivityName(string caller, string expression)
    {
        // Joining with a space lets a key match in either part, so a key found in the caller name
        // alone still selects its title.
        var source = expression + " " + caller;
        // Flat list of key/title pairs at even/odd indexes; order matters because the first match
        // wins, so specific keys precede their prefixes, e.g. "GamingEssentials.Install" before
        // "GamingEssentials" and "HealthReport" before "Health".
        string[] names =
        {
            "FixMyPc", _strings["progress.title.fix-my-pc"],
            "UpdateEverything", _strings["progress.title.update-everything"],
            "_engine.Scan", _strings["progress.title.scan-for-cleanable-files"],
            "_engine.Execute", _strings["progress.title.review-selected-clean-targets"],
            "ListRestorePoints", _strings["progress.title.read-restore-points"],
            "BackupInstalledDrivers", _strings["progress.title.back-up-installed-drivers"],
            "WindowsUpdateDrivers.Search", _strings["progress.title.check-driver-updates"],
            "service.Install", _strings["progress.title.install-selected-drivers"],
            "DriverInventory", _strings["progress.title.read-installed-drivers"],
            "Autopilot", _strings["progress.title.autopilot-checks"],
            "GamingEssentials.Install", _strings["progress.title.install-selected-runtimes"],
            "GamingEssentials", _strings["progress.title.check-game-runtimes"],
            "DiskMaintenance.Scan", _strings["progress.title.check-drive-file-system"],
            "DiskMaintenance.Repair", _strings["progress.title.repair-drive-file-system"],
            "DiskMaintenance.Optimize", _strings["progress.title.optimise-drive"],
            "WorstDiskHealth", _strings["progress.title.read-drive-health"],
            "SystemProfileReader", _strings["progress.title.read-system-profile"],
            "HardwareInventory", _strings["progress.title.read-hardware-and-drive-health"],
            "GameLibrary", _strings["progress.title.read-game-library"],
            "GameDetector", _strings["progress.title.find-installed-games"],
            "Startup", _strings["progress.title.analyse-startup-programs"],
            "MakeFaster", _strings["progress.title.review-startup-programs"],
            "DeepUninstall.Remove", _strings["progress.title.back-up-and-remove-approved-leftovers"],
            "DeepUninstall", _strings["progress.title.find-program-leftovers"],
            "InstalledPrograms", _strings["progress.title.read-installed-programs"],
            "_fileScanner", _strings["progress.title.check-suspicious-files"],
            "_diskGuard", _strings["progress.title.check-drive-protection"],
            "_internet", _strings["progress.title.measure-connection"],
            "SlowPcDoctor", _strings["progress.title.measure-pc-activity"],
            "CrashDecoder", _strings["progress.title.read-crash-reports"],
            "HealthReport", _strings["progress.title.create-pc-report"],
            "GhostTasks", _strings["progress.title.review-scheduled-tasks"],
            "_turbo", _strings["progress.title.apply-performance-settings"],
            "UndoAnything", _strings["progress.title.restore-recorded-changes"],
            "Recovery", _strings["progress.title.read-recovery-information"],
            "DriverBundle", _strings["progress.title.export-recovery-drivers"],
            "WinReApply", _strings["progress.title.update-windows-recovery"],
            "Vendor", _strings["progress.title.check-device-support-tools"],
            "RecycleBin", _strings["progress.title.empty-recycle-bin"],
            "OfflineDrivers", _strings["progress.title.check-offline-drivers"],
            "History", _strings["progress.title.read-activity-history"],
            "Shield", _strings["progress.title.read-protection-settings"],
            "Dashboard", _strings["progress.title.read-pc-overview"],
            "Health", _strings["progress.title.read-pc-health"],
        };
        // Steps by two and returns the title after the first matching key:
        // "GamingEssentials.Install(list)" yields the install title and never reaches the plain
        // "GamingEssentials" check.
        for (var i = 0; i < names.Length; i += 2)
            if (source.Contains(names[i], StringComparison.Ordinal)) return names[i + 1];
        // Reached when no key occurs in the text, including when both arguments are empty.
        return _strings["progress.title.read-pc-information"];
    }

    private async Task RunDesignSmoke()
    {
        // Resolved from the build output directory, four levels up, then into design/artifacts;
        // CreateDirectory is a no-op if it already exists.
        var folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../design/artifacts"));
        Directory.CreateDirectory(folder); var lines = new List<string>();
        try
        {
            // Short pause so the first capture shows the window while the initial work is still in
            // progress.
            await Task.Delay(150);
            SaveDesignImage(folder, "overview-progress.png");
            // UI regression coverage: basic overview is available after the initial scan and background inventories may finish later.
            for (var i = 0; i < 90 && (!_hasScanned || Activities.Any(a => !a.Finished)); i++) await Task.Delay(500);
            // The preceding wait gives up after 90 polls of 500 ms (45 s) and continues anyway;
            // the empty ApplicationIdle dispatch lets the new size's layout and rendering settle
            // before capturing.
            Width = 1180; Height = 780; await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            SaveDesignImage(folder, "overview.png");
            // A scale of 1.5 gives a 144 DPI bitmap with 1.5 times the pixels, e.g. 1770 pixels
            // across for a 1180-wide root.
            SaveDesignImage(folder, "overview-150dpi.png", 1.5);
            // Accessibility coverage: these automation names must not be empty.
            foreach (FrameworkElement required in new FrameworkElement[] { NavDashboard, QaScan, LanguagePicker, LicenseKeyBox, ProKeyBox })
            {
                // The peer can be null; either that or a blank name throws, which skips every
                // later capture and smoke.txt and writes smoke-error.txt instead.
                var peer = UIElementAutomationPeer.CreatePeerForElement(required);
                if (string.IsNullOrWhiteSpace(peer?.GetName())) throw new InvalidOperationException("Missing accessible name: " + required.Name);
                lines.Add("Accessible name: " + required.Name + " = " + peer!.GetName());
            }
            lines.Add($"Window started: {Title}; English: {_strings.Language}; scan finished: {_hasScanned}");
            // Sixteen navigation buttons, each checked in turn and captured under its control
            // name.
            var nav = new[] { NavClean, NavDrivers, NavStartup, NavPrograms, NavLab, NavHardware, NavPro, NavNet, NavAutopilot, NavRuntimes, NavRescue, NavRecovery, NavBoost, NavShield, NavHistory, NavSettings };
            for (var index = 0; index < nav.Length; index++)
            {
                RadioButton page = nav[index]; page.IsChecked = true;
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                // Up to 40 polls of 250 ms (10 s) per page for activities the page started.
                for (var i = 0; i < 40 && Activities.Any(a => !a.Finished); i++) await Task.Delay(250);
                UpdateLayout(); SaveDesignImage(folder, page.Name + ".png"); lines.Add($"Page {page.Name}: visible, layout {ActualWidth:0} x {ActualHeight:0}");
            }
            // Lab page: the resting state first, then the evidence opened.
            NavLab.IsChecked = true; LabTabClicked(LabTabEco, new RoutedEventArgs());
            // Waits up to 15 s for the load that rendering the empty ledger starts.
            for (var i = 0; i < 60 && (_labEco is null || _labEcoBusy); i++) await Task.Delay(250);
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            SaveDesignImage(folder, "LabEco-idle.png");
            // Seed one maintenance run so the ledger has a record to cite.
            var ecoHistory = EcoHistory;
            // The history is read once on the UI thread because each read of EcoHistory builds a
            // new instance; Before then After records one run in it.
            await Task.Run(() => EcoLedger.After(ecoHistory, EcoLedger.Before()));
            await LoadLabEco();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            SaveDesignImage(folder, "LabEco.png");
            // These keys match the ones passed to EcoCard, so re-rendering shows all four cards
            // with their evidence open.
            foreach (var key in new[] { "power", "forest", "calm", "memory" }) _labEcoOpen.Add(key);
            RenderLab();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            SaveDesignImage(folder, "LabEco-evidence.png");
            // Null figures print as empty text.
            lines.Add($"Eco: idle={_labEco?.Idle} watts={_labEco?.WattsSaved.Value} degrees={_labEco?.DegreesOff.Value} bytes={_labEco?.BytesAvoided.Value}");
            // Captures the dashboard at the window's minimum size.
            NavDashboard.IsChecked = true; Width = MinWidth; Height = MinHeight; await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            SaveDesignImage(folder, "overview-minimum.png");
            lines.Add($"Minimum window: {ActualWidth:0} x {ActualHeight:0}");
            // Restores the working size before the log is written.
            Width = 1180; Height = 780;
            File.WriteAllLines(Path.Combine(folder, "smoke.txt"), lines);
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(folder, "smoke-error.txt"), ex.ToString()); }
        Close();
    }
    /// <summary>
    /// UpdateLayout first so ActualWidth and ActualHeight reflect the current size; pixel sizes are
    /// truncated to whole numbers after scaling.
    /// </summary>
    private void SaveDesignImage(string folder, string name, double scale = 1)
    {
        UpdateLayout();
        var root = (FrameworkElement)Content;
        var target = new RenderTargetBitmap((int)(root.ActualWidth * scale), (int)(root.ActualHeight * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32); target.Render((Visual)Content);
        // File.Create replaces an earlier image of the same name.
        var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(target)); using var stream = File.Create(Path.Combine(folder, name)); png.Save(stream);
    }
    // The design preview uses a throwaway history in the temp folder.
    private ActionHistory EcoHistory => DesignPreview
        ? new ActionHistory(Path.Combine(Path.GetTempPath(), "calvavo-design-eco"), false)
        : ActionHistory.Default;

    // Reads the ledger from the activity history. Nothing runs until the page asks for it.
    private async Task LoadLabEco()
    {
        // A call made while a load is running returns at once and changes nothing.
        if (_labEcoBusy) return;
        _labEcoBusy = true;
        LabStatus.Text = _strings["lab.eco.reading"];
        // The finally clears the flag even when the read throws; in that case the status keeps the
        // reading text, the rerender below is skipped, and the exception goes to the awaiter.
        try { _labEco = await RunTracked(() => EcoLedger.Run(EcoHistory), caller: nameof(LoadLabEco)); }
        finally { _labEcoBusy = false; }
        LabStatus.Text = _strings["lab.local"];
        // Re-renders the Lab page so RenderLabEco sees the new ledger.
        RenderLab();
    }

    // The ledger as four cards; each card cites its sources.
    private void RenderLabEco()
    {
        // Appends to LabEcoBody; nothing here clears it.
        EcoSection(_strings["lab.eco.head"]);
        EcoNote(_strings["lab.eco.note"]);
        var eco = _labEco;
        if (eco is null)
        {
            EcoNote(_strings["lab.eco.reading"]);
            // Starts the read without awaiting it; the read's own RenderLab call draws the cards
            // once it finishes.
            if (!_labEcoBusy) _ = LoadLabEco();
            return;
        }
        if (eco.Idle) EcoNote(_strings["lab.eco.first"]);
        // One row of four equal columns; the negative right margin widens the grid by 10.
        var grid = new UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(0, 10, -10, 0) };
        // Power: null watts give no value, zero or less shows the none text, otherwise two
        // decimals at most (2.345 becomes 2.35); the bulb caption appears only from 0.1.
        grid.Children.Add(EcoCard("power", _strings["lab.eco.power.head"], eco.WattsSaved,
            eco.WattsSaved.Value is { } watts ? watts > 0 ? string.Format(_strings["lab.eco.power.value"], FormatNumber(watts, "0.##")) : _strings["lab.eco.power.none"] : null,
            eco.Bulbs.Value is >= 0.1 and { } bulbs ? string.Format(_strings["lab.eco.power.bulbs"], FormatNumber(bulbs, "0.##")) : null, null, eco.Idle));
        // Forest: zero or less or null shows none; under 0.00001 kg shows "< 0.01" grams; under 1
        // kg shows grams (0.25 becomes 250); otherwise kilograms; tree-years appear from 0.01.
        grid.Children.Add(EcoCard("forest", _strings["lab.eco.forest.head"], eco.KgCo2,
            eco.KgCo2.Value is { } kg ? kg <= 0 ? _strings["lab.eco.forest.none"] : kg < 0.00001 ? string.Format(_strings["lab.eco.forest.grams"], "< " + FormatNumber(0.01, "0.##")) : kg < 1 ? string.Format(_strings["lab.eco.forest.grams"], FormatNumber(kg * 1000, "0.##")) : string.Format(_strings["lab.eco.forest.value"], FormatNumber(kg, "0.##")) : _strings["lab.eco.forest.none"],
            eco.TreeYears.Value is >= 0.01 and { } trees ? string.Format(_strings["lab.eco.forest.trees"], FormatNumber(trees, "0.##")) : null, null, false));
        string? tempValue = null, tempCaption = null;
        // Degrees are shown only at a magnitude of 0.5 or more, with null counted as 0, so -0.4
        // falls back to wake-ups.
        var degreesShown = Math.Abs(eco.DegreesOff.Value ?? 0) >= 0.5;
        if (eco.DegreesOff.Value is { } degrees && degreesShown)
        {
            tempValue = string.Format(_strings["lab.eco.calm.degrees"], FormatNumber(Math.Abs(degrees), "0.#"));
            // The sign picks the cooler or warmer caption; the figure shows the magnitude to one
            // decimal.
            tempCaption = _strings[degrees >= 0 ? "lab.eco.calm.cooler" : "lab.eco.calm.warmerthan"];
        }
        else if (eco.WakeupsCalmed.Value is { } wakeups)
        {
            // Wake-up magnitude with thousands separators; if both degrees and wake-ups are null,
            // value and caption stay null.
            tempValue = FormatNumber(Math.Abs(wakeups), "N0");
            tempCaption = _strings[wakeups >= 0 ? "lab.eco.calm.fewerwakeups" : "lab.eco.calm.morewakeups"];
        }
        // A degrees input taken "now" decides the footnote: "small" when degrees have a value
        // under 0.5, "notcompared" when a current reading exists but no value, otherwise
        // "nosensor".
        var tempNow = eco.DegreesOff.Inputs.Any(i => i.Moment == "now");
        // The calm card cites the figure it shows, degrees or wake-ups, with both sets of inputs.
        var calmFigure = (degreesShown ? eco.DegreesOff : eco.WakeupsCalmed) with
        {
            Inputs = eco.DegreesOff.Inputs.Concat(eco.WakeupsCalmed.Inputs).ToArray(),
        };
        // No footnote when degrees are shown or the ledger is idle; otherwise it explains why
        // wake-ups replaced degrees.
        grid.Children.Add(EcoCard("calm", _strings["lab.eco.calm.head"], calmFigure,
            tempValue, tempCaption, degreesShown || eco.Idle ? null : _strings[eco.DegreesOff.HasValue ? "lab.eco.calm.small" : tempNow ? "lab.eco.calm.notcompared" : "lab.eco.calm.nosensor"], eco.Idle));
        // Memory: bytes are cast to long for formatting, the caption shows only for a positive
        // amount, and the missing-log footnote depends only on DriveLogMissing.
        grid.Children.Add(EcoCard("memory", _strings["lab.eco.memory.head"], eco.BytesAvoided,
            eco.BytesAvoided.Value is { } bytes && bytes > 0 ? RainEngine.FormatSize((long)bytes) : _strings["lab.eco.memory.none"],
            eco.BytesAvoided.Value is > 0 ? _strings["lab.eco.memory.caption"] : null, eco.DriveLogMissing ? _strings["lab.eco.memory.nolog"] : null, false));
        LabEcoBody.Children.Add(grid);
        // Two columns: the rule text takes the remaining width, the button sizes to its content.
        var actions = new Grid { Margin = new Thickness(0, 9, 0, 0) }; actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Long rule text is cut with an ellipsis; the tooltip carries the full sentence.
        actions.Children.Add(new TextBlock { Text = _strings["lab.eco.rule"], Style = (Style)FindResource("Muted"), FontSize = 10.5, MaxWidth = 690, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = _strings["lab.eco.rule"] });
        // The button starts another read; clicks during a running read are dropped by the busy
        // guard.
        var repeat = LabButton(_strings["lab.eco.again"], () => _ = LoadLabEco()); repeat.Padding = new Thickness(11, 5, 11, 5); repeat.FontSize = 11.5; repeat.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(repeat, 1); actions.Children.Add(repeat);
        LabEcoBody.Children.Add(actions);
    }

    /// <summary>
    /// Section heading appended to the eco body.
    /// </summary>
    private void EcoSection(string text) => LabEcoBody.Children.Add(new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
    /// <summary>
    /// Notes are capped at 30 pixels high and trimmed, with the full text in the tooltip;
    /// FindResource throws if the Muted style is not found.
    /// </summary>
    private void EcoNote(string text) => LabEcoBody.Children.Add(new TextBlock { Text = text, Style = (Style)FindResource("Muted"), FontSize = 11.5, MaxHeight = 30, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = text });
}
