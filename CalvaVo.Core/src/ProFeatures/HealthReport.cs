using System.IO;
using System.Text;
using CalvaVo.Core.Hardware;
using CalvaVo.Core.History;
using CalvaVo.Core.Startup;

namespace CalvaVo.Core.ProFeatures;

/// <summary>Health report data - pure input for <see cref="HealthReport.ToHtml"/>.</summary>
public sealed record HealthReportData(
    DateTimeOffset When,
    IReadOnlyList<Part> Drives,
    long? SystemTotal,
    long? SystemFree,
    IReadOnlyList<string> SlowCauses,
    IReadOnlyList<(string Name, string Publisher)> Startup,
    IReadOnlyList<HistoryEntry> Cleans);

/// <summary>
/// PC health report - styled HTML that is opened in a browser and sent to whoever does the
/// repair. No software, no approval, no library: the page itself is the product.
/// <see cref="ToHtml"/> is pure over data (no I/O), so it is testable. The HTML is saved as
/// UTF-8 with a BOM. <see cref="Save"/> passes it through <see cref="Redactor"/> - the same
/// filtering as the log, because the HTML gets sent on.
/// </summary>
public static class HealthReport
{
    /// <summary>How many of the most recent cleans are shown.</summary>
    public const int CleansShown = 10;

    /// <summary>
    /// This method is pure: t maps a resource key to text, and every translated or collected value
    /// passes through HTML encoding before it is appended.
    /// </summary>
    public static string ToHtml(HealthReportData d, Func<string, string> t)
    {
        var h = new StringBuilder();
        h.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">")
         .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>")
         .Append(Encode(t("feat.report.t"))).Append("</title><style>")
         .Append("body{font-family:Segoe UI,system-ui,sans-serif;margin:24px auto;color:#1b2430;")
         .Append("background:#fff;max-width:900px;padding:0 16px}")
         .Append("h1{font-size:24px;margin:0 0 4px}h2{font-size:17px;margin:26px 0 8px;border-bottom:1px solid #d9dee5;padding-bottom:4px}")
         .Append("p.note{color:#56606e;margin:0 0 12px}table{border-collapse:collapse;width:100%;font-size:14px}")
         .Append("td{padding:5px 10px 5px 0;border-bottom:1px solid #eef1f4;vertical-align:top}.warn{color:#b45309;font-weight:600}")
         .Append("ul{padding-left:20px;font-size:14px}li{margin:3px 0}")
         .Append("</style></head><body>");
        h.Append("<h1>").Append(Encode(t("feat.report.t"))).Append("</h1><p class=\"note\">")
         .Append(Encode(string.Format(t("feat.report.made"), d.When.ToString("yyyy-MM-dd HH:mm")))).Append("</p>");

        // Free space on the system
        h.Append("<h2>").Append(Encode(t("feat.report.h.space"))).Append("</h2>");
        // A total of zero is treated like missing data, which keeps SpaceGuard.IsLow from being
        // given an empty drive.
        if (d.SystemTotal is { } st && st > 0 && d.SystemFree is { } sf)
        {
            var low = SpaceGuard.IsLow(st, sf);
            h.Append("<p").Append(low ? " class=\"warn\"" : "").Append('>').Append(Encode(
                string.Format(t("feat.report.space"), RainEngine.FormatSize(sf), RainEngine.FormatSize(st)))).Append("</p>");
        }
        else
        {
            h.Append("<p class=\"note\">").Append(Encode(t("feat.report.nodata"))).Append("</p>");
        }

        // Drives - from HardwareInventory
        h.Append("<h2>").Append(Encode(t("feat.report.h.drives"))).Append("</h2>");
        if (d.Drives.Count == 0)
        {
            h.Append("<p class=\"note\">").Append(Encode(t("feat.report.nodata"))).Append("</p>");
        }
        else
        {
            h.Append("<table>");
            foreach (var p in d.Drives)
            {
                // An optional note key is translated, and a missing key leaves an empty cell so
                // every row keeps three cells.
                var note = p.NoteKey is null ? "" : t(p.NoteKey);
                h.Append("<tr><td>").Append(Encode(p.Name)).Append("</td><td>").Append(Encode(p.Detail))
                 .Append(p.Reading is null ? "" : " · " + Encode(p.Reading)).Append("</td><td")
                 .Append(p.IsWarning ? " class=\"warn\"" : "").Append('>').Append(Encode(note)).Append("</td></tr>");
            }
            h.Append("</table>");
        }

        // Causes of slowness - detection only
        h.Append("<h2>").Append(Encode(t("feat.slow.t"))).Append("</h2>");
        AppendList(h, d.SlowCauses, t("feat.slow.none"));

        // Startup
        h.Append("<h2>").Append(Encode(string.Format(t("feat.report.h.startup"), d.Startup.Count))).Append("</h2>");
        // The publisher is appended only when it is non-empty, so the line never ends in a bare
        // dash.
        AppendList(h, d.Startup.Select(s => s.Publisher.Length > 0
            ? $"{s.Name} — {s.Publisher}" : s.Name).ToList(), t("feat.report.none"));

        // Recent cleans - from the log
        h.Append("<h2>").Append(Encode(t("feat.report.h.cleans"))).Append("</h2>");
        // Cleans arrive newest first, limited to CleansShown (10) by LastCleans.
        AppendList(h, d.Cleans.Select(c => $"{c.When:yyyy-MM-dd HH:mm} · {c.Summary}").ToList(),
            t("feat.report.none"));

        h.Append("<p class=\"note\" style=\"margin-top:28px\">").Append(Encode(t("feat.report.foot")))
         .Append("</p></body></html>");
        return h.ToString();
    }

    private static void AppendList(StringBuilder h, IReadOnlyList<string> items, string empty)
    {
        if (items.Count == 0)
        {
            // AppendList encodes its own text, so callers pass raw strings and must not run Q on
            // them first.
            h.Append("<p class=\"note\">").Append(System.Net.WebUtility.HtmlEncode(empty)).Append("</p>");
            return;
        }
        h.Append("<ul>");
        foreach (var i in items) h.Append("<li>").Append(System.Net.WebUtility.HtmlEncode(i)).Append("</li>");
        h.Append("</ul>");
    }

    /// <summary>The 10 most recent cleans from the log - for the table and rendering, no I/O.</summary>
    public static IReadOnlyList<HistoryEntry> LastCleans(IEnumerable<HistoryRecord> records) =>
        records.Select(r => r.Entry).OfType<HistoryEntry>().Where(e => e.Kind == HistoryKind.Clean)
            .OrderByDescending(e => e.When).Take(CleansShown).ToList();

    /// <summary>
    /// Collects the report - drives, startup and log are each read carefully and separately: a
    /// failure leaves that section empty. The slowness-cause text is supplied by the caller.
    /// </summary>
    public static HealthReportData Collect(Func<SlowCause, string> slowText)
    {
        var sys = SpaceGuard.SystemDrive();
        IReadOnlyList<Part> drives;
        // Each source is read inside its own try block so one failure empties only its section and
        // the rest of the report still renders.
        try { drives = HardwareInventory.Read().Where(p => p.Group == "hw.group.storage").ToList(); }
        catch { drives = Array.Empty<Part>(); }

        IReadOnlyList<(string Name, string Publisher)> startup;
        try { startup = MakeFaster.Candidates().Select(e => (e.Name, e.Publisher)).ToList(); }
        catch { startup = Array.Empty<(string, string)>(); }

        IReadOnlyList<HistoryEntry> cleans;
        try { cleans = LastCleans(ActionHistory.Default.Read()); }
        catch { cleans = Array.Empty<HistoryEntry>(); }

        // A null system drive gives null total and free values, which the space section shows as
        // no data. The slow-cause measurement sits outside any try block, so a throw there fails
        // the whole collection.
        return new HealthReportData(DateTimeOffset.Now, drives, sys?.Total, sys?.Free,
            SlowPcDoctor.Rank(SlowPcDoctor.Measure()).Select(slowText).ToList(),
            startup, cleans);
    }

    /// <summary>Default folder: Documents\CalvaVo.</summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CalvaVo");

    /// <summary>Redacted save + BOM; returns the file path.</summary>
    public static string Save(string html, string? folder = null)
    {
        folder ??= DefaultFolder;
        // Creating an existing folder is harmless, so this runs on every save.
        Directory.CreateDirectory(folder);
        // The name is precise to the minute, so two saves within the same minute overwrite each
        // other.
        var path = Path.Combine(folder, $"PC-Health-Report-{DateTime.Now:yyyy-MM-dd-HHmm}.html");
        // The report is redacted on the way to disk, so the string returned by ToHtml may still
        // hold personal values. Encoding.UTF8 writes a BOM, which helps viewers that ignore the
        // meta charset.
        File.WriteAllText(path, Redact(html, new Redactor(SensitiveValues.Collect(), null)), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Redacts the report with the log's Redactor. The product name is protected from redaction
    /// during the replacement, and the redaction markers (&lt;user&gt; etc.) are encoded so the
    /// browser shows them instead of swallowing them as tags.
    /// </summary>
    public static string Redact(string html, Redactor redactor)
    {
        // The product name is swapped for a control-character token before redaction so the
        // redactor cannot rewrite it, then restored afterwards; the token must not occur in normal
        // report text.
        var s = redactor.Apply(html.Replace("CalvaVo", ProductNamePlaceholder));
        // The redactor leaves markers such as <user> in the text; a browser would parse them as
        // unknown tags and hide them, so they are re-encoded as visible text. Only these five
        // marker names are handled.
        foreach (var tag in new[] { "user", "computer", "id", "ip", "mac" })
            s = s.Replace("<" + tag + ">", "&lt;" + tag + "&gt;");
        return s.Replace(ProductNamePlaceholder, "CalvaVo");
    }

    /// <summary>
    /// Null is encoded as an empty string, so optional fields never throw and leave no gap in the
    /// markup.
    /// </summary>
    internal static string Encode(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    private const string ProductNamePlaceholder = "\u0001RC\u0001";
}
