namespace CalvaVo.Core;

/// <summary>What kind of machine this is.</summary>
public enum MachineKind
{
    /// <summary>
    /// Desktop is value zero, the default for an unset kind.
    /// </summary>
    Desktop,
    Laptop,
    Server,
    VirtualMachine,
}
