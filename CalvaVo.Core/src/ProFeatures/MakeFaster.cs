using CalvaVo.Core.Startup;

namespace CalvaVo.Core.ProFeatures;

/// <summary>The startup programs worth switching off, and switching off the ones the user chose.</summary>
public static class MakeFaster
{
    /// <summary>Enabled entries the user may switch off, largest programs first.</summary>
    public static IReadOnlyList<StartupEntry> Candidates() =>
        StartupManager.Read().Where(e => e.IsEnabled && !e.IsProtected)
            .OrderByDescending(e => e.ExecutableBytes).ToList();

    /// <summary>How many of the chosen entries were switched off.</summary>
    public static int Apply(IReadOnlyList<StartupEntry> chosen) =>
        chosen.Count(e => StartupManager.SetEnabled(e, false));
}
