namespace CalvaVo.Core.Scanning;

/// <summary>How the app may act on a finding.</summary>
public enum ActionKind
{
    /// <summary>A list of paths to delete, by the app's own routines.</summary>
    DeleteFiles,
    /// <summary>Run a program already on the machine.</summary>
    SystemCommand,
    /// <summary>Nothing to run — the fix is to do the thing it says.</summary>
    Advice,
}
