/*
 * Turns one installed program into read-only text for a list row. The name, detail line, formatted
 * size and localized uninstall label are all fixed at construction, while the ability to uninstall
 * is read live from the program.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalvaVo.Core;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Programs;

namespace CalvaVo.App;

public sealed class ProgramRow
{
    public ProgramRow(InstalledProgram program, Strings strings)
    {
        Program = program;
        Name = program.Name;
        // Null when no install date is known, so the part is dropped below; otherwise it is the
        // localized prefix followed by a year-month-day date.
        var installed = program.Installed is { } date ? $"{strings["programs.installed_on"]} {date:yyyy-MM-dd}" : null;
        // A blank publisher or version becomes null, and the Where filter removes nulls, so
        // separators never appear doubled or trailing.
        Detail = string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(program.Publisher) ? null : program.Publisher,
            string.IsNullOrWhiteSpace(program.Version) ? null : program.Version,
            installed
        }.Where(x => x != null));
        // Zero or negative sizes show as empty text.
        Size = program.EstimatedBytes > 0 ? RainEngine.FormatSize(program.EstimatedBytes) : "";
        UninstallLabel = strings["programs.uninstall"];
    }

    public InstalledProgram Program { get; }
    public string Name { get; }
    public string Detail { get; }
    public string Size { get; }
    public string UninstallLabel { get; }
    public bool CanUninstall => Program.CanUninstall;
    /// <summary>
    /// Set only through an object initializer; stays empty otherwise.
    /// </summary>
    public string DeepLabel { get; init; } = "";
}
