using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalvaVo.Agent;
using CalvaVo.Core.Scheduling;
using CalvaVo.Guard;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CalvaVo.Tests;

/// <summary>
/// Tests in this collection change process-wide environment variables, so xunit runs them one at a
/// time rather than in parallel.
/// </summary>
[Collection("env")]
public sealed class AgentTests
{
    private static readonly string Log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaVo", "agent.log");

    [Fact]
    public async Task A_due_run_on_a_machine_without_pro_is_skipped_and_stamped()
    {
        using var home = new TempDir();
        var previousHome = Environment.GetEnvironmentVariable("HOME");
        // HOME points at a throwaway folder for the whole test and is put back in finally, so the
        // schedule saved and loaded here stays out of the real profile.
        Environment.SetEnvironmentVariable("HOME", home.Path);
        new ScheduleConfig { Cadence = ScheduleCadence.Daily, Hour = 0 }.Save();
        // The agent log is shared and only ever grows, so remember where it ended and read only
        // what this run adds.
        var logStart = File.Exists(Log) ? new FileInfo(Log).Length : 0;
        try
        {
            var builder = Host.CreateApplicationBuilder();
            builder.Services.AddHostedService<ScheduleWorker>();
            using var host = builder.Build();
            await host.StartAsync();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (ScheduleConfig.Load().LastRunUtc is null && DateTime.UtcNow < deadline) await Task.Delay(100);
            await host.StopAsync();

            Assert.NotNull(ScheduleConfig.Load().LastRunUtc);
            // FileShare.ReadWrite lets the log be opened while a writer may still hold it.
            using var reader = new StreamReader(new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            reader.BaseStream.Seek(logStart, SeekOrigin.Begin);
            // Drop the first 21 characters of each line and keep the message after them. Trim also
            // removes a trailing '\r', and lines that end up blank are discarded.
            var lines = (await reader.ReadToEndAsync()).Split('\n').Select(l => l.Length > 21 ? l[21..].Trim() : "").Where(l => l.Length > 0).ToList();
            Assert.Equal(new[] { "agent started", "guard on", "a run was due but this machine is not on Pro - skipped", "agent stopped" }, lines);
        }
        finally
        {
            // Reset to a default schedule so later tests don't find a daily run configured.
            new ScheduleConfig().Save();
            Environment.SetEnvironmentVariable("HOME", previousHome);
        }
    }

    [Theory]
    [InlineData("unpaid")]
    [InlineData("machine")]
    [InlineData("lapsed")]
    [InlineData("signature")]
    [InlineData("lease")]
    public void The_gate_refuses_records_that_do_not_check_out(string fault)
    {
        using var rsa = RSA.Create(2048);
        var now = DateTimeOffset.UtcNow;
        // Each case spoils exactly one thing in an otherwise valid record, so a refusal can only
        // come from that fault.
        var expires = fault == "lapsed" ? now.AddDays(-1) : now.AddDays(20);
        // One key both signs and, below, verifies.
        string Sign(string text) => Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var record = new Dictionary<string, object>
        {
            ["Plan"] = fault == "unpaid" ? 0 : 1,
            ["Key"] = "K1",
            ["MachineId"] = "M1",
            ["ExpiresUtc"] = expires,
            ["Signature"] = Sign($"calvavo|K1|M1|{expires.ToUnixTimeSeconds()}" + (fault == "signature" ? "x" : "")),
        };
        // Only the "lease" case leaves out the lease fields.
        if (fault != "lease")
        {
            record["ServerUnix"] = now.ToUnixTimeSeconds();
            record["LeaseSignature"] = Sign($"calvavolease|K1|M1|{now.ToUnixTimeSeconds()}");
        }
        var json = JsonSerializer.Serialize(record);

        Assert.False(ProGate.FileOk(json, fault == "machine" ? "M2" : "M1", now, rsa));
    }
}
