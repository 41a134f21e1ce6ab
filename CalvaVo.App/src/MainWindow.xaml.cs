using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalvaVo.Core;
using CalvaVo.Core.Boost;
using CalvaVo.Core.Drivers;
using CalvaVo.Core.Hardware;
using CalvaVo.Core.Localization;
using CalvaVo.Core.Network;
using CalvaVo.Core.Runtimes;
using CalvaVo.Core.Scanning;
using CalvaVo.Core.Scheduling;
using CalvaVo.Core.Settings;
using CalvaVo.Core.Shield;
using CalvaVo.Core.Startup;
using CalvaVo.Core.Updates;
using CalvaVo.Core.Licensing;
using CalvaVo.Core.Eco;
using CalvaVo.Core.PerfLab;
using CalvaVo.Guard;
using Microsoft.Win32;

namespace CalvaVo.App;

public partial class MainWindow : Window
{
    private Core.Eco.EcoReport? _labEco;
    private bool _labEcoBusy;
    /// <summary>
    /// Fixed height in device-independent units for the eco card.
    /// </summary>
    private const double EcoCardHeight = 190d;

    private double? _healthDiskUsed;
    private int? _healthDriverUpdates;
    private int? _healthUndriven;
    private int? _healthStartupCount;
    private bool? _healthShieldOn;
    private int? _healthDriveLevel;
    private int _healthPendingReads;
    private int? _healthScore;
    private int? _healthPreviousScore;
    private long _nudgeFreed;

    private Core.PerfLab.SystemProfile? _labProfile;
    private IReadOnlyList<Core.Hardware.Part>? _labParts;
    private IReadOnlyList<Core.PerfLab.InstalledGame>? _labGames;
    private Core.PerfLab.Workload? _labWorkload;
    private bool _labBusy;
    private bool _labStarted;

    private List<ProFeatureRow>? _proRows;
    private int? _regionalPercent;
    private Core.Licensing.PriceList? _prices;
    private bool _proBannerTrialStarted;
    private bool _remindSent;

    private Core.Scanning.CleanProfile? _profile;

    private bool _rlBusy;
    private bool _rlBrandLoading;
    private DispatcherTimer? _rlTimer;
    private DateTime _rlStarted;

    private Core.Network.NetworkReading? _reading;
    private bool _shieldLoaded;
    private bool _netLoaded;

    private readonly Core.Localization.Strings _strings;
    private Core.Updates.UpdateInfo? _pendingUpdate;
    private Core.Licensing.LicenseState _license;
    private long _lastScanBytes;
    private bool _hasScanned;
    private bool _cleanBusy;
    private bool _whatsNew;
    private bool _dashLoaded;
    private Task? _detection;
    private Core.Updates.UpdateInfo? _noticed;

    private AppSettings _settings;
    private readonly LicenseService _licenses = new();
    private readonly RainEngine _engine = new();
    private readonly GameBooster _booster = new();
    private readonly TurboMode _turbo = new();
    private ScheduleConfig _schedule;
    private readonly NetworkTuner _internet = new();
    private readonly FileScanner _fileScanner = new();
    private ObservableCollection<ActivityRow> Activities { get; } = new();
    private readonly List<FindingRow> _rows = new();
    private readonly List<AvailableDriverRow> _availableDrivers = new();
    private readonly List<RuntimeRow> _runtimes = new();
    private readonly List<GameRow> _games = new();
    private readonly Dictionary<string, FileSystemState> _labScans = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _labEcoOpen = new();
    /// <summary>True while code fills the settings controls, so their change handlers save nothing.</summary>
    private bool _loadingSettings;
    private DateTimeOffset _pricesAskedUtc = DateTimeOffset.MinValue;

    /// <summary>Screenshot mode (started with --design-preview): no update search, a throwaway eco history, every page captured.</summary>
    private static bool DesignPreview { get; } = Environment.GetCommandLineArgs().Contains("--design-preview");

    /// <summary>A free week is on offer until this PC has had one.</summary>
    private bool TrialAvailable => !ProGate.Active(_license) && _license.Billing != "trial";

    public MainWindow()
    {
        _settings = AppSettings.Load();
        _strings = Core.Localization.Strings.Load(string.IsNullOrEmpty(_settings.Language) ? null : _settings.Language);
        _license = _licenses.Load();
        _schedule = ScheduleConfig.Load();
        InitializeComponent();
        ActivityList.ItemsSource = Activities;

        _loadingSettings = true;
        LanguagePicker.ItemsSource = _strings.AvailableLanguages.Select(LanguageOption.For).ToList();
        LanguagePicker.SelectedItem = LanguageOption.For(_strings.Language);
        BuildSchedulePickers();
        NotifyUpdates.IsChecked = _settings.NotifyUpdates;
        _loadingSettings = false;
        // Hooked after the picker shows the saved language, so showing it is not taken as a choice.
        LanguagePicker.SelectionChanged += LanguageChanged;
        ApplyLanguage();
        ShowReportFolder();

        RestoreWindowPlacement();
        StartOnDashboard();
        Load(RunScan, t => StatusLine.Text = t);
        Load(RefreshLicenseQuietly, _ => { });
        Load(NoticeNewVersionQuietly, _ => { });
        MaybeAskRemind();
        if (DesignPreview) Load(RunDesignSmoke, _ => { });
    }

    /// <summary>
    /// Runs the work on the thread pool and lists it as an activity named
    /// after the calling member and the expression passed in.
    /// </summary>
    private Task<T> RunTracked<T>(Func<T> work,
        [CallerMemberName] string caller = "",
        [CallerArgumentExpression(nameof(work))] string expression = "")
        => TrackAsync(() => Task.Run(work), ActivityName(caller, expression));

    /// <summary>
    /// Shows the work as an activity row while it runs: finished rows are
    /// cleared first, progress reports go to the new row, and the row ends
    /// as finished or failed. A failure is passed on to the caller.
    /// </summary>
    private async Task<T> TrackAsync<T>(Func<Task<T>> work, string title)
    {
        // Rows still running are kept, so tasks that overlap each keep their own row; only
        // finished ones are swept before the new row is added.
        foreach (var done in Activities.Where(a => a.Finished).ToArray())
            Activities.Remove(done);

        // The row starts with an opaque progress text until the work reports real progress.
        var row = new ActivityRow(title, _strings["progress.opaque"], _strings);
        Activities.Add(row);

        // The sink and the progress scope are disposed when the method returns or throws, so
        // reports from a later task never reach this row.
        using var sink = new ActivitySink(Dispatcher, row);
        using var scope = OperationProgress.Listen(sink, key => _strings[key]);
        try
        {
            T result = await work();
            // Flush before Finish or Fail, so progress still queued for the dispatcher cannot land
            // after the row's final state and overwrite it.
            sink.Flush();
            row.Finish(_strings["progress.finished"]);
            // Finished rows left by other tasks that ended while this one ran are removed here, so
            // only this row stays shown as finished.
            foreach (var old in Activities.Where(a => !ReferenceEquals(a, row) && a.Finished).ToArray())
                Activities.Remove(old);
            return result;
        }
        catch
        {
            sink.Flush();
            row.Fail(_strings["progress.failed"]);
            // The row is marked failed, but the exception still reaches the caller; a failure is
            // never turned into a default result.
            throw;
        }
    }
}
