/*
 * Collects a driver install's outcome: installed and failed entries, restore point, backup folder
 * and reboot flags.
 */
namespace CalvaVo.Core.Drivers;

public sealed class DriverInstallResult
{
    public List<string> Installed { get; } = new();
    public List<string> Failed { get; } = new();
    public bool RestorePointCreated { get; set; }
    public string? BackupFolder { get; set; }
    public bool RebootRequired { get; set; }
}
