using CalvaVo.Core.History;

namespace CalvaVo.Core.PerfLab;

/// <param name="Message">The tool's own last line, or why it could not run.</param>
public sealed record RepairResult(bool Ok, bool NeedsRestart, string Message);

/// <summary>
/// The file-system check, repair and optimisation of one volume, by Windows' own tools:
/// Repair-Volume (the engine behind chkdsk /scan and /spotfix) and defrag /O, which trims an SSD
/// and defragments a hard disk.
/// </summary>
public static class DiskMaintenance
{
    /// <summary>An online scan; the volume stays in use. Unknown when the scan could not run.</summary>
    public static FileSystemState Scan(string letter)
    {
        var (ok, output) = PowerShell($"Repair-Volume -DriveLetter {Letter(letter)} -Scan");
        return ok ? State(output) : FileSystemState.Unknown;
    }

    /// <summary>
    /// A data volume is spot-fixed at once. The system volume is in use by Windows itself, so its
    /// repair is an offline scan-and-fix that runs at the next restart.
    /// </summary>
    public static RepairResult Repair(string letter, bool isSystem)
    {
        var l = Letter(letter);
        var (ok, output) = PowerShell($"Repair-Volume -DriveLetter {l} " + (isSystem ? "-OfflineScanAndFix" : "-SpotFix"));
        var result = !ok ? new RepairResult(false, false, LastLine(output))
            : isSystem ? new RepairResult(true, true, LastLine(output))
            : new RepairResult(State(output) == FileSystemState.NoErrors, false, LastLine(output));
        ActionHistory.Note(HistoryKind.DiskMaintenance, $"File-system repair of {l}:", result.Ok, Reversibility.No,
            notes: [result.Message]);
        return result;
    }

    public static RepairResult Optimize(string letter)
    {
        var l = Letter(letter);
        var (ok, output) = Run("defrag.exe", $"{l}: /O");
        var result = new RepairResult(ok, false, LastLine(output));
        ActionHistory.Note(HistoryKind.DiskMaintenance, $"Optimise {l}:", ok, Reversibility.No, notes: [result.Message]);
        return result;
    }

    /// <summary>Repair-Volume's answer is one RepairStatus word.</summary>
    static FileSystemState State(string output) => output.Trim() switch
    {
        var s when s.Contains("NoErrorsFound", StringComparison.OrdinalIgnoreCase) => FileSystemState.NoErrors,
        var s when s.Contains("ScanNeeded", StringComparison.OrdinalIgnoreCase) => FileSystemState.ScanNeeded,
        var s when s.Contains("SpotFixNeeded", StringComparison.OrdinalIgnoreCase) => FileSystemState.SpotFixNeeded,
        var s when s.Contains("FullRepairNeeded", StringComparison.OrdinalIgnoreCase) => FileSystemState.FullRepairNeeded,
        _ => FileSystemState.Unknown,
    };

    /// <summary>Only a single letter goes into a command line.</summary>
    static char Letter(string letter) =>
        letter.Length > 0 && char.IsAsciiLetter(letter[0]) ? char.ToUpperInvariant(letter[0])
        : throw new ArgumentException("not a drive letter: " + letter, nameof(letter));

    static string LastLine(string output) =>
        output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";

    static (bool Ok, string Output) PowerShell(string command) =>
        Run("powershell.exe", $"-NoProfile -NonInteractive -Command \"{command}\"");

    static (bool Ok, string Output) Run(string exe, string args)
    {
        try
        {
            var result = Recovery.WinReInstaller.Run(exe, args);
            return (result.Ok, result.Output);
        }
        // Not Windows, or the tool is missing: the error is the message.
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (false, e.Message);
        }
    }
}
