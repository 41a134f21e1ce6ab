/*
 * Tests for DNS timing. Local UDP responders answer every query after a set delay, and the tuner
 * measures a list of servers. Servers with a median come first, sorted by speed, and those without
 * one follow.
 */
using System.Net;
using System.Net.Sockets;
using CalvaVo.Core.Network;
using CalvaVo.Core.Settings;

namespace CalvaVo.Tests;

public sealed class NetworkTests
{
    // Generous for a busy machine: the closed port is refused at once, so no test waits it out.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    [Fact]
    public void A_server_that_answers_gets_a_median_and_one_that_does_not_gets_none()
    {
        using var answering = new Responder(0);
        using var dir = new TempDir();
        // The Net page measures the servers settings.json lists, and no public one.
        var settings = AppSettings.Load(dir.File("settings.json", $$"""
            { "DnsServers": [ { "Name": "Closed", "Address": "127.0.0.1", "Port": {{ClosedPort()}} },
              { "Name": "Local", "Address": "127.0.0.1", "Port": {{answering.Port}} }, { "Name": "Bad", "Address": "not-an-address" } ] }
            """));
        // Only the servers in settings.json are measured.
        var reading = new NetworkTuner().Measure(settings.DnsServers);

        // The answering server sorts first, and the two without a median follow in list order.
        Assert.Equal(["Local", "Closed", "Bad"], reading.Dns.Select(d => d.Name));
        Assert.InRange(reading.Dns[0].MedianMs!.Value, 0, Timeout.TotalMilliseconds);
        Assert.Null(reading.Dns[1].MedianMs);
        Assert.Null(reading.Dns[2].MedianMs);
    }

    [Fact]
    public void The_best_pick_is_the_fastest_server_not_in_use()
    {
        using var fast = new Responder(0);
        using var middle = new Responder(100);
        using var slow = new Responder(600);
        var reading = NetworkTuner.Measure(
            [new("Slow", "127.0.0.1", slow.Port), new("Middle", "127.0.0.1", middle.Port), new("InUse", "127.0.0.1", fast.Port)],
            s => s.Name == "InUse", Timeout);

        // The in-use server is the fastest and sorts first, still flagged as current.
        Assert.Equal(["InUse", "Middle", "Slow"], reading.Dns.Select(d => d.Name));
        Assert.True(reading.Dns[0].IsCurrent);
        // The app's pick (MainWindow.UseBestDnsClicked).
        Assert.Equal("Middle", reading.Dns.FirstOrDefault(d => d.MedianMs.HasValue && !d.IsCurrent)?.Name);
    }

    private static int ClosedPort()
    {
        // Binds a free loopback port and releases it on dispose, so nothing listens there
        // afterwards.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>A DNS server on 127.0.0.1 that answers every query with an empty, successful response.</summary>
    private sealed class Responder : IDisposable
    {
        /// <summary>
        /// Port 0 binds any free loopback port.
        /// </summary>
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));

        /// <summary>
        /// A background thread keeps the test process from hanging at exit.
        /// </summary>
        public Responder(int delayMs) => new Thread(() => Answer(delayMs)) { IsBackground = true }.Start();

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

        private void Answer(int delayMs)
        {
            try
            {
                while (true)
                {
                    IPEndPoint? from = null;
                    var answer = _udp.Receive(ref from);
                    if (answer.Length < 12) continue; // not a DNS query
                    // The delay sets this server's median.
                    Thread.Sleep(delayMs);
                    answer[2] |= 0x80; // response
                    answer[3] |= 0x80; // recursion available, no error
                    _udp.Send(answer, answer.Length, from);
                }
            }
            catch (Exception e) when (e is ObjectDisposedException or SocketException) { }
        }

        public void Dispose() => _udp.Dispose();
    }
}
