using System.Diagnostics;
using CalvaVo.Core.History;

namespace CalvaVo.Core.Rescue;

/// <summary>
/// Drivers without a network: finds the devices that have none, lets Windows try its own
/// drivers, exports this PC's driver packages into a kit and installs a kit from a folder, all by
/// pnputil. Listings are read from pnputil's English output.
/// </summary>
public static class OfflineDrivers
{
    /// <summary>Device Manager's "disabled" code: the device has its driver, the user switched it off.</summary>
    private const int Disabled = 22;

    /// <summary>The present devices with a Device Manager problem; throws when pnputil can't list them.</summary>
    public static IReadOnlyList<UndrivenDevice> DevicesWithoutDrivers()
    {
        var (code, output) = PnpUtil("/enum-devices", "/problem", "/deviceids");
        if (code != 0) throw new InvalidOperationException(LastLine(output));
        return ParseProblemDevices(output);
    }

    /// <summary>Asks Windows to detect the devices again and give each the best driver it already has.</summary>
    public static RescueResult UseWindowsOwnDrivers()
    {
        var result = new RescueResult();
        var before = Listed();
        var (code, output) = PnpUtil("/scan-devices");
        if (code != 0)
        {
            result.Log.Add("Windows could not scan for devices: " + LastLine(output));
            return result;
        }
        var after = Listed();
        var left = after?.Select(d => d.DeviceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        result.Installed = before is null || left is null ? 0 : before.Count(d => !left.Contains(d.DeviceId));
        result.Failed = after?.Count ?? 0;
        result.Log.Add($"Windows' own drivers: {result.Installed} device(s) now have a driver, {result.Failed} still without.");
        ActionHistory.Note(HistoryKind.DriverInstall, result.Log[^1], true, Reversibility.Partial,
            "Device Manager → the device → Driver → Roll Back Driver.");
        return result;
    }

    /// <summary>Exports the driver store's third-party packages (only the network ones when
    /// <paramref name="networkOnly"/>) into one subfolder each, for InstallFromFolder on a PC without network.</summary>
    public static RescueResult BuildRescueKit(string folder, bool networkOnly)
    {
        var result = new RescueResult { Folder = folder };
        var (code, output) = PnpUtil("/enum-drivers");
        if (code != 0)
        {
            result.Log.Add("pnputil could not list the driver store: " + LastLine(output));
            return result;
        }
        Directory.CreateDirectory(folder);
        foreach (var package in ParseDriverPackages(output).Where(p => !networkOnly || p.IsNetwork))
        {
            var dest = Path.Combine(folder, Path.GetFileNameWithoutExtension(package.PublishedName));
            Directory.CreateDirectory(dest);
            var export = PnpUtil("/export-driver", package.PublishedName, dest);
            if (export.Code == 0) result.Installed++; else result.Failed++;
            result.Log.Add($"{package.PublishedName} ({package.OriginalName}, {package.Provider}, {package.Class}): "
                           + (export.Code == 0 ? "exported" : LastLine(export.Output)));
        }
        return result;
    }

    /// <summary>Adds and installs every .inf under the folder, one at a time so each has its own outcome.</summary>
    public static RescueResult InstallFromFolder(string folder)
    {
        var result = new RescueResult { Folder = folder };
        var infs = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.inf", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        if (infs.Count == 0)
        {
            result.Log.Add("no .inf driver files in " + folder);
            return result;
        }
        var ran = false;
        foreach (var inf in infs)
        {
            var (code, output) = PnpUtil("/add-driver", inf, "/install");
            ran |= code != NotStarted;
            Count(result, inf, code, output);
        }
        if (ran)
            ActionHistory.Note(HistoryKind.DriverInstall,
                $"Drivers installed from {folder}: {result.Installed} installed, {result.Failed} failed",
                result.Failed == 0, Reversibility.Partial,
                "Device Manager → the device → Driver → Roll Back Driver, or pnputil /delete-driver.", result.Log);
        return result;
    }

    /// <summary>pnputil's exit code for one .inf: 0 installed, 3010 installed and a restart is due,
    /// 259 added to the store but no device wanted it (or has a better one); anything else failed.</summary>
    internal static void Count(RescueResult result, string inf, int code, string output)
    {
        var name = Path.GetFileName(inf);
        switch (code)
        {
            case 0: result.Installed++; result.Log.Add(name + ": installed"); break;
            case 3010: result.Installed++; result.RebootRequired = true; result.Log.Add(name + ": installed, restart needed"); break;
            case 259: result.Log.Add(name + ": added, no device needed it"); break;
            default: result.Failed++; result.Log.Add(name + ": " + LastLine(output)); break;
        }
    }

    /// <summary>pnputil /enum-drivers: one block per package, starting at "Published Name".
    /// "Driver Version" holds the INF's date (MM/dd/yyyy) and then the version.</summary>
    internal static IReadOnlyList<DriverPackage> ParseDriverPackages(string output)
        => Blocks(output, "Published Name").Select(b =>
        {
            var version = b.GetValueOrDefault("Driver Version", "").Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            DateTime? date = version.Length == 2 && DateTime.TryParseExact(version[0], "MM/dd/yyyy",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
            return new DriverPackage
            {
                PublishedName = b["Published Name"],
                OriginalName = b.GetValueOrDefault("Original Name", ""),
                Provider = b.GetValueOrDefault("Provider Name", ""),
                Class = b.GetValueOrDefault("Class Name", ""),
                Date = date,
                Version = date is null ? string.Join(' ', version) : version[1],
            };
        }).ToList();

    /// <summary>pnputil /enum-devices /problem: one block per device, starting at "Instance ID";
    /// "Problem Code" reads like "28 (0x1C) [CM_PROB_FAILED_INSTALL]". Disabled devices are left out.</summary>
    internal static IReadOnlyList<UndrivenDevice> ParseProblemDevices(string output)
        => Blocks(output, "Instance ID").Select(b => new UndrivenDevice
        {
            DeviceId = b["Instance ID"],
            Name = b.GetValueOrDefault("Device Description") is { Length: > 0 } name ? name : b["Instance ID"],
            Class = b.GetValueOrDefault("Class Name", ""),
            ErrorCode = int.TryParse(new string(b.GetValueOrDefault("Problem Code", "").TakeWhile(char.IsDigit).ToArray()), out var c) ? c : 0,
            HardwareIds = b.GetValueOrDefault("Hardware IDs", "").Split('\n', StringSplitOptions.RemoveEmptyEntries),
        }).Where(d => d.ErrorCode != Disabled).ToList();

    private static List<Dictionary<string, string>> Blocks(string output, string firstKey)
    {
        var blocks = new List<Dictionary<string, string>>();
        string? last = null;
        foreach (var line in output.Split('\n'))
        {
            // An indented line continues the entry above it, one more of its values per line.
            if (line.Length > 0 && char.IsWhiteSpace(line[0]))
            {
                if (last != null && line.Trim() is { Length: > 0 } more) blocks[^1][last] += "\n" + more;
                continue;
            }
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var key = line[..colon].Trim();
            if (key == firstKey) blocks.Add(new Dictionary<string, string>());
            if (blocks.Count > 0) blocks[^1][last = key] = line[(colon + 1)..].Trim();
        }
        return blocks;
    }

    private static IReadOnlyList<UndrivenDevice>? Listed()
    {
        var (code, output) = PnpUtil("/enum-devices", "/problem");
        return code == 0 ? ParseProblemDevices(output) : null;
    }

    /// <summary>The exit code given when pnputil could not be started at all.</summary>
    private const int NotStarted = -1;

    /// <summary>Runs pnputil; its exit code and output, or <see cref="NotStarted"/> and the reason.</summary>
    internal static (int Code, string Output) PnpUtil(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("pnputil.exe")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi)!;
            var error = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd() + error.Result;
            p.WaitForExit();
            return (p.ExitCode, output);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return (NotStarted, "pnputil could not be started: " + e.Message);
        }
    }

    private static string LastLine(string output)
        => output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
}
