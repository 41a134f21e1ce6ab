namespace CalvaVo.Core.Startup;

/// <summary>One program Windows starts at sign-in: a Run key value or a file in a Startup folder.</summary>
public sealed class StartupEntry
{
    public string Name { get; init; } = "";
    /// <summary>The company named in the executable's version information; empty when unknown.</summary>
    public string Publisher { get; init; } = "";
    /// <summary>The Run value's command line, or the Startup folder file's path.</summary>
    public string Command { get; init; } = "";
    public bool IsEnabled { get; internal set; }
    /// <summary>Part of Windows itself (its executable lies in the Windows folder): never switched.</summary>
    public bool IsProtected { get; init; }
    public long ExecutableBytes { get; init; }

    internal StartupSource Source { get; init; }
    /// <summary>The Run value's name or the file's name: the name its StartupApproved value carries.</summary>
    internal string ValueName { get; init; } = "";

    public string SourceLabel => Source switch
    {
        StartupSource.RegistryUser => "Registry (this user)",
        StartupSource.RegistryMachine => "Registry (all users)",
        StartupSource.RegistryMachine32 => "Registry (all users, 32-bit)",
        StartupSource.FolderUser => "Startup folder (this user)",
        _ => "Startup folder (all users)",
    };
}
