/*
 * Lists five Microsoft runtimes that games often need, detects which ones are present, and
 * installs the chosen ones through winget. All builds fresh Runtime objects on each call. Check
 * fills in IsInstalled and InstalledVersion with one probe per Id: VC++ registry keys for each
 * bitness, a DirectX 9 DLL in System32, the dotnet CLI's runtime list, and an XNA registry value.
 * It reports progress per item. Install first confirms that winget runs at all, then calls winget
 * once per chosen runtime, sorts names into a RuntimeResult and writes an action-history entry for
 * each attempt. Every external probe swallows its exceptions, which then read as "not installed"
 * or "failed".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using CalvaVo.Core.History;

namespace CalvaVo.Core.Runtimes;

/// <summary>One runtime the one-click gaming setup can install through Windows Package Manager.</summary>
public sealed class Runtime
{
    /// <summary>
    /// Id selects the detection branch in Check; an Id not matched there leaves IsInstalled false
    /// and InstalledVersion empty.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string WhyKey { get; init; }
    /// <summary>
    /// Passed to winget as the --id value together with --exact, so it must be the package's exact
    /// winget id.
    /// </summary>
    public required string Package { get; init; }
    public bool IsInstalled { get; set; }
    public string InstalledVersion { get; set; } = "";
}

/// <summary>What the setup did: installed, failed, and whether Windows Package Manager was missing.</summary>
public sealed class RuntimeResult
{
    public List<string> Installed { get; } = new();
    public List<string> Failed { get; } = new();
    public bool WingetMissing { get; set; }
}

/// <summary>Primary Microsoft runtimes for Windows games, installed over winget only after the
/// user asks — the Package Manager already manages version detection and install-ups.</summary>
public sealed class GamingEssentials
{
    /// <summary>
    /// A new array is built on each call, so flags set by Check on one list never appear in
    /// another.
    /// </summary>
    public static IReadOnlyList<Runtime> All() => new[]
    {
        new Runtime { Id = "vcredist2015x64", Name = "Visual C++ 2015–2022 (64-bit)", WhyKey = "runtime.why.vcredist", Package = "Microsoft.VCRedist.2015+.x64" },
        new Runtime { Id = "vcredist2015x86", Name = "Visual C++ 2015–2022 (32-bit)", WhyKey = "runtime.why.vcredist32", Package = "Microsoft.VCRedist.2015+.x86" },
        new Runtime { Id = "directx", Name = "DirectX End-User Runtime", WhyKey = "runtime.why.directx", Package = "Microsoft.DirectX" },
        new Runtime { Id = "dotnetdesktop", Name = ".NET Desktop Runtime 8", WhyKey = "runtime.why.dotnet", Package = "Microsoft.DotNet.DesktopRuntime.8" },
        new Runtime { Id = "xna", Name = "XNA Framework Redistributable", WhyKey = "runtime.why.xna", Package = "Microsoft.XNARedist" },
    };

    /// <summary>
    /// Refresh each runtime's installed flag and version with a fresh registry/file/executable check.
    /// </summary>
    public static IReadOnlyList<Runtime> Check()
    {
        var runtimes = All().ToList();
        int done = 0;
        foreach (var runtime in runtimes)
        {
            // done++ reports how many items finished before this one, so a five-item run reports 0
            // through 4 here and 5 of 5 after the loop.
            OperationProgress.Report(OperationProgress.Text("progress.message.runtime-checks"), done++, runtimes.Count, runtime.Name);
            switch (runtime.Id)
            {
                case "vcredist2015x64":
                    (runtime.IsInstalled, runtime.InstalledVersion) = VcRedist(RegistryView.Registry64, "x64");
                    break;
                case "vcredist2015x86":
                    (runtime.IsInstalled, runtime.InstalledVersion) = VcRedist(RegistryView.Registry32, "x86");
                    break;
                case "directx":
                    // Modern DirectX ships in the OS; the legacy End-User Runtime adds this file.
                    runtime.IsInstalled = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "d3dx9_43.dll"));
                    break;
                case "dotnetdesktop":
                    (runtime.IsInstalled, runtime.InstalledVersion) = DotNetDesktop();
                    break;
                case "xna":
                    // The path names WOW6432Node itself, where a 32-bit install records the value.
                    // Only the value's presence is checked, so no version is recorded for XNA.
                    runtime.IsInstalled = RegistryValueExists(@"SOFTWARE\WOW6432Node\Microsoft\XNA\Framework\v4.0", "Installed");
                    break;
            }
        }
        OperationProgress.Report(OperationProgress.Text("progress.message.runtime-checks"), runtimes.Count, runtimes.Count, OperationProgress.Text("progress.message.0-installed", runtimes.Count(r => r.IsInstalled)));
        return runtimes;
    }

    public static bool WingetAvailable()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("winget.exe", "--version")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            // The && short-circuits, so ExitCode is read only once the process has exited within
            // the 20-second wait. A missing winget.exe makes Process.Start throw, which lands in
            // the catch.
            return p is not null && p.WaitForExit(20000) && p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    public static RuntimeResult Install(IEnumerable<Runtime> chosen, CancellationToken cancellation = default)
    {
        var result = new RuntimeResult();
        // Without winget nothing is attempted: the result comes back with both lists empty and
        // WingetMissing set.
        if (!WingetAvailable())
        {
            result.WingetMissing = true;
            return result;
        }
        var all = chosen.ToList();
        int runtimeIndex = 0;
        foreach (var runtime in all)
        {
            // Cancellation is checked only between runtimes, so a winget run already started is
            // waited on. A cancel throws rather than returning the partial RuntimeResult, though
            // history entries for earlier runtimes remain.
            cancellation.ThrowIfCancellationRequested();
            OperationProgress.Report(OperationProgress.Text("progress.message.runtime-installations"), runtimeIndex, all.Count, runtime.Name + OperationProgress.Text("progress.message.the-installer-does-not-report-progress-within-this-item"));
            // The accept-agreement and disable-interactivity flags keep winget from waiting on a
            // prompt that no one can see, since no window is created.
            bool ok = Run("winget.exe", $"install --id {runtime.Package} --exact --silent --accept-package-agreements --accept-source-agreements --disable-interactivity");
            if (ok)
            {
                result.Installed.Add(runtime.Name);
            }
            else
            {
                result.Failed.Add(runtime.Name);
            }
            // This report uses the incremented index, so after the last runtime the progress reads
            // n of n with the running installed and failed tallies.
            OperationProgress.Report(OperationProgress.Text("progress.message.runtime-installations"), ++runtimeIndex, all.Count, OperationProgress.Text("progress.message.0-installed-1-failed", result.Installed.Count, result.Failed.Count));
            // The history records each runtime installed and how to remove it again.
            ActionHistory.Note(HistoryKind.SoftwareInstall, "Runtime installed through winget: " + runtime.Name, result: ok, reversibility: Reversibility.Yes, how: "Programs screen → uninstall it like any other program.", notes: new[] { $"package: {runtime.Package}" });
        }
        return result;
    }

    private static (bool, string) VcRedist(RegistryView view, string architecture)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + architecture);
            if (key is null)
            {
                return (false, "");
            }
            // A missing Installed value counts as 0, so the runtime reads as not installed even
            // when the key exists.
            bool installed = Convert.ToInt32(key.GetValue("Installed") ?? 0) == 1;
            return (installed, Convert.ToString(key.GetValue("Version")) ?? "");
        }
        catch
        {
            return (false, "");
        }
    }

    private static (bool, string) DotNetDesktop()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("dotnet.exe", "--list-runtimes") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            if (p is null)
            {
                return (false, "");
            }
            // Standard output is read to the end before the wait, so the child cannot stall on a
            // full output pipe before it exits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(20000);
            foreach (string line in output.Split('\n'))
            {
                if (line.Contains("WindowsDesktop.App", StringComparison.OrdinalIgnoreCase))
                {
                    // A line such as "Microsoft.WindowsDesktop.App 8.0.6 [folder]" splits into the
                    // name, "8.0.6" and the bracketed folder, so parts[1] is the version. The
                    // first line that names WindowsDesktop.App wins.
                    string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    return (true, parts.Length > 1 ? parts[1] : "");
                }
            }
        }
        catch
        {
        }
        // Reached when dotnet.exe cannot start, prints no WindowsDesktop.App line, or throws.
        return (false, "");
    }

    private static bool RegistryValueExists(string path, string value)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key?.GetValue(value) is not null;
        }
        catch
        {
            return false;
        }
    }

    private static bool Run(string file, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (process is null)
            {
                return false;
            }
            // Both outputs are drained while it runs, so an installer that writes more than a pipe
            // holds is not left blocked on a write.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // If the ten-minute wait times out, reading ExitCode from a still-running process
            // throws InvalidOperationException, and the catch turns that into a failure. Only exit
            // code 0 counts as success.
            process.WaitForExit(600000);
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
