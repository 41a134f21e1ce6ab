using System.Threading;
using CalvaVo.Core.Localization;

namespace CalvaVo.Core;

/// <summary>One progress observation. A task-manager style surface needs enough information to distinguish
/// a measured scan from an opaque package manager process; it must never invent a Total or a percentage.</summary>
public sealed record OperationUpdate(
    string Phase,
    long Completed,
    long Total,
    string Detail,
    bool Measurable)
{
    /// <summary>Bounded 0–100 value; 0 when no Total is known.</summary>
    public double Percent => Total <= 0 ? 0 : Math.Clamp(100.0 * Completed / Total, 0, 100);
}

/// <summary>Ambient progress channel used by slow but killable shell/network work. Callers such as
/// <see cref="Execution.CleanExecutor"/> and <see cref="Programs.DeepUninstall"/> must not need to know which lower layer is running.</summary>
public static class OperationProgress
{
    private sealed class State
    {
        public State(IProgress<OperationUpdate> sink, Func<string, string?>? localize)
        {
            Sink = sink;
            Localize = localize;
        }

        public IProgress<OperationUpdate> Sink { get; }
        public Func<string, string?>? Localize { get; }
        public OperationUpdate Last = new("", 0, 0, "", false);
    }

    /// <summary>
    /// AsyncLocal lets each async flow carry its own listener, so concurrent operations never
    /// report into each other's sink.
    /// </summary>
    private static readonly AsyncLocal<State?> Current = new();
    private static readonly Lazy<Strings> English = new(() => Strings.Load("en"));

    /// <summary>IDisposable scoped observer. Nested operations temporarily receive their own callback.</summary>
    public static IDisposable Listen(IProgress<OperationUpdate>? sink, Func<string, string?>? localize = null)
    {
        var previous = Current.Value;
        // A null sink keeps the outer scope's state, so the returned handle only resets the value
        // to what it already was. A nested scope with no localizer inherits the outer one.
        if (sink is not null) Current.Value = new State(sink, localize ?? previous?.Localize);
        // Restores the captured value instead of popping a stack, so scopes must be disposed
        // innermost first. Disposing out of order brings back a scope that has already ended.
        return new Restore(() => Current.Value = previous);
    }

    /// <summary>Localize a dynamic progress sentence while preserving the natural-language resources that
    /// already exist. Every host installs one language table, so worker tokens never leak as raw keys.</summary>
    public static string Text(string key, params object[] args)
    {
        // A localizer that returns null for a key falls through to the English table, so a partial
        // translation still shows text.
        var text = Current.Value?.Localize?.Invoke(key) ?? English.Value[key];
        // With no arguments the text is returned unformatted, so braces in a translated sentence
        // are not parsed as placeholders.
        return args.Length == 0 ? text : string.Format(text, args);
    }

    /// <summary>Publish an observation if a renderer is attached; otherwise do nothing.</summary>
    public static void Report(string phase, long completed, long total, string detail = "", bool measurable = true)
    {
        var state = Current.Value;
        if (state is null) return;
        state.Last = new OperationUpdate(phase, completed, total, detail, measurable);
        state.Sink.Report(state.Last);
    }

    /// <summary>Preserve the last measure while publishing a more specific topic, e.g. "deleting files" or
    /// "package manager is checking caches". Opaque system steps must go through <see cref="WaitForSystem"/>.</summary>
    public static void Detail(string detail)
    {
        var state = Current.Value;
        if (state is null) return;
        // Keeps Phase, Completed, Total and Measurable, so a scan at 40 of 100 still shows 40%
        // with the new detail.
        state.Last = state.Last with { Detail = detail };
        state.Sink.Report(state.Last);
    }

    /// <summary>A package manager can spend minutes computing; that silence is one opaque step. When a
    /// measured scan is already open, keep its real counts and change what is being done.
    /// Without a scan, record an opaque latest step. This keeps popup and installer progress honest.</summary>
    public static void WaitForSystem(string phase, string detail)
    {
        // Reads only the innermost scope's last update, so a measured scan begun in an outer
        // Listen scope is not seen once a nested sink is attached.
        var last = Current.Value?.Last;
        if (last is not null && last.Total > 0 && last.Measurable)
            Detail(detail + " · " + Text("progress.label.this-step-cannot-be-measured"));
        else
            Opaque(phase, detail);
    }

    /// <summary>Intentionally unmeasured work, e.g. Windows Update's job, installer execution, or a shell
    /// command whose package manager internal plan is opaque from here. No inferred fraction is emitted.</summary>
    public static void Opaque(string phase, string detail = "") => Report(phase, 0, 0, detail, false);

    private sealed class Restore(Action restore) : IDisposable { public void Dispose() => restore(); }
}
