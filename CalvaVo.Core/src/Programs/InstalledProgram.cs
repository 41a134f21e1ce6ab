namespace CalvaVo.Core.Programs;

/// <summary>One program of the Uninstall keys. RegistryKey is its key with the .NET hive name first
/// ("LocalMachine\…", "CurrentUser\…").</summary>
public sealed class InstalledProgram
{
    public string Name { get; set; } = "";
    public string? Publisher { get; init; }
    public string? Version { get; init; }
    public string? InstallLocation { get; init; }
    public DateTime? Installed { get; init; }
    /// <summary>The program's own estimate (EstimatedSize, in KB), in bytes; 0 when it gives none.</summary>
    public long EstimatedBytes { get; init; }
    public string RegistryKey { get; set; } = "";
    public bool CanUninstall => UninstallCommand != null;

    /// <summary>The command that removes the program, as <see cref="InstalledPrograms.Command"/> gives it.</summary>
    internal string? UninstallCommand { get; init; }
}
