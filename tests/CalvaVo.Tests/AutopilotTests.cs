using CalvaVo.Core;
using CalvaVo.Core.Execution;

namespace CalvaVo.Tests;

/// <summary>
/// TMPDIR is swapped for the process, which is why this shares the env collection.
/// </summary>
[Collection("env")]
public sealed class AutopilotTests
{
    private sealed class Sink : IProgress<AutopilotStep>
    {
        public List<AutopilotStep> Seen { get; } = new();
        public void Report(AutopilotStep value) => Seen.Add(value);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Run_with_clean_checks_then_cleans_the_safe_findings_unless_a_server(bool server)
    {
        using var dir = new TempDir();
        // 1500 bytes, three days old: old enough to count, and FreedBytes must equal exactly this.
        var old = dir.File("old.tmp", new string('a', 1500), daysOld: 3);
        var previous = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", dir.Path + "/");
        try
        {
            var engine = new RainEngine();
            if (server)
            {
                // A server as Windows reports it, after the Clean page allowed a reviewed clean.
                typeof(MachineProfile).GetProperty(nameof(MachineProfile.Kind))!.SetValue(engine.Machine, MachineKind.Server);
                engine.ServerActionsExplicitlyAllowed = true;
            }
            var sink = new Sink();
            var report = new Autopilot(engine).Run(cleanNow: true, sink);

            // The six steps, in the order Run must take them.
            var ids = new[] { "scan", "space", "drivers", "runtimes", "startup", "clean" }.Select(s => "autopilot.step." + s).ToArray();
            Assert.Equal(ids, report.Steps.Select(s => s.Id));
            // Before any work starts, the first six reports announce every step as Waiting, in
            // order.
            Assert.Equal(ids, sink.Seen.Take(ids.Length).Select(s => s.Id));
            Assert.All(sink.Seen.Take(ids.Length), s => Assert.Equal(StepState.Waiting, s.State));
            // Each step is seen working, then finished as the report has it.
            Assert.All(report.Steps, step => Assert.Equal(new[] { StepState.Working, step.State },
                sink.Seen.Skip(ids.Length).Where(s => s.Id == step.Id).Select(s => s.State)));
            Assert.Equal(StepState.Done, report.Steps[0].State);
            // Windows Update can't be asked here: a failed check, not "none offered".
            Assert.Equal(StepState.Failed, report.Steps[2].State);

            // On a server the clean step is skipped even though ServerActionsExplicitlyAllowed is
            // set. The file stays, nothing is freed and no journal is written.
            Assert.Equal(server ? StepState.Skipped : StepState.Done, report.Steps[^1].State);
            Assert.Equal(server ? 0 : 1500, report.FreedBytes);
            Assert.Equal(server, File.Exists(old));
            Assert.Equal(!server, report.JournalPath is not null && File.Exists(report.JournalPath));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", previous);
        }
    }
}
