/*
 * Holds the display state of one running operation and feeds it progress without flooding the UI
 * thread. ActivitySink can receive reports from any thread and keeps only the newest one. Its
 * DispatcherTimer runs on the dispatcher's thread and hands that report to ActivityRow.Apply every
 * 100 ms. Once Finish or Fail has run, the row ignores any later updates.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using CalvaVo.Core;
using CalvaVo.Core.Localization;

namespace CalvaVo.App;

/// <summary>One activity: a query, a clean/fix, an undo, or an inventory load.</summary>
public sealed class ActivityRow : INotifyPropertyChanged
{
    private readonly Strings _strings;

    public ActivityRow(string title, string detail, Strings strings)
    {
        _strings = strings;
        Title = title;
        // Phase and Count show placeholder labels until the first update arrives.
        Phase = _strings["progress.label.current-step"];
        Detail = detail;
        PercentText = "—";
        Count = _strings["progress.label.progress-unavailable-for-this-step"];
    }

    public string Title { get; }
    public string Phase { get; private set; }
    public string Detail { get; private set; }
    public double Percent { get; private set; }
    public string PercentText { get; private set; }
    public string Count { get; private set; }
    public bool Finished { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Apply(OperationUpdate update)
    {
        // A report that arrives after Finish or Fail, including one flushed by
        // ActivitySink.Dispose, is dropped so the final text stays.
        if (Finished) return;
        Phase = update.Phase;
        Percent = update.Percent;
        // Percent is floored, so 47.9 shows as "47%". Without a measurable step and a positive
        // Total, the row shows a dash instead.
        PercentText = update.Measurable && update.Total > 0
            ? $"{Math.Floor(Percent):0}%"
            : "—";
        Count = update.Measurable && update.Total > 0
            ? string.Format(_strings["progress.label.0-n0-of-1-n0-completed-phase-progress"], update.Completed, update.Total)
            : _strings["progress.label.progress-unavailable-for-this-step"];
        Detail = update.Detail + (update.Measurable ? "" : " · " + _strings["progress.label.this-step-cannot-be-measured"]);
        Notify();
    }

    public void Finish(string message)
    {
        Finished = true;
        Percent = 100;
        PercentText = "100%";
        Count = _strings["progress.label.request-finished"];
        Detail = message;
        Notify();
    }

    /// <summary>
    /// Unlike Finish, Fail keeps the last Percent and PercentText, so the bar stays where the work
    /// stopped.
    /// </summary>
    public void Fail(string message)
    {
        Finished = true;
        Count = _strings["progress.label.stopped"];
        Detail = message;
        Notify();
    }

    /// <summary>
    /// A null property name tells WPF bindings that every property of the row may have changed.
    /// </summary>
    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}

/// <summary>Keeps only the latest progress update and hands it to the row on a timer.</summary>
internal sealed class ActivitySink : IProgress<OperationUpdate>, IDisposable
{
    private readonly ActivityRow _row;
    private readonly DispatcherTimer _timer;
    private OperationUpdate? _pending;

    public ActivitySink(Dispatcher dispatcher, ActivityRow row)
    {
        _row = row;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background,
            (_, _) => Flush(), dispatcher);
        _timer.Start();
    }

    /// <summary>
    /// Each report replaces any report that has not been flushed yet, so intermediate updates are
    /// skipped.
    /// </summary>
    public void Report(OperationUpdate value) => Interlocked.Exchange(ref _pending, value);

    public void Flush()
    {
        // The swap to null takes and clears the pending update in one atomic step, so each update
        // is applied at most once.
        var update = Interlocked.Exchange(ref _pending, null);
        if (update != null) _row.Apply(update);
    }

    public void Dispose()
    {
        // The timer is stopped first, then the last pending report is flushed so it is not lost.
        _timer.Stop();
        Flush();
    }
}
