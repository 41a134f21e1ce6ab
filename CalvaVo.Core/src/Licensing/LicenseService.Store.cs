using System.Text.Json;

namespace CalvaVo.Core.Licensing;

public sealed partial class LicenseService
{
    /// <summary>
    /// Keeps a checked answer in the shared copy and, when there is one, the per-user copy. A standard
    /// account may not write ProgramData, so the per-user copy is still written when the shared one is
    /// refused; only when no copy could be kept does the error reach the caller.
    /// </summary>
    private void Save(LicenseState state)
    {
        var json = JsonSerializer.Serialize(state);
        var saved = false;
        Exception? refused = null;
        foreach (var path in new[] { _statePath, _userPath })
        {
            if (path == null) continue;
            try
            {
                Write(path, json);
                saved = true;
            }
            catch (Exception caught) when (caught is UnauthorizedAccessException or IOException) { refused ??= caught; }
        }
        if (!saved && refused != null) throw refused;
    }
}
