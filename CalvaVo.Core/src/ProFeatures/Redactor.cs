using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using CalvaVo.Core.Licensing;

namespace CalvaVo.Core.ProFeatures;

/// <summary>The personal values of this PC that a report must not carry.</summary>
public sealed record SensitiveValues(string? User, string? Computer, IReadOnlyList<string> Ids, IReadOnlyList<string> Ips, IReadOnlyList<string> Macs)
{
    public static SensitiveValues Collect()
    {
        var ips = new List<string>();
        var macs = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var mac = nic.GetPhysicalAddress().GetAddressBytes();
                if (mac.Length > 0)
                {
                    macs.Add(string.Join("-", mac.Select(b => b.ToString("X2"))));
                    macs.Add(string.Join(":", mac.Select(b => b.ToString("X2"))));
                }
                ips.AddRange(nic.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()));
            }
        }
        catch (NetworkInformationException) { }
        string? id;
        try { id = MachineIdentity.Current; }
        catch { id = null; }
        return new SensitiveValues(Environment.UserName, Environment.MachineName,
            id is null ? Array.Empty<string>() : new[] { id }, ips, macs);
    }
}

/// <summary>Replaces the user, computer, id, ip and mac values in a text with the markers &lt;user&gt; and so on.</summary>
public sealed class Redactor
{
    private readonly List<(string Value, string Marker)> _replacements = new();

    /// <param name="extra">More values to hide, marked as ids.</param>
    public Redactor(SensitiveValues? values, IEnumerable<string>? extra)
    {
        if (values is not null)
        {
            Add(values.User, "<user>");
            Add(values.Computer, "<computer>");
            foreach (var id in values.Ids) Add(id, "<id>");
            foreach (var ip in values.Ips) Add(ip, "<ip>");
            foreach (var mac in values.Macs) Add(mac, "<mac>");
        }
        foreach (var value in extra ?? Array.Empty<string>()) Add(value, "<id>");
        // Longer values go first, so a value that holds another one is replaced whole.
        _replacements.Sort((a, b) => b.Value.Length.CompareTo(a.Value.Length));
    }

    public string Apply(string text)
    {
        // Whole words only, so a short computer name doesn't eat parts of other words.
        foreach (var (value, marker) in _replacements)
            text = Regex.Replace(text, @"(?<![\w-])" + Regex.Escape(value) + @"(?![\w-])", marker, RegexOptions.IgnoreCase);
        return text;
    }

    private void Add(string? value, string marker)
    {
        if (!string.IsNullOrWhiteSpace(value)) _replacements.Add((value.Trim(), marker));
    }
}
