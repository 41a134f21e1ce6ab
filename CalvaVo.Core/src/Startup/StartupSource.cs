namespace CalvaVo.Core.Startup;

/// <summary>
/// Where a startup entry lives: a per-user or machine-wide registry Run key, the 32-bit
/// machine-wide key, or a per-user or common Startup folder.
/// </summary>
public enum StartupSource
{
    /// <summary>
    /// RegistryUser is zero, the default source of an unset entry.
    /// </summary>
    RegistryUser,
    RegistryMachine,
    RegistryMachine32,
    FolderUser,
    FolderCommon,
}
