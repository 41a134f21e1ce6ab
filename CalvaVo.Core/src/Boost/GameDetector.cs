using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CalvaVo.Core.Boost;

/// <summary>A running process that <see cref="GameScore"/> judges to be a game.</summary>
public sealed record DetectedGame(
    string Name, string ExecutablePath, int Confidence, IReadOnlyList<string> ReasonKeys, long WorkingSetBytes);

/// <summary>
/// Finds the running games: every process readable by this user is judged by <see cref="GameScore"/>
/// on what it imports, where it lives and how it runs.
/// </summary>
public sealed class GameDetector
{
    /// <summary>Folders the launchers install their games under, matched anywhere in the path.</summary>
    private static readonly string[] LibraryFolders =
    [
        @"\steamapps\common\", @"\Epic Games\", @"\GOG Galaxy\Games\", @"\GOG Games\",
        @"\Ubisoft Game Launcher\games\", @"\EA Games\", @"\Origin Games\", @"\Riot Games\",
        @"\XboxGames\", @"\Amazon Games\Library\", @"\itch\apps\",
    ];

    /// <summary>The graphics libraries a game imports, first match named.</summary>
    private static readonly string[] GraphicsLibraries =
        ["D3D12.DLL", "D3D11.DLL", "VULKAN-1.DLL", "D3D10.DLL", "D3D9.DLL", "OPENGL32.DLL"];

    /// <summary>Most confident first; one row per executable.</summary>
    public IReadOnlyList<DetectedGame> Detect()
    {
        var foreground = ForegroundProcessId();
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var folders = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var games = new List<DetectedGame>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id == Environment.ProcessId) continue;
                    var path = process.MainModule?.FileName;
                    // Windows' own programs are never games, and their folders are the costliest to measure.
                    if (string.IsNullOrEmpty(path)
                        || (windows.Length > 0 && path.StartsWith(windows, StringComparison.OrdinalIgnoreCase))) continue;
                    var folder = Path.GetDirectoryName(path) ?? path;
                    if (!folders.TryGetValue(folder, out var bytes)) folders[folder] = bytes = FolderBytes(folder);
                    var name = FileVersionInfo.GetVersionInfo(path).ProductName;
                    var game = Judge(string.IsNullOrWhiteSpace(name) ? process.ProcessName : name.Trim(), path,
                        PeImports.Of(path), bytes, process.WorkingSet64, process.Threads.Count,
                        OperatingSystem.IsWindows() ? process.Id == foreground : null);
                    if (game != null) games.Add(game);
                }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException or IOException)
                {
                    // exited meanwhile, or not ours to read
                }
            }
        }

        return [.. games.GroupBy(g => g.ExecutablePath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.MaxBy(x => x.WorkingSetBytes)!)
            .OrderByDescending(g => g.Confidence).ThenByDescending(g => g.WorkingSetBytes)];
    }

    /// <summary>One process's facts judged; null when the score stays under the threshold.</summary>
    internal static DetectedGame? Judge(string name, string path, IReadOnlyList<string> imports,
        long folderBytes, long workingSetBytes, int threads, bool? isForeground)
    {
        var unified = path.Replace('/', '\\');
        var graphics = GraphicsLibraries.FirstOrDefault(l => imports.Contains(l, StringComparer.OrdinalIgnoreCase));
        var (confidence, reasons) = GameScore.Of(new GameEvidence
        {
            InGameLibraryFolder = LibraryFolders.Any(f => unified.Contains(f, StringComparison.OrdinalIgnoreCase)),
            GraphicsImport = graphics?[..^4],
            FolderBytes = folderBytes,
            WorkingSetBytes = workingSetBytes,
            Threads = threads,
            IsForeground = isForeground,
        });
        return confidence < GameScore.Threshold
            ? null
            : new DetectedGame(name, path, confidence, reasons, workingSetBytes);
    }

    /// <summary>The folder's size, counted only until it reaches what GameScore asks about.</summary>
    internal static long FolderBytes(string folder)
    {
        try
        {
            long bytes = 0;
            foreach (var file in new DirectoryInfo(folder)
                         .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                if ((bytes += file.Length) >= GameScore.AssetFolderBytes) break;
            return bytes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static int ForegroundProcessId()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        var window = GetForegroundWindow();
        return window != 0 && GetWindowThreadProcessId(window, out var id) != 0 ? (int)id : 0;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
}
