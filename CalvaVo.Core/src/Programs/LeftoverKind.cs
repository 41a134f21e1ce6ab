namespace CalvaVo.Core.Programs;

/// <summary>What an uninstalled program left behind.</summary>
public enum LeftoverKind
{
    /// <summary>
    /// Folder is value zero, the default for an unset leftover.
    /// </summary>
    Folder,
    RegistryKey,
}
