/*
 * Builds the Lab page of the main window: a tabbed view over a system profile, a hardware parts
 * list and installed games, plus scan, repair and optimize actions for each fixed volume. LoadLab
 * fills _labProfile, _labParts and _labGames in stages and calls RenderLab in between. RenderLab
 * clears the page and hands off to one render method for the checked tab, and each of those
 * appends controls to LabBody through the shared LabSection, LabRow, LabNoteLine, LabButton and
 * LabLink helpers. The three disk actions share the _labBusy flag and return early while it is
 * set. Scan results are kept per drive letter in _labScans and read back whenever the Disks tab is
 * redrawn, and the workload and upgrade tabs stop at LabProGate without an active Pro licence.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalvaVo.Core;
using CalvaVo.Core.Hardware;
using CalvaVo.Core.PerfLab;
using CalvaVo.Guard;

namespace CalvaVo.App;

public partial class MainWindow
{
    // ---------------------------------------------------------------- Lab

    private async System.Threading.Tasks.Task LoadLab()
    {
        // The running text stays in the status line until all three loads finish.
        LabStatus.Text = _strings["scan.running"];
        _labProfile = await RunTracked(SystemProfileReader.Read, "LoadLab", "SystemProfileReader.Read");
        // Rendering right after the profile arrives shows the overview before the slower inventory
        // and game scans end; meanwhile the Disks and Games tabs show a running note because their
        // fields are still null.
        RenderLab();
        _labParts = await RunTracked(HardwareInventory.Read, "LoadLab", "HardwareInventory.Read");
        _labGames = await RunTracked(GameLibrary.Find, "LoadLab", "GameLibrary.Find");
        RenderLab();
        LabStatus.Text = _strings["lab.local"];
    }

    /// <summary>
    /// The six tabs act as a radio group: only the sender ends up checked, so OpenLabDisks can
    /// select a tab by passing it as the sender.
    /// </summary>
    private void LabTabClicked(object sender, RoutedEventArgs e)
    {
        foreach (var tab in new[] { LabTabOverview, LabTabDisks, LabTabGames, LabTabWorkload, LabTabUpgrade, LabTabEco })
            tab.IsChecked = tab == sender;
        RenderLab();
    }

    private void OpenLabDisks()
    {
        // Switches the main navigation to the Lab page first, then selects the Disks tab and
        // redraws.
        NavLab.IsChecked = true;
        LabTabClicked(LabTabDisks, new RoutedEventArgs());
    }

    private void RenderLab()
    {
        // The Pro pill is shown only when no Pro licence is active, and the same check adds the "
        // · Pro" suffix to the two gated tab labels.
        LabProPill.Visibility = ProGate.Active(_license)
            ? Visibility.Collapsed : Visibility.Visible;
        LabProPillText.Text = _strings["lab.propill"];
        string proMark = ProGate.Active(_license) ? "" : " · Pro";
        LabTabWorkload.Content = _strings["lab.tab.workload"] + proMark;
        LabTabUpgrade.Content = _strings["lab.tab.upgrade"] + proMark;

        // Both bodies are emptied on every call, so each render rebuilds the whole page from the
        // stored fields instead of patching earlier controls.
        LabBody.Children.Clear();
        LabEcoBody.Children.Clear();
        // The Eco tab draws into its own scroll viewer and body; every other tab shares LabScroll
        // and LabBody.
        bool eco = LabTabEco.IsChecked == true;
        LabScroll.Visibility = eco ? Visibility.Collapsed : Visibility.Visible;
        LabEcoScroll.Visibility = eco ? Visibility.Visible : Visibility.Collapsed;
        LabScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // No tab draws anything until the profile has loaded, including Disks, whose content does
        // not read the profile.
        if (_labProfile == null) return;
        // When none of the five named tabs is checked, the overview is drawn.
        if (LabTabDisks.IsChecked == true) RenderLabDisks();
        else if (LabTabGames.IsChecked == true) RenderLabGames();
        else if (LabTabWorkload.IsChecked == true) RenderLabWorkload();
        else if (LabTabUpgrade.IsChecked == true) RenderLabUpgrade();
        else if (LabTabEco.IsChecked == true) RenderLabEco();
        else RenderLabOverview();
    }

    private void RenderLabOverview()
    {
        var p = _labProfile!;
        string notReported = _strings["lab.notreported"];
        // IsLaptop has three states, and null shows the not-reported text rather than guessing
        // desktop.
        string laptop = p.IsLaptop == null ? notReported
            : p.IsLaptop == true ? _strings["lab.laptop"] : _strings["lab.desktop"];

        LabSection(_strings["lab.ov.head"]);
        // Join drops blank parts, so with Manufacturer "X" and Model null the inner call gives
        // "X"; with both missing it gives null and the not-reported text is used.
        LabRow(_strings["lab.ov.system"], Join(Join(p.Manufacturer, p.Model) ?? notReported, laptop));
        // Cores and threads are shown only when both counts are known.
        LabRow(_strings["lab.ov.cpu"], Join(p.CpuName ?? notReported,
            p.CpuCores != null && p.CpuThreads != null
                ? string.Format(_strings["lab.ov.cores"], p.CpuCores, p.CpuThreads) : null));
        // Trim removes the trailing space left when RamType is empty; the slot text compares the
        // number of listed modules with the slot count.
        LabRow(_strings["lab.ov.ram"], Join((p.RamBytes != null
                ? $"{RainEngine.FormatMemory(p.RamBytes.Value)} {p.RamType}".Trim() : notReported),
            p.RamSpeedMHz != null ? $"{p.RamSpeedMHz} MHz" : null,
            p.RamFormFactor,
            p.RamSlots != null ? string.Format(_strings["lab.ov.slots"],
                p.RamModules.Count, p.RamSlots) : null));
        // VRAM has three cases: a size when known, a not-reported note when only the GPU name is
        // known, and nothing when neither is.
        LabRow(_strings["lab.ov.gpu"], Join(p.GpuName ?? notReported,
            p.VramBytes != null ? string.Format(_strings["lab.ov.vram"],
                WorkloadAdvisor.Gb(p.VramBytes.Value))
            : p.GpuName != null ? _strings["lab.ov.vram.nr"] : null));
        LabRow(_strings["lab.ov.disk"], Join(p.SystemDriveMedia ?? notReported,
            p.SystemDriveFreeBytes != null && p.SystemDriveTotalBytes != null
                ? string.Format(_strings["lab.ov.free"],
                    RainEngine.FormatSize(p.SystemDriveFreeBytes.Value),
                    RainEngine.FormatSize(p.SystemDriveTotalBytes.Value)) : null));
        // Only the width is tested before the resolution text is formatted.
        LabRow(_strings["lab.ov.screen"], Join(
            p.ScreenWidth != null ? $"{p.ScreenWidth} × {p.ScreenHeight}" : notReported,
            p.RefreshHz != null ? $"{p.RefreshHz} Hz" : null));
        LabRow("Windows", p.WindowsBuild ?? notReported);
        LabNoteLine(_strings["lab.ov.rule"]);

        var links = new System.Windows.Controls.WrapPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
        };
        links.Children.Add(LabLink(_strings["lab.ov.allhw"], () => NavHardware.IsChecked = true));
        links.Children.Add(LabLink(_strings["lab.ov.runtimes"], () => NavRuntimes.IsChecked = true));
        LabBody.Children.Add(links);
    }

    private void RenderLabDisks()
    {
        LabSection(_strings["lab.disk.health"]);
        // While parts are still loading the running note replaces the list, but the health rule
        // note below is still added.
        if (_labParts == null) LabNoteLine(_strings["scan.running"]);
        else foreach (var pt in _labParts.Where(x => x.Group == "hw.group.storage"))
        {
            var row = new PartRow(pt, _strings);
            // An empty Detail line is filled by the note instead, and the note is shown on its own
            // only when Detail has text, so it never appears twice.
            LabRow(row.Name, row.Detail.Length > 0 ? row.Detail : row.Note,
                row.Reading, pt.IsWarning
                    ? (Brush)FindResource("RiskConsidered") : null,
                row.HasNote && row.Detail.Length > 0 ? row.Note : null);
        }
        LabNoteLine(_strings["lab.disk.healthrule"]);

        // File system — every fixed volume, not just the system drive.
        LabSection(_strings["lab.disk.fs"]);
        // A system directory under "C:\" gives "C" once the backslash and colon are trimmed; "C"
        // is also the fallback when no root is found.
        string sysDrive = Path.GetPathRoot(Environment.SystemDirectory)?
            .TrimEnd('\\', ':') ?? "C";
        foreach (var d in DriveInfo.GetDrives())
        {
            string letter;
            long free, total;
            // Reading readiness or sizes can throw IOException, for example on a volume that goes
            // away, and such drives are skipped.
            try
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                // The letter is the first character of a drive name such as "D:\", giving "D".
                letter = d.Name[..1];
                free = d.AvailableFreeSpace;
                total = d.TotalSize;
            }
            catch (IOException) { continue; }
            bool isSystem = string.Equals(letter, sysDrive, StringComparison.OrdinalIgnoreCase);
            // TryGetValue leaves the default value when the letter is absent, so whether the
            // volume was scanned is tested separately.
            _labScans.TryGetValue(letter, out FileSystemState state);
            bool scanned = _labScans.ContainsKey(letter);
            string stateText = !scanned ? _strings["lab.fs.notscanned"]
                : state switch
                {
                    FileSystemState.NoErrors => _strings["lab.fs.ok"],
                    FileSystemState.Unknown => _strings["lab.fs.unknown"],
                    _ => _strings["lab.fs.errors"],
                };
            // Only a scanned volume in a state other than NoErrors or Unknown is flagged; only
            // flagged volumes get the repair button and the risk colour.
            bool flagged = scanned && state != FileSystemState.NoErrors
                && state != FileSystemState.Unknown;
            LabRow(letter + ":" + (isSystem ? "  (Windows)" : ""),
                string.Format(_strings["lab.ov.free"],
                    RainEngine.FormatSize(free), RainEngine.FormatSize(total)),
                null, null, stateText,
                flagged
                    ? (Brush)FindResource("RiskConsidered") : null);

            // Actions now sit directly under their volume, not in a
            // detached toolbox.
            var actions = new System.Windows.Controls.WrapPanel
            {
                Margin = new Thickness(0, 2, 0, 8),
            };
            // letter is declared inside the loop, so each button's lambda captures its own
            // volume's letter.
            actions.Children.Add(LabButton(_strings["lab.fs.scan"],
                () => LabScan(letter)));
            if (flagged)
                actions.Children.Add(LabButton(_strings["lab.fs.review"],
                    () => LabRepair(letter, isSystem)));
            actions.Children.Add(LabButton(_strings["lab.opt.run"],
                () => LabOptimize(letter)));
            LabBody.Children.Add(actions);
        }
        LabNoteLine(_strings["lab.disk.fsrule"]);
    }

    /// <summary>
    /// Scan, repair and optimize check _labBusy first, so a second action started while one is
    /// still running does nothing.
    /// </summary>
    private async void LabScan(string letter)
    {
        if (_labBusy) return;
        _labBusy = true;
        LabStatus.Text = string.Format(_strings["lab.fs.scanning"], letter);
        // finally clears the busy flag whether the scan completes or throws.
        try { _labScans[letter] = await RunTracked(() => DiskMaintenance.Scan(letter), "LabScan", "() => DiskMaintenance.Scan(letter)"); }
        finally { _labBusy = false; }
        // Redrawing shows the stored state for the scanned volume and adds or removes its repair
        // button.
        LabStatus.Text = _strings["lab.local"]; RenderLab();
    }

    private async void LabRepair(string letter, bool isSystem)
    {
        if (_labBusy) return;
        // The confirmation text differs for the Windows volume and for a data volume.
        if (MessageBox.Show(string.Format(_strings[isSystem
                    ? "lab.fs.confirm.system" : "lab.fs.confirm.data"], letter),
                "CalvaVo", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK) return;
        _labBusy = true;
        LabStatus.Text = _strings["scan.running"];
        RepairResult r;
        try { r = await RunTracked(() => DiskMaintenance.Repair(letter, isSystem), "LabRepair", "() => DiskMaintenance.Repair(letter, isSystem)"); }
        finally { _labBusy = false; }
        // The volume is marked NoErrors only after a repair that succeeded without needing a
        // restart; otherwise its stored state is unchanged and it stays flagged.
        if (r.Ok && !r.NeedsRestart) _labScans[letter] = FileSystemState.NoErrors;
        // The status prefers the restart message, then the fixed message, then the result's own
        // message.
        LabStatus.Text = r.NeedsRestart ? _strings["lab.fs.restart"]
            : r.Ok ? _strings["lab.fs.fixed"] : r.Message;
        RenderLab();
    }

    /// <summary>
    /// Optimizing changes no stored state, so it updates only the status line and does not redraw.
    /// </summary>
    private async void LabOptimize(string letter)
    {
        if (_labBusy) return;
        if (MessageBox.Show(string.Format(_strings["lab.opt.confirm"], letter),
                "CalvaVo", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK) return;
        _labBusy = true;
        LabStatus.Text = string.Format(_strings["lab.opt.running"], letter);
        RepairResult r;
        try { r = await RunTracked(() => DiskMaintenance.Optimize(letter), "LabOptimize", "() => DiskMaintenance.Optimize(letter)"); }
        finally { _labBusy = false; }
        LabStatus.Text = r.Ok ? _strings["lab.opt.done"] : r.Message;
    }

    private void RenderLabGames()
    {
        LabSection(_strings["lab.games.head"]);
        // While games are still loading, the method returns after the running note, leaving out
        // the rule note and links.
        if (_labGames == null) { LabNoteLine(_strings["scan.running"]); return; }
        // An empty list adds the none note but still goes on to the rule note and links.
        if (_labGames.Count == 0) LabNoteLine(_strings["lab.games.none"]);

        bool hasSsd = _labProfile?.HasSsd == true;
        foreach (var g in _labGames)
        {
            // A game on an HDD is marked only when the profile reports an SSD, and it gets the
            // mild risk colour.
            bool onHdd = g.DriveMedia == "HDD" && hasSsd;
            // With Launcher "Steam", Drive "D" and no media this builds "Steam · D: ", which
            // TrimEnd cuts to "Steam · D".
            LabRow(g.Name,
                $"{g.Launcher} · {g.Drive}: {g.DriveMedia ?? ""}".TrimEnd(' ', ':'),
                g.SizeBytes > 0 ? RainEngine.FormatSize(g.SizeBytes) : null, null,
                onHdd ? _strings["lab.games.onhdd"] : null,
                onHdd ? (Brush)FindResource("RiskMild") : null);
        }
        LabNoteLine(_strings["lab.games.rule"]);
        var links = new System.Windows.Controls.WrapPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
        };
        links.Children.Add(LabLink(_strings["lab.ov.runtimes"],
            () => NavRuntimes.IsChecked = true));
        links.Children.Add(LabLink(_strings["nav.boost"],
            () => NavBoost.IsChecked = true));
        LabBody.Children.Add(links);
    }

    // ---------------------------------------------------- workload advisor

    private void RenderLabWorkload()
    {
        LabSection(_strings["lab.wl.head"]);
        LabNoteLine(_strings["lab.wl.note"]);
        // The heading and note are shown to everyone; the chips and the advice need Pro.
        if (!LabProGate()) return;

        var pick = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 8, 0, 6) };
        // One toggle chip per Workload value; a click stores the choice and redraws, which
        // rebuilds the chips with the new one checked.
        foreach (var w in Enum.GetValues<Workload>())
        {
            var chip = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = _strings["lab.wl." + w], Style =
                    (Style)FindResource("LinkToggle"),
                IsChecked = w == _labWorkload,
            };
            chip.Click += (_, _) => { _labWorkload = w; RenderLab(); };
            pick.Children.Add(chip);
        }
        LabBody.Children.Add(pick);

        var advice = WorkloadAdvisor.Advise(_labProfile!, _labWorkload);
        LabBody.Children.Add(new TextBlock
        {
            Text = advice.LikelyLimit is Component limit
                ? string.Format(_strings["lab.wl.limit"],
                    _strings["lab.comp." + limit])
                : _strings["lab.wl.nolimit"],
            FontSize = 16, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 6),
            Foreground = advice.LikelyLimit is null
                ? (Brush)FindResource("RiskSafe") : (Brush)FindResource("Ink"),
        });

        LabBody.Children.Add(new TextBlock
        {
            Text = _strings["lab.wl.why"],
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 2),
        });
        // The reason is the row's note, so a component below the workload's need is marked.
        foreach (var r in advice.Reasons)
            LabRow(_strings["lab.comp." + r.Component], null, null,
                null, string.Format(_strings[r.Key], r.Args), r.Ratio < 1 ? (Brush)FindResource("RiskMild") : null);
        // Components the profile did not report are listed in one note, joined by commas.
        if (advice.NotReported.Count > 0)
            LabNoteLine(string.Format(_strings["lab.wl.unknown"],
                string.Join(", ", advice.NotReported.Select(x => _strings["lab.comp." + x]))));
        LabNoteLine(_strings["lab.wl.rule"]);
    }

    private void RenderLabUpgrade()
    {
        LabSection(_strings["lab.up.head"]);
        LabNoteLine(_strings["lab.up.note"]);
        if (!LabProGate()) return;

        foreach (var u in UpgradeAdvisor.Advise(_labProfile!))
        {
            // The verified or unverified tag is added only for the four RAM and disk advice keys;
            // the colour depends on confidence for every row.
            string? tag = u.Key is "lab.up.ram.add" or "lab.up.ram.replace"
                or "lab.up.disk.ssd" or "lab.up.disk.space"
                ? (u.Confidence == Confidence.Verified
                    ? _strings["lab.up.verified"] : _strings["lab.up.unverified"])
                : null;
            LabRow(_strings["lab.comp." + u.Component],
                string.Format(_strings[u.Key], u.Args), null,
                null, tag,
                u.Confidence == Confidence.Verified
                    ? (Brush)FindResource("RiskSafe")
                    : (Brush)FindResource("InkMuted"));
        }
        LabNoteLine(_strings["lab.up.rule"]);
    }

    /// <summary>
    /// Returns true when Pro is active; otherwise it appends a button that leads to the Pro page
    /// and returns false, so the caller stops drawing.
    /// </summary>
    private bool LabProGate()
    {
        if (ProGate.Active(_license)) return true;
        var go = LabButton(TrialAvailable
            ? _strings["pro.trial.head"] : _strings["health.pro.see"], () =>
        {
            // Trial availability is read again at click time, so the action follows the current
            // value even if the label was chosen at an earlier render.
            bool trial = TrialAvailable;
            NavPro.IsChecked = true;
            if (trial) ProTrialClicked(this, new RoutedEventArgs());
        });
        go.Margin = new Thickness(0, 10, 0, 0);
        LabBody.Children.Add(go);
        return false;
    }

    // ------------------------------------------------------------ helpers

    private void LabSection(string title)
    {
        LabBody.Children.Add(new TextBlock
        {
            Text = title, Style = (Style)FindResource("SectionHead"),
            FontSize = 13, Foreground = (Brush)FindResource("Accent"),
            Margin = new Thickness(0, 14, 0, 6),
        });
    }

    private void LabNoteLine(string text)
    {
        LabBody.Children.Add(new TextBlock
        {
            Text = text, Style = (Style)FindResource("Muted"), FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
        });
    }

    /// <summary>
    /// The name, detail and note stack in the stretching left column, and the reading sits in the
    /// auto-width right column; empty strings are skipped like null.
    /// </summary>
    private void LabRow(string name, string? detail, string? reading = null,
        Brush? readingBrush = null, string? note = null, Brush? noteBrush = null)
    {
        var row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = name, FontSize = 14 });
        if (!string.IsNullOrEmpty(detail))
            text.Children.Add(new TextBlock
            {
                Text = detail, Style = (Style)FindResource("Muted"), FontSize = 12,
                Margin = new Thickness(0, 2, 12, 0),
            });
        if (!string.IsNullOrEmpty(note))
            text.Children.Add(new TextBlock
            {
                Text = note, FontSize = 12, Margin = new Thickness(0, 3, 12, 0),
                Foreground = noteBrush ?? (Brush)FindResource("InkMuted"),
            });
        row.Children.Add(text);

        if (!string.IsNullOrEmpty(reading))
        {
            var value = new TextBlock
            {
                Text = reading, Style = (Style)FindResource("Number"),
                FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
                Foreground = readingBrush ?? (Brush)FindResource("Ink"),
            };
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
        }
        LabBody.Children.Add(row);
    }

    private System.Windows.Controls.Button LabButton(string text, Action go)
    {
        var b = new System.Windows.Controls.Button
        {
            Content = text, Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(0, 0, 8, 0),
        };
        // The button only forwards its click to the given action, and the same holds for LabLink.
        b.Click += (_, _) => go();
        return b;
    }

    private System.Windows.Controls.Button LabLink(string text, Action go)
    {
        var b = new System.Windows.Controls.Button
        {
            Content = text + " →", Style = (Style)FindResource("LinkButton"),
            Foreground = (Brush)FindResource("Accent"),
            Margin = new Thickness(0, 0, 18, 0),
        };
        b.Click += (_, _) => go();
        return b;
    }

    /// <summary>
    /// ("A", null, " ", "B") gives "A · B", and all-blank input gives null so callers can fall back
    /// with ??.
    /// </summary>
    private static string? Join(params string?[] parts)
    {
        var joined = string.Join(" · ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        return joined.Length == 0 ? null : joined;
    }
}
