using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using CalvaVo.Core.History;

namespace CalvaVo.Core.Network;

/// <summary>A DNS server to measure; <paramref name="Port"/> is 53 for every real one.</summary>
public sealed record DnsServer(string Name, string Address, int Port = 53);

/// <summary>One server's answer time: the median of its answered queries, null when none came back.</summary>
public sealed record DnsReading(string Name, string Address, bool IsCurrent, double? MedianMs);

/// <summary>The DNS servers, fastest first; the unanswered ones last.</summary>
public sealed record NetworkReading(IReadOnlyList<DnsReading> Dns);

/// <summary>Measures public DNS servers against each other and switches the PC to one of them.</summary>
public sealed class NetworkTuner
{
    public static readonly IReadOnlyList<DnsServer> PublicDns =
    [
        new("Cloudflare", "1.1.1.1"), new("Cloudflare", "1.0.0.1"),
        new("Google", "8.8.8.8"), new("Google", "8.8.4.4"),
        new("Quad9", "9.9.9.9"), new("Quad9", "149.112.112.112"),
        new("OpenDNS", "208.67.222.222"), new("OpenDNS", "208.67.220.220"),
    ];

    /// <summary>Each of <paramref name="servers"/> (default <see cref="PublicDns"/>) asked a few times.</summary>
    public NetworkReading Measure(IReadOnlyList<DnsServer>? servers = null)
    {
        var current = SystemDns();
        return Measure(servers ?? PublicDns, s => current.Contains(s.Address), TimeSpan.FromSeconds(1));
    }

    internal static NetworkReading Measure(IReadOnlyList<DnsServer> servers, Func<DnsServer, bool> isCurrent,
        TimeSpan timeout, int queries = 3)
    {
        // All servers at once, each on its own thread so that a round trip is timed the moment it ends.
        var medians = new double?[servers.Count];
        var threads = servers.Select((s, i) => new Thread(() => medians[i] = Median(s, timeout, queries)) { IsBackground = true }).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());
        var readings = servers.Select((s, i) => new DnsReading(s.Name, s.Address, isCurrent(s), medians[i]));
        // The app takes the first measured entry as the fastest.
        return new NetworkReading([.. readings.OrderBy(r => r.MedianMs ?? double.MaxValue)]);
    }

    /// <summary>
    /// Sets <paramref name="primary"/> (and <paramref name="secondary"/>) on every connected adapter through
    /// netsh and records the change; true only when every adapter took it.
    /// </summary>
    public bool ApplyDns(string primary, string? secondary)
    {
        if (!IsIPv4(primary) || (secondary != null && !IsIPv4(secondary))) return false;
        List<NetworkInterface> adapters;
        try
        {
            adapters = [.. NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                && n.GetIPProperties().GatewayAddresses.Count > 0)];
        }
        catch (NetworkInformationException) { return false; }
        if (adapters.Count == 0) return false;

        var before = new Dictionary<string, string>();
        var after = new Dictionary<string, string>();
        var ok = true;
        foreach (var adapter in adapters)
        {
            before[adapter.Name] = string.Join(", ", adapter.GetIPProperties().DnsAddresses);
            var set = Netsh("interface", "ipv4", "set", "dnsservers", adapter.Name, "static", primary, "primary", "validate=no")
                      && (secondary == null
                          || Netsh("interface", "ipv4", "add", "dnsservers", adapter.Name, secondary, "index=2", "validate=no"));
            after[adapter.Name] = set ? string.Join(", ", new[] { primary, secondary }.OfType<string>()) : before[adapter.Name];
            ok &= set;
        }

        ActionHistory.Note(
            HistoryKind.DnsChange,
            $"DNS set to {primary}{(secondary == null ? "" : ", " + secondary)} on {adapters.Count} adapters",
            ok,
            Reversibility.Yes,
            "Set the adapter's DNS back to automatic, or to the servers it had before.",
            before: before,
            after: after);
        return ok;
    }

    private static double? Median(DnsServer server, TimeSpan timeout, int queries)
    {
        if (!IPAddress.TryParse(server.Address, out var address)) return null;
        var times = new List<double>();
        using var udp = new UdpClient(address.AddressFamily);
        udp.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
        try
        {
            udp.Connect(address, server.Port);
        }
        catch (SocketException) { return null; }

        for (var i = 0; i < queries; i++)
        {
            var id = (ushort)Random.Shared.Next(ushort.MaxValue + 1);
            try
            {
                var watch = Stopwatch.StartNew();
                udp.Send(Query(id));
                // An answer is the same id with the response bit set; a late answer to an earlier query is passed over.
                bool Answers(byte[] r) => r.Length >= 12 && r[0] == id >> 8 && r[1] == (byte)id && (r[2] & 0x80) != 0;
                IPEndPoint? from = null;
                byte[] reply;
                do reply = udp.Receive(ref from);
                while (!Answers(reply) && watch.Elapsed < timeout);
                if (Answers(reply)) times.Add(watch.Elapsed.TotalMilliseconds);
            }
            catch (SocketException)
            {
                // timed out, or refused by the host
            }
        }

        if (times.Count == 0) return null;
        times.Sort();
        var middle = times.Count / 2;
        return times.Count % 2 == 1 ? times[middle] : (times[middle - 1] + times[middle]) / 2;
    }

    /// <summary>A standard recursive query for the A record of example.com, a name every resolver knows.</summary>
    private static byte[] Query(ushort id)
    {
        var packet = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in new[] { "example", "com" })
        {
            packet.Add((byte)label.Length);
            packet.AddRange(Encoding.ASCII.GetBytes(label));
        }

        packet.AddRange([0, 0, 1, 0, 1]); // end of name, type A, class IN
        return [.. packet];
    }

    private static HashSet<string> SystemDns()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().DnsAddresses)
                .Select(a => a.ToString())
                .ToHashSet();
        }
        catch (NetworkInformationException) { return []; }
    }

    private static bool IsIPv4(string address) =>
        IPAddress.TryParse(address, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;

    private static bool Netsh(params string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo("netsh.exe")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
