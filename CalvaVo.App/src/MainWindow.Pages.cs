using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalvaVo.Core;
using CalvaVo.Core.Boost;
using CalvaVo.Core.Cleaning;
using CalvaVo.Core.Drivers;
using CalvaVo.Core.Health;
using CalvaVo.Core.History;
using CalvaVo.Core.Eco;
using CalvaVo.Core.Network;
using CalvaVo.Core.PerfLab;
using CalvaVo.Core.Shield;
using CalvaVo.Core.Startup;
using CalvaVo.Guard;

namespace CalvaVo.App;

/// <summary>
/// The dashboard's health card, the clean page's Pro note and Recycle Bin, the schedule pickers,
/// the eco cards, the device makers' tools, and the History and Net pages.
/// </summary>
public partial class MainWindow
{
    // ---------- Health card ----------

    /// <summary>
    /// The score starts at 100 and each measured problem takes its share; a segment that could
    /// not be read is left out rather than counted as good. No score is shown until every read
    /// the dashboard started has landed.
    /// </summary>
    private void RenderHealth()
    {
        HealthHead.Text = _strings["health.head"];
        var issues = new List<(HealthIssueKind Kind, int Cost, string Arg, Action Fix)>();
        if (_healthDiskUsed is { } used && used >= 0.85)
            issues.Add((HealthIssueKind.DiskFull, used >= 0.95 ? 25 : 10, FormatNumber(used * 100, "0"), () => NavClean.IsChecked = true));
        if (_hasScanned && _lastScanBytes >= 1L << 30)
            issues.Add((HealthIssueKind.Cleanable, 5, RainEngine.FormatSize(_lastScanBytes), () => NavClean.IsChecked = true));
        if (_healthDriverUpdates is > 0 and { } drivers)
            issues.Add((HealthIssueKind.DriverUpdates, Math.Min(15, 5 * drivers), drivers.ToString(), () => NavDrivers.IsChecked = true));
        if (_healthUndriven is > 0 and { } undriven)
            issues.Add((HealthIssueKind.DevicesWithoutDriver, 15, undriven.ToString(), () => NavRescue.IsChecked = true));
        if (_healthStartupCount is > 8 and { } startup)
            issues.Add((HealthIssueKind.StartupLoad, 10, startup.ToString(), () => NavStartup.IsChecked = true));
        if (_healthShieldOn == false)
            issues.Add((HealthIssueKind.ProtectionOff, 15, "", () => NavShield.IsChecked = true));
        if (_healthDriveLevel is > 0 and { } drive)
            issues.Add((HealthIssueKind.DriveHealth, drive >= 2 ? 40 : 15, _strings[drive >= 2 ? "health.drive.failing" : "health.drive.worn"], OpenLabDisks));

        HealthList.Children.Clear();
        foreach (var issue in issues)
            HealthList.Children.Add(LabLink(string.Format(_strings["health.issue." + issue.Kind.ToString().ToLowerInvariant()], issue.Arg), issue.Fix));

        var measured = _healthDiskUsed.HasValue || _healthDriverUpdates.HasValue || _healthUndriven.HasValue
                       || _healthStartupCount.HasValue || _healthShieldOn.HasValue || _healthDriveLevel.HasValue;
        if (_healthPendingReads > 0 || !measured)
        {
            HealthScore.Text = "—";
            HealthScore.Foreground = (Brush)FindResource("InkMuted");
            HealthNote.Text = _strings["health.measuring"];
        }
        else
        {
            var score = Math.Max(0, 100 - issues.Sum(i => i.Cost));
            // The score before the last change stays on show, so a clean or a fix shows what it moved.
            if (_healthScore is { } before && before != score) _healthPreviousScore = before;
            _healthScore = score;
            HealthScore.Text = score.ToString();
            HealthScore.Foreground = (Brush)FindResource(score >= 80 ? "RiskSafe" : score >= 50 ? "RiskMild" : "RiskConsidered");
            HealthNote.Text = (_healthPreviousScore is { } was ? string.Format(_strings["health.was"], was) + "  ·  " : "")
                              + _strings[issues.Count == 0 ? "health.allgood" : "health.found"];
        }
        // The Pro link gives way to the Pro banner, so the page never sells twice.
        HealthPro.Content = _strings["health.pro.see"];
        HealthPro.Visibility = !ProGate.Active(_license) && ProBanner.Visibility != Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The health figures the dashboard tiles do not read: startup load, the guard, drive health.</summary>
    private async void MeasureHealthExtras()
    {
        _healthPendingReads++;
        try
        {
            _healthShieldOn = ShieldConfig.Load().Enabled;
            _healthStartupCount = await RunTracked(static () => { try { return (int?)StartupManager.Read().Count(e => e.IsEnabled); } catch { return null; } });
            _healthDriveLevel = await RunTracked(static () => { try { return SystemProfileReader.WorstDiskHealth(); } catch { return null; } });
        }
        finally
        {
            _healthPendingReads--;
            RenderHealth();
        }
    }

    // ---------- Clean page: Pro note and Recycle Bin ----------

    /// <summary>After a live clean, Free users see what the clean freed and what Pro would keep doing.</summary>
    private void ShowCleanProNudge(long freed)
    {
        if (ProGate.Active(_license)) return;
        _nudgeFreed = freed;
        FillCleanProNudge();
        CleanProNudge.Visibility = Visibility.Visible;
    }

    private void FillCleanProNudge()
    {
        CleanNudgeText.Text = (_nudgeFreed > 0 ? string.Format(_strings["nudge.freed"], RainEngine.FormatSize(_nudgeFreed)) + " " : "")
                              + _strings["nudge.line"];
        CleanNudgeButton.Content = _strings["nudge.see"];
    }

    /// <summary>Empties the Recycle Bin when the chosen profile says so; returns the bytes it held.</summary>
    private async Task<long> EmptyRecycleBinForProfile()
    {
        if (_profile is not { } profile || !CleanProfiles.EmptiesRecycleBin(profile)) return 0;
        return await RunTracked(EmptyRecycleBin);
    }

    private static long EmptyRecycleBin()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        var info = new RecycleBinInfo { Size = Marshal.SizeOf<RecycleBinInfo>() };
        if (SHQueryRecycleBinW(null, ref info) != 0 || info.Items == 0) return 0;
        // No confirmation, no progress window, no sound: the user confirmed the clean already.
        var ok = SHEmptyRecycleBinW(IntPtr.Zero, null, 0x1 | 0x2 | 0x4) == 0;
        ActionHistory.Note(HistoryKind.Clean, "Recycle Bin emptied: " + RainEngine.FormatSize(info.Bytes), ok, Reversibility.No,
            notes: new[] { "items: " + info.Items });
        return ok ? info.Bytes : 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RecycleBinInfo { public int Size; public long Bytes; public long Items; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? rootPath, ref RecycleBinInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBinW(IntPtr window, string? rootPath, int flags);

    // ---------- Settings: schedule pickers ----------

    /// <summary>Fills the cadence and hour pickers, the schedule boxes and the Turbo list from the schedule.</summary>
    private void BuildSchedulePickers()
    {
        CadencePicker.ItemsSource = new[] { _strings["cadence.off"], _strings["cadence.daily"], _strings["cadence.weekly"], _strings["cadence.monthly"] };
        CadencePicker.SelectedIndex = (int)_schedule.Cadence;
        HourPicker.ItemsSource = Enumerable.Range(0, 24).Select(h => $"{h:00}:00").ToList();
        HourPicker.SelectedIndex = _schedule.Hour;
        IncludeMild.IsChecked = _schedule.IncludeMildRisk;
        AutopilotDriversBox.IsChecked = _schedule.AutopilotDrivers;
        AutopilotReportBox.IsChecked = _schedule.AutopilotReport;

        // One box per service Turbo may pause; a cleared box is an exclusion.
        TurboList.Children.Clear();
        var names = TurboMode.DisplayNames();
        foreach (var service in TurboMode.Candidates)
        {
            var box = new CheckBox
            {
                Content = names[service], Tag = service, Margin = new Thickness(0, 0, 14, 4),
                IsChecked = !_schedule.TurboExclusions.Contains(service, StringComparer.OrdinalIgnoreCase),
            };
            box.Checked += TurboListChanged;
            box.Unchecked += TurboListChanged;
            TurboList.Children.Add(box);
        }
    }

    // ---------- Lab: eco cards ----------

    /// <summary>
    /// One ledger figure at a fixed height; its evidence (how the figure is known, and each input
    /// with its reading) opens inside the card.
    /// </summary>
    private UIElement EcoCard(string key, string head, EcoValue figure, string? value, string? caption, string? note, bool idle)
    {
        var open = _labEcoOpen.Contains(key);
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = head, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock
        {
            Text = value ?? _strings["evidence.nodata"], Style = (Style)FindResource("Number"), FontSize = 20,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2),
            Foreground = (Brush)FindResource(idle || value is null ? "InkMuted" : "Ink"),
        });
        if (caption is not null) body.Children.Add(EcoLine(caption, 11.5));
        if (note is not null) body.Children.Add(EcoLine(note, 10.5));
        var toggle = LabLink(_strings[open ? "lab.eco.hide" : "lab.eco.evidence"], () =>
        {
            if (!_labEcoOpen.Remove(key)) _labEcoOpen.Add(key);
            RenderLab();
        });
        toggle.HorizontalAlignment = HorizontalAlignment.Left;
        toggle.Margin = new Thickness(0, 6, 0, 0);
        body.Children.Add(toggle);
        if (open)
        {
            body.Children.Add(EcoLine(_strings[figure.Tag.LabelKey], 10.5));
            foreach (var input in figure.Inputs)
                body.Children.Add(EcoLine($"{_strings[input.LabelKey]}: {input.Text}"
                    + (input.Moment is null ? "" : $" ({_strings["lab.eco.moment." + input.Moment]})")
                    + " · " + _strings[input.Tag.LabelKey], 10.5));
        }
        return new Border
        {
            Height = EcoCardHeight, Margin = new Thickness(0, 0, 10, 0), Padding = new Thickness(12),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), BorderBrush = StatusBrushes.Frozen(0xDD, 0xE3, 0xEA),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body },
        };
    }

    private TextBlock EcoLine(string text, double size) =>
        new() { Text = text, Style = (Style)FindResource("Muted"), FontSize = size, Margin = new Thickness(0, 2, 0, 0) };

    private void ApplyLabLanguage()
    {
        NavLab.Content = _strings["nav.lab"];
        LabHead.Text = _strings["lab.head"];
        LabTabOverview.Content = _strings["lab.tab.overview"];
        LabTabDisks.Content = _strings["lab.tab.disks"];
        LabTabGames.Content = _strings["lab.tab.games"];
        LabTabEco.Content = _strings["lab.tab.eco"];
        // Also names the Workload and Upgrade tabs, and redraws a body already shown.
        RenderLab();
    }

    // ---------- Drivers: the device makers' own tools ----------

    private static readonly (string Maker, string Tool, string Url)[] VendorTools =
    {
        ("Dell", "Dell SupportAssist", "https://www.dell.com/support/home"),
        ("HP", "HP Support Assistant", "https://support.hp.com/drivers"),
        ("Hewlett", "HP Support Assistant", "https://support.hp.com/drivers"),
        ("Lenovo", "Lenovo Vantage", "https://support.lenovo.com"),
        ("ASUS", "MyASUS", "https://www.asus.com/support/"),
        ("Acer", "Acer Care Center", "https://www.acer.com/support"),
        ("Micro-Star", "MSI Center", "https://www.msi.com/support"),
        ("MSI", "MSI Center", "https://www.msi.com/support"),
        ("NVIDIA", "NVIDIA App", "https://www.nvidia.com/drivers"),
        ("Advanced Micro Devices", "AMD Software: Adrenalin Edition", "https://www.amd.com/support"),
        ("AMD", "AMD Software: Adrenalin Edition", "https://www.amd.com/support"),
        ("Intel", "Intel Driver & Support Assistant", "https://www.intel.com/content/www/us/en/support/detect.html"),
    };

    private async Task LoadVendors()
    {
        var maker = _engine.Machine.Manufacturer;
        var tools = await RunTracked(() => FindVendorTools(maker));
        VendorItems.ItemsSource = tools.Select(t => new VendorRow(t.Tool, t.Url, _strings["dash.open"])).ToList();
    }

    /// <summary>The tools of the PC's maker and of the makers of its installed drivers.</summary>
    private static List<(string Tool, string Url)> FindVendorTools(string? maker)
    {
        var makers = new List<string>();
        if (!string.IsNullOrWhiteSpace(maker)) makers.Add(maker);
        try { makers.AddRange(DriverInventory.Read().Select(d => d.Manufacturer)); }
        catch { /* without the driver list only the PC's own maker is matched */ }
        return VendorTools.Where(v => makers.Any(m => m.StartsWith(v.Maker, StringComparison.OrdinalIgnoreCase)))
            .Select(v => (v.Tool, v.Url)).Distinct().ToList();
    }

    private void VendorOpenClicked(object sender, RoutedEventArgs e) => OpenInBrowser((string)((FrameworkElement)sender).Tag);

    // ---------- History ----------

    /// <summary>Newest first; an entry with an undo action gets the Undo button, which asks for Pro.</summary>
    private async Task LoadHistory()
    {
        HistStatus.Text = _strings["scan.running"];
        var records = await RunTracked(() => ActionHistory.Default.Read());
        var pro = ProGate.Active(_license);
        HistoryItems.ItemsSource = records.Reverse()
            .Select(r => new HistoryRow(r, _strings, canUndo: r.Entry?.Undo.ContainsKey("action") == true, pro)).ToList();
        HistStatus.Text = string.Format(_strings["history.count"], records.Count);
    }

    private void ApplyHistoryLanguage()
    {
        NavHistory.Content = _strings["nav.history"];
        HistHead.Text = _strings["history.head"];
        HistNote.Text = _strings["history.note"];
        // The rows carry their text, so a page on show is read again in the new language.
        if (HistoryPage.Visibility == Visibility.Visible) Load(LoadHistory, t => HistStatus.Text = t);
    }

    // ---------- Net ----------

    /// <summary>Measures the connection and the DNS servers; a failed reading shows why and gives null.</summary>
    private async Task<NetworkReading?> LoadNet()
    {
        NetStatus.Text = _strings["scan.running"];
        NetBestButton.IsEnabled = false;
        try
        {
            _reading = await RunTracked(() => _internet.Measure(_settings.DnsServers));
        }
        catch (Exception ex)
        {
            NetStatus.Text = ex.Message;
            return null;
        }
        NetDns.ItemsSource = _reading.Dns;
        var current = _reading.Dns.FirstOrDefault(d => d.IsCurrent);
        NetStatus.Text = current is null
            ? _strings["net.nocurrent"]
            : string.Format(_strings["net.current"], current.Name, current.MedianMs is { } ms ? FormatNumber(ms, "0") + " ms" : "—");
        NetBestButton.IsEnabled = _reading.Dns.Any(d => d.MedianMs.HasValue && !d.IsCurrent);
        return _reading;
    }

    private void ApplyNetLanguage()
    {
        NavNet.Content = _strings["nav.net"];
        NetHead.Text = _strings["net.head"];
        NetNote.Text = _strings["net.note"];
        NetBestButton.Content = _strings["net.usebest"];
    }
}
