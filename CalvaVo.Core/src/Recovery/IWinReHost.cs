namespace CalvaVo.Core.Recovery;

/// <summary>
/// Everything <see cref="WinReInstaller"/> does that touches the machine itself — disk,
/// partitions, WinRE on/off, child processes.
/// </summary>
public interface IWinReHost
{
    /// <summary>
    /// The Windows folder and data folder the installer works from, as the host reports them.
    /// </summary>
    string WindowsDir { get; }
    string DataDir { get; }
    /// <summary>Run one tool to completion.</summary>
    WinReInstaller.ToolResult Run(string exe, string args);
}
