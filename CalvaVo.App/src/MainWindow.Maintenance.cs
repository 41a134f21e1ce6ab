/*
 * Runs the window's maintenance tabs: scanning and cleaning junk findings, the driver inventory
 * with updates, backups and restore points, autopilot, gaming runtimes and offline driver rescue.
 * Scan, clean and autopilot share the _cleanBusy flag through SetBusy, so only one of them runs at
 * a time. The finding rows in _rows feed the Findings grid, the selection summary and the clean
 * and preview buttons. Engine and system calls are awaited through RunTracked, which is given the
 * caller's name and the call's text. A live clean or an autopilot run ends with a fresh scan so
 * the list shows what is left.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CalvaVo.Core;
using CalvaVo.Core.Execution;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Scanning;
using CalvaVo.Guard;

namespace CalvaVo.App
{
    public partial class MainWindow
    {
        private async Task RunScan()
        {
            // Returns silently while busy. RunClean and RunAutopilot clear the flag before they
            // rescan, because otherwise their follow-up scan would be skipped here.
            if (_cleanBusy) return;
            SetBusy(true, _strings["scan.running"]);
            try
            {
                // The whole finding list is rebuilt from the new report, and each row gets the
                // knowledge entry for the current language.
                var report = await RunTracked(() => _engine.Scan(), "RunScan", "() => _engine.Scan()");
                _rows.Clear();
                foreach (var finding in report.Findings)
                {
                    _rows.Add(new FindingRow(finding, _engine.Knowledge.Get(finding.KnowledgeId, _strings.Language), _strings));
                }
                // Resetting ItemsSource to null first makes the grid rebuild from the same list
                // instance, which has just been refilled.
                Findings.ItemsSource = null;
                Findings.ItemsSource = _rows;

                // A new scan drops the previous profile before ShowProfile is called.
                _profile = null;
                ShowProfile();

                // The byte total is kept for ScanSummaryText and for the dashboard tile.
                _lastScanBytes = report.TotalBytes;
                _hasScanned = true;
                // The busy flag is cleared before UpdateSummary runs, because UpdateSummary
                // enables Clean and Preview only when _cleanBusy is false.
                SetBusy(false, ScanSummaryText());
                // Tile the numbers people glance at after a clean-up.
                TileJunkValue.Text = report.TotalBytes > 0
                    ? RainEngine.FormatSize(report.TotalBytes) : "0";
                TileJunkCaption.Text = _strings["dash.canclean"];
                RenderHealth();
                UpdateSummary();
            }
            catch (System.Exception ex)
            {
                // On failure the exception message becomes the status. The finally block passes
                // StatusLine.Text back in, so the message stays visible while the busy flag
                // clears.
                StatusLine.Text = ex.Message;
            }
            finally
            {
                // This runs after the success path too. It repeats the current status, so the scan
                // summary is kept.
                SetBusy(false, StatusLine.Text);
            }
        }

        private string ScanSummaryText()
        {
            // If the last scan found 0 bytes, the text is the "nothing found" string. Otherwise it
            // is the found label followed by the formatted size.
            return _lastScanBytes == 0
                ? _strings["results.nothing"]
                : $"{_strings["results.found"]}: {RainEngine.FormatSize(_lastScanBytes)}";
        }

        private void UpdateSummary()
        {
            // The sum covers only ticked rows. With two rows of 1 MB and 3 MB ticked, the line
            // reads the selected label, then 4 MB formatted, then "(2)". With nothing ticked the
            // count is left off and both buttons are disabled.
            var selected = _rows.Where(r => r.IsSelected).ToList();
            var total = selected.Sum(r => r.Finding.Bytes);
            SelectedSummary.Text = $"{_strings["results.selected"]}: {RainEngine.FormatSize(total)}"
                                   + (selected.Count > 0 ? $"  ({selected.Count})" : "");
            CleanButton.IsEnabled = !_cleanBusy && selected.Count > 0;
            PreviewButton.IsEnabled = !_cleanBusy && selected.Count > 0;
        }

        private void SetBusy(bool busy, string status)
        {
            // SetBusy is the single place that flips the busy flag. It also keeps the scan, clean
            // and preview buttons in step with it.
            _cleanBusy = busy;
            StatusLine.Text = status;
            ScanButton.IsEnabled = !busy;
            // Clean is enabled only when nothing is running and at least one row is ticked.
            // Preview always mirrors Clean.
            CleanButton.IsEnabled = !busy && _rows.Any(r => r.IsSelected);
            PreviewButton.IsEnabled = CleanButton.IsEnabled;
        }

        private async void ScanClicked(object sender, RoutedEventArgs e) => await RunScan();

        private void FindingTickClicked(object sender, RoutedEventArgs e) => UpdateSummary();

        private void LanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            // The language code is applied to the strings, saved to settings, and only then is the
            // window text refreshed.
            if (LanguagePicker.SelectedItem is not LanguageOption option) return;
            _strings.Use(option.Code);
            _settings.Language = option.Code;
            _settings.Save();
            ApplyLanguage();
            // Explanations belong to the language they are shown in.
            var refreshed = _rows.Select(r => new FindingRow(
                r.Finding, _engine.Knowledge.Get(r.Finding.KnowledgeId, option.Code), _strings)
            { IsSelected = r.IsSelected }).ToList();
            // Each row is rebuilt with the knowledge text in the new language, and its tick is
            // copied over so the selection survives the switch.
            _rows.Clear(); _rows.AddRange(refreshed);
            Findings.ItemsSource = null; Findings.ItemsSource = _rows;
        }

        private async void PreviewClicked(object sender, RoutedEventArgs e) => await RunClean(true);

        private async void CleanClicked(object sender, RoutedEventArgs e)
        {
            // The confirmation lists every ticked row with its size. Rows of risk level Considered
            // add a second block that names their cost.
            var selected = _rows.Where(r => r.IsSelected).ToList();
            var risky = selected.Where(r => r.Finding.Risk == Core.Knowledge.RiskLevel.Considered).ToList();
            var question = _strings["action.clean"] + "?\n\n"
                          + string.Join("\n", selected.Select(r => $"  • {r.Title} — {r.Size}"));
            if (risky.Count > 0)
            {
                question += "\n\n" + string.Join("\n", risky.Select(r => $"  ! {r.Title}: {r.Cost}"));
            }
            // The Recycle Bin text is appended only when RecycleBinQuestion returns something
            // other than null.
            var bin = RecycleBinQuestion();
            if (bin != null) question += "\n\n" + bin;

            var answer = MessageBox.Show(question, "CalvaVo",
                                         MessageBoxButton.OKCancel, MessageBoxImage.Question);
            // Any answer other than OK cancels the clean. An empty selection reaches RunClean,
            // which then returns without doing anything.
            if (answer != MessageBoxResult.OK) return;
            await RunClean(false);
        }

        private async Task RunClean(bool dryRun)
        {
            // Does nothing if another scan, clean or autopilot is running, or if no row is ticked.
            if (_cleanBusy) return;
            var selected = _rows.Where(r => r.IsSelected).Select(r => r.Finding).ToList();
            if (selected.Count == 0) return;

            SetBusy(true, _strings["scan.running"]);
            try
            {
                // The user reviewed these very findings in the list, so they are named
                // explicitly rather than inferred from a kind string.
                _engine.ServerActionsExplicitlyAllowed = true;
                var result = await RunTracked(() => _engine.Execute(selected, dryRun), "RunClean", "() => _engine.Execute(selected, dryRun)");
                var freed = result.FreedBytes;
                // The Recycle Bin is one thing the user can take back, and it can
                // be the largest single saving. Live only.
                var binBytes = dryRun ? 0L : await EmptyRecycleBinForProfile();
                freed += binBytes;
                var summary = (dryRun ? $"{_strings["action.preview"]} · " : "")
                              + $"{_strings["result.freed"]}: {RainEngine.FormatSize(freed)}";
                // Errors, skipped items and the journal path are each added only when present.
                if (result.Errors.Count > 0) summary += $" · {_strings["result.errors"]}: {result.Errors.Count}";
                if (result.Skipped.Count > 0) summary += $" · {_strings["result.skipped"]}: {result.Skipped.Count}";
                if (result.JournalPath != null) summary += $" · {_strings["result.journal"]}: {result.JournalPath}";
                // The flag is cleared before the rescan below, because RunScan returns at once
                // while busy.
                SetBusy(false, summary);

                if (!dryRun)
                {
                    // Only a live clean rescans. A preview leaves the list as it was, with its
                    // selection.
                    await RunScan();
                    // The clean's own result is put back over the follow-up scan's summary, so
                    // the freed size, errors and journal stay in view.
                    StatusLine.Text = summary;
                    ShowCleanProNudge(freed);
                }
            }
            catch (System.Exception ex)
            {
                StatusLine.Text = ex.Message;
            }
            finally
            {
                SetBusy(false, StatusLine.Text);
            }
        }

        // ----- Drivers -----

        private async Task LoadDriverInventory()
        {
            // This method has no catch, so a failure from either read goes to its caller.
            DriverStatus.Text = _strings["scan.running"];
            var drivers = await RunTracked(() => Core.Drivers.DriverInventory.Read(), "LoadDriverInventory", "() => DriverInventory.Read()");
            var restores = await RunTracked(() => Core.Drivers.DriverUpdateService.ListRestorePoints(), "LoadDriverInventory", "() => DriverUpdateService.ListRestorePoints()");
            // Drivers marked worth reviewing are listed first, then all drivers are sorted by
            // device name.
            InstalledDrivers.ItemsSource = drivers
                .OrderByDescending(d => d.WorthReviewing).ThenBy(d => d.DeviceName)
                .Select(d => new InstalledDriverRow(d)).ToList();
            // Each restore point row is given the current Pro state.
            RestorePoints.ItemsSource = restores.Select(p =>
                new RestorePointRow(p, _strings, ProGate.Active(_license))).ToList();
            DriverStatus.Text = $"{drivers.Count} · {_strings["drivers.review"]}: "
                                + $"{drivers.Count(d => d.WorthReviewing)}";
            // Installing stays disabled until a check for updates finds something.
            InstallDriversButton.IsEnabled = false;
        }

        private async void CheckDriversClicked(object sender, RoutedEventArgs e)
        {
            CheckDriversButton.IsEnabled = false;
            DriverStatus.Text = _strings["drivers.checking"];
            AvailableEmpty.Text = "";
            try
            {
                var updates = await RunTracked(() => Core.Drivers.WindowsUpdateDrivers.Search(), "CheckDriversClicked", "() => WindowsUpdateDrivers.Search()");
                // The available list is cleared and refilled for each check, so earlier results
                // never stay behind.
                _availableDrivers.Clear();
                _availableDrivers.AddRange(updates.Select(u => new AvailableDriverRow(u)));
                AvailableDrivers.ItemsSource = null;
                AvailableDrivers.ItemsSource = _availableDrivers;
                AvailableEmpty.Text = _availableDrivers.Count == 0 ? _strings["drivers.none"] : "";
                DriverStatus.Text = $"{_strings["drivers.available"]}: {_availableDrivers.Count}";
                // The install button is enabled only when the search returned at least one update.
                InstallDriversButton.IsEnabled = _availableDrivers.Count > 0;
            }
            catch (System.Exception ex)
            {
                DriverStatus.Text = ex.Message;
            }
            finally
            {
                CheckDriversButton.IsEnabled = true;
            }
        }

        private async void InstallDriversClicked(object sender, RoutedEventArgs e)
        {
            // Installing needs Pro and at least one ticked update, and the user must confirm a
            // prompt that includes the safety text.
            if (!RequirePro()) return;
            var chosen = _availableDrivers.Where(d => d.IsSelected).Select(d => d.Update).ToList();
            if (chosen.Count == 0) return;

            var answer = MessageBox.Show(
                _strings["drivers.install"] + "?\n\n"
                + string.Join("\n", chosen.Select(c => $"  • {c.Title}"))
                + "\n\n" + _strings["drivers.safety"],
                "CalvaVo", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.OK) return;

            InstallDriversButton.IsEnabled = false;
            DriverStatus.Text = _strings["drivers.checking"];
            try
            {
                var service = new Core.Drivers.DriverUpdateService();
                // The summary gives the installed count. It then adds the failure count, the
                // backup folder and a reboot notice only when each applies.
                var result = await RunTracked(() => service.Install(chosen), "InstallDriversClicked", "() => service.Install(chosen)");
                var summary = $"{_strings["drivers.installed_ok"]}: {result.Installed.Count}";
                if (result.Failed.Count > 0) summary += $" · {result.Failed.Count} ✗";
                if (result.BackupFolder != null) summary += $" · {result.BackupFolder}";
                if (result.RebootRequired) summary += $" · {_strings["drivers.reboot"]}";
                DriverStatus.Text = summary;
                // The inventory is reloaded to show the new drivers. This also leaves the install
                // button disabled until the next check.
                await LoadDriverInventory();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "CalvaVo", MessageBoxButton.OK, MessageBoxImage.Error);
                DriverStatus.Text = ex.Message;
            }
        }

        private async void BackupDriversClicked(object sender, RoutedEventArgs e)
        {
            BackupDriversButton.IsEnabled = false;
            DriverStatus.Text = _strings["scan.running"];
            try
            {
                // Each backup goes into its own folder under the service's backup root, named by
                // the local date and time down to the second.
                var folder = System.IO.Path.Combine(
                    new Core.Drivers.DriverUpdateService().BackupRoot,
                    System.DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                var ok = await RunTracked(() => Core.Drivers.WindowsUpdateDrivers.BackupInstalledDrivers(folder), "BackupDriversClicked", "() => WindowsUpdateDrivers.BackupInstalledDrivers(folder)");
                // A false result from the export shows a fixed message instead of the folder.
                DriverStatus.Text = ok ? folder : "pnputil could not export the drivers";
            }
            catch (System.Exception ex)
            {
                DriverStatus.Text = ex.Message;
            }
            finally
            {
                BackupDriversButton.IsEnabled = true;
            }
        }

        private void RestoreClicked(object sender, RoutedEventArgs e)
        {
            if (!RequirePro()) return;
            // The restore point number comes from the clicked button's Tag. A button without an
            // int tag is ignored.
            if (sender is not Button { Tag: int number }) return;

            var answer = MessageBox.Show(_strings["drivers.restore"] + "?\n\nWindows will restart to do this.",
                                         "CalvaVo", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.OK) return;
            // RestoreTo runs on the UI thread without RunTracked. A false result shows an error
            // box.
            if (!Core.Drivers.DriverUpdateService.RestoreTo(number))
            {
                MessageBox.Show("System Restore refused the request.", "CalvaVo",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // `async void` treats a thrown exception as unhandled, so every awaited load runs through here.
        private static async void Load(System.Func<Task> load, System.Action<string> report)
        {
            // Any exception from the load, including one thrown after its first await, is caught
            // here, and only its message reaches report.
            try { await load(); }
            catch (System.Exception ex) { report(ex.Message); }
        }

        // ----- Autopilot -----

        private async void AutoRunClicked(object sender, RoutedEventArgs e) => await RunAutopilot(false);

        private async void AutoCleanClicked(object sender, RoutedEventArgs e) => await RunAutopilot(true);

        /// <summary>
        /// With cleanNow false, the autopilot run does not ask for a clean; with true, it does.
        /// Both buttons end up here.
        /// </summary>
        private async Task RunAutopilot(bool cleanNow)
        {
            // Autopilot scans and cleans through the same engine, so it waits its turn with Scan
            // and Clean and holds the busy flag while it runs.
            if (_cleanBusy) return;
            SetBusy(true, _strings["scan.running"]);
            // Both autopilot buttons are locked for the run and unlocked in the finally block.
            AutoRunButton.IsEnabled = AutoCleanButton.IsEnabled = false;
            AutoStatus.Text = _strings["scan.running"];
            var rows = new List<AutopilotRow>();
            var steps = new Dictionary<string, AutopilotStep>();
            // The Progress object is created on the UI thread, so its callback updates the list
            // there. Steps are keyed by Id, so a repeated report for a step replaces its row
            // instead of adding one.
            var progress = new System.Progress<AutopilotStep>(step =>
            {
                steps[step.Id] = step;
                AutoSteps.ItemsSource = steps.Values.Select(s => new AutopilotRow(s, _strings)).ToList();
            });
            try
            {
                var report = await RunTracked(() => new Autopilot(_engine).Run(cleanNow, progress), "RunAutopilot", "() => new Autopilot(_engine).Run(cleanNow, progress)");
                // When the run ends, the steps from the final report replace the live progress
                // list.
                rows.AddRange(report.Steps.Select(step => new AutopilotRow(step, _strings)));
                AutoSteps.ItemsSource = rows;
                var parts = new List<string> { _strings["autopilot.done"] };
                if (report.FreedBytes > 0) parts.Add($"{_strings["result.freed"]}: {RainEngine.FormatSize(report.FreedBytes)}");
                if (report.JournalPath != null) parts.Add(report.JournalPath);
                AutoStatus.Text = string.Join("  ·  ", parts);
            }
            catch (System.Exception ex)
            {
                AutoStatus.Text = ex.Message;
            }
            finally
            {
                AutoRunButton.IsEnabled = AutoCleanButton.IsEnabled = true;
                SetBusy(false, StatusLine.Text);
            }
            // The rescan runs after the finally block, once the busy flag is clear, and it runs
            // even when autopilot failed.
            await RunScan();
        }

        // ----- Runtimes -----

        private async Task LoadRuntimes()
        {
            RtStatus.Text = _strings["scan.running"];
            // Like the other loaders, this method has no catch of its own.
            var runtimes = await RunTracked(() => Core.Runtimes.GamingEssentials.Check(), "LoadRuntimes", "() => GamingEssentials.Check()");
            _runtimes.Clear();
            _runtimes.AddRange(runtimes.Select(r => new RuntimeRow(r, _strings)));
            RuntimeItems.ItemsSource = null;
            RuntimeItems.ItemsSource = _runtimes;
            // The missing count is the number of rows that can be installed. For example, 2
            // installable runtimes out of 5 shows "2 / 5", and the install button is enabled.
            var missing = _runtimes.Count(r => r.CanInstall);
            RtStatus.Text = $"{_strings["runtime.missing"]}: {missing} / {_runtimes.Count}";
            RtInstallButton.IsEnabled = missing > 0;
        }

        private async void RuntimesInstallClicked(object sender, RoutedEventArgs e)
        {
            // Only rows that are both ticked and installable are sent.
            var chosen = _runtimes.Where(r => r.IsSelected && r.CanInstall).Select(r => r.Runtime).ToList();
            if (chosen.Count == 0) return;

            RtInstallButton.IsEnabled = false;
            RtStatus.Text = _strings["drivers.checking"];
            try
            {
                var result = await RunTracked(() => Core.Runtimes.GamingEssentials.Install(chosen), "RuntimesInstallClicked", "() => GamingEssentials.Install(chosen)");
                // If winget is missing, that is reported instead of the counts.
                if (result.WingetMissing)
                {
                    RtStatus.Text = _strings["runtime.nowinget"];
                }
                else
                {
                    RtStatus.Text = $"{_strings["rescue.installed"]}: {result.Installed.Count}"
                                    + (result.Failed.Count > 0 ? $" · {result.Failed.Count} ✕" : "");
                }
                RuntimeItems.ItemsSource = null;
                // Reloading recomputes the missing count, which then decides the install button
                // again.
                await LoadRuntimes();
            }
            catch (System.Exception ex)
            {
                RtStatus.Text = ex.Message;
                // After a failure the button is turned back on by hand, because LoadRuntimes did
                // not run.
                RtInstallButton.IsEnabled = true;
            }
        }

        // ----- Rescue -----

        private async Task LoadRescue()
        {
            RescueStatus.Text = _strings["scan.running"];
            // An empty device list shows the "no devices" text in place of rows.
            var devices = await RunTracked(() => Core.Rescue.OfflineDrivers.DevicesWithoutDrivers(), "LoadRescue", "() => OfflineDrivers.DevicesWithoutDrivers()");
            RescueDevices.ItemsSource = devices.Select(d => new DeviceRow(d, _strings)).ToList();
            RescueEmpty.Text = devices.Count == 0 ? _strings["rescue.nodevices"] : "";
            RescueStatus.Text = "";
        }

        private async void RescueInboxClicked(object sender, RoutedEventArgs e)
        {
            RescueInboxButton.IsEnabled = false;
            RescueStatus.Text = _strings["drivers.checking"];
            var result = await RunTracked(() => Core.Rescue.OfflineDrivers.UseWindowsOwnDrivers(), "RescueInboxClicked", "() => OfflineDrivers.UseWindowsOwnDrivers()");
            // The log lines are joined with spaces and trimmed into a single status line.
            RescueStatus.Text = string.Join(" ", result.Log).Trim();
            RescueInboxButton.IsEnabled = true;
            RescueDevices.ItemsSource = null;
            // The device list is reloaded to show which devices still lack drivers.
            await LoadRescue();
        }

        private async void RescueKitClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = _strings["rescue.makekit"] };
            // ShowDialog returns true only when a folder was picked. A cancel or close ends the
            // handler.
            if (dialog.ShowDialog() != true) return;

            // The kit always goes into a CalvaVo-drivers subfolder of the chosen folder, not
            // straight into it.
            var folder = System.IO.Path.Combine(dialog.FolderName, "CalvaVo-drivers");
            RescueKitButton.IsEnabled = false;
            RescueStatus.Text = _strings["scan.running"];
            try
            {
                var result = await RunTracked(() => Core.Rescue.OfflineDrivers.BuildRescueKit(folder, true), "RescueKitClicked", "() => OfflineDrivers.BuildRescueKit(folder)");
                // The status shows the kit's folder and the result's Installed value.
                RescueStatus.Text = $"{_strings["rescue.kitdone"]}  {folder}  ({result.Installed})";
            }
            catch (System.Exception ex)
            {
                RescueStatus.Text = ex.Message;
            }
            finally
            {
                RescueKitButton.IsEnabled = true;
            }
        }
    }
}
