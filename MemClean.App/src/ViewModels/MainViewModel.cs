using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MemClean.Core;
using MemClean.Windows;

namespace MemClean.App.ViewModels;

/// <summary>대시보드·기록·설정 탭 바인딩, 샘플링·누수·정리 흐름을 묶는다.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Absolute data folder holding the settings and data.db; also the default folder for detail
    /// profiles and suggested export names, and the path handed on when restarting elevated.
    /// </summary>
    private readonly string _dataDirectory;
    private readonly string[] _launchArgs;
    /// <summary>
    /// Host process id from the launch arguments; when positive, that process's private bytes are
    /// passed to the self-memory summary alongside this process's own.
    /// </summary>
    private readonly int? _hostPid;
    /// <summary>
    /// When false, system and process samples are kept only in memory and never inserted into the
    /// history store; retention still runs on its 10-minute schedule.
    /// </summary>
    private readonly bool _persistBackgroundSamples;
    private readonly SettingsStore _settingsStore;
    private readonly SqliteHistoryStore _historyStore;
    private readonly WindowsMemoryMonitor _monitor;
    private readonly WindowsMemoryCleaner _cleaner;
    private readonly StartupRegistrationService _startupService;
    /// <summary>
    /// Bundle cache root and the folder name kept as active; not readonly because
    /// ConfigureBundleCachePaths can replace both after construction.
    /// </summary>
    private string _bundleRootDirectory;
    private string _activeBundleFolderName;
    /// <summary>
    /// Decides per process key whether a leak suspect gets another balloon; ReevaluateLeakSuspects
    /// asks it only when notifications are allowed.
    /// </summary>
    private readonly LeakNotificationTracker _leakTracker = new();
    /// <summary>
    /// The last hour of system samples, appended in sampling order; it feeds the dashboard chart
    /// and the auto-clean rule. At 2-second ticks an hour is about 1800 points, so the list grows
    /// past its initial 1024 capacity.
    /// </summary>
    private readonly List<MemorySamplePoint> _recentSamplesBuffer = new(1024);
    /// <summary>
    /// Per-process-key private-bytes points, at most one per minute from live captures, pruned to
    /// 35 minutes; keys match ignoring case, as the leak set and row lookups also do.
    /// </summary>
    private readonly Dictionary<string, List<LeakSamplePoint>> _processMinuteHistory = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys judged suspect at the latest reevaluation; cleared and rebuilt from scratch each time,
    /// and read by the process rows and the summary count.
    /// </summary>
    private readonly HashSet<string> _activeLeakSuspectKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Buffers for the running detail recording, one system snapshot per tick and one process
    /// sample per tick where the target was found; both are cleared when a recording starts.
    /// </summary>
    private readonly List<SystemMemorySnapshot> _detailSystemSamples = new();
    private readonly List<ProcessGroupSnapshot> _detailProcessSamples = new();
    /// <summary>
    /// Unix-millisecond minute of the last process capture that fed history; -1 matches no real
    /// minute, so the first sample after start always captures.
    /// </summary>
    private long _lastProcessMinuteBucket = -1;
    /// <summary>
    /// MinValue makes the first sample's age check exceed 10 minutes, so retention runs on the very
    /// first sample and every 10 minutes after.
    /// </summary>
    private DateTimeOffset _lastRetentionRun = DateTimeOffset.MinValue;
    /// <summary>
    /// Time of the last process-row rebuild caused by sampling, used to throttle rebuilds while the
    /// process tab is open.
    /// </summary>
    private DateTimeOffset _lastProcessUiRefresh = DateTimeOffset.MinValue;
    private readonly DispatcherTimer _sampleTimer;
    private readonly DispatcherTimer _detailTimer;
    private DateTimeOffset _detailStartedAt;
    private string? _detailTargetKey;
    private string? _detailTargetName;
    /// <summary>
    /// While false the dashboard texts, chart lists and process rows are not updated, though
    /// sampling, persistence, tray updates and leak checks go on.
    /// </summary>
    private bool _isWindowVisible = true;
    /// <summary>
    /// Total physical bytes from the latest sample or preloaded history; starts at 1 and is the
    /// fallback total for records and exports that lack one, and the total passed to leak
    /// evaluation.
    /// </summary>
    private long _latestTotalBytes = 1;
    private AppSettings _settings;
    /// <summary>
    /// Set while LoadSettingsIntoProperties assigns properties so the change hooks do not save a
    /// half-loaded state back to disk.
    /// </summary>
    private bool _suppressSettingsSave;
    /// <summary>
    /// True only while an automatic cleanup is awaited, so ticks that arrive during it do not start
    /// another.
    /// </summary>
    private bool _isAutoCleaning;
    /// <summary>
    /// Cancellation source of the pending after-90-second reading; replaced atomically so at most
    /// one reading is outstanding.
    /// </summary>
    private CancellationTokenSource? _pendingAfter90sCts;

    /// <summary>
    /// Title, text and a flag; leak balloons pass true and the auto-clean completion balloon passes
    /// false.
    /// </summary>
    public event Action<string, string, bool>? BalloonRequested;
    /// <summary>
    /// Raised once per sample, visible or hidden, with the tray badge number and tooltip.
    /// </summary>
    public event Action<int, string>? TrayUpdateRequested;

    [ObservableProperty]
    private bool showFirstRunGuide;

    [ObservableProperty]
    private int selectedTabIndex;

    [ObservableProperty]
    private double currentUsedPercent;

    [ObservableProperty]
    private string usedAndTotalText = UiText.MeasuringPlaceholder;

    [ObservableProperty]
    private string availableMemoryText = UiText.MeasuringPlaceholder;

    [ObservableProperty]
    private string commitMemoryText = UiText.MeasuringPlaceholder;

    [ObservableProperty]
    private string standbyMemoryText = UiText.MeasuringPlaceholder;

    [ObservableProperty]
    private string modifiedMemoryText = string.Empty;

    [ObservableProperty]
    private string freeZeroMemoryText = string.Empty;

    [ObservableProperty]
    private string modifiedAndFreeZeroText = string.Empty;

    [ObservableProperty]
    private string systemCacheValueText = UiText.MeasuringPlaceholder;

    [ObservableProperty]
    private string kernelValueText = string.Empty;

    [ObservableProperty]
    private string cacheAndKernelText = UiText.MeasuringPlaceholder;

    [ObservableProperty]
    private string lastCleanupSummaryLine = UiText.NoCleanupYetLine;

    [ObservableProperty]
    private string lastCleanupSummaryTooltip = UiText.TipCleanupResult;

    [ObservableProperty]
    private bool isCleaningBusy;

    [ObservableProperty]
    private string cleanButtonText = UiText.CleanNowButton;

    [ObservableProperty]
    private string statusMessage = UiText.InitialStatusMeasuring;

    /// <summary>
    /// Replaced with a fresh copy of the one-hour buffer on each visible sample, so bindings see a
    /// new reference rather than a mutated list.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<MemorySamplePoint> dashboardChartSamples = Array.Empty<MemorySamplePoint>();

    /// <summary>대시보드 카드용: 이 앱 자신이 쓰는 메모리 한 줄.</summary>
    [ObservableProperty]
    private string selfMemoryDashboardLine = UiText.SelfMemoryMeasuringLine;

    /// <summary>대시보드 카드용: 이 앱 자신의 메모리 자세한 안내.</summary>
    [ObservableProperty]
    private string selfMemoryDashboardDetail = string.Empty;

    /// <summary>
    /// Latest self-memory figures, refreshed on every sample and whenever RefreshSelfMemoryMetrics
    /// is called directly.
    /// </summary>
    public SelfMemorySummary LatestSelfMemorySummary { get; private set; } = new(0, null, 0, false);

    [ObservableProperty]
    private string processSearchText = string.Empty;

    [ObservableProperty]
    private int processSortIndex;

    [ObservableProperty]
    private string processSummaryText = string.Empty;

    [ObservableProperty]
    private ProcessGroupRowViewModel? selectedProcessGroup;

    [ObservableProperty]
    private bool isDetailRecording;

    [ObservableProperty]
    private string detailRecordingStatusText = string.Empty;

    public ObservableCollection<ProcessGroupRowViewModel> FilteredProcessGroups { get; } = [];

    /// <summary>
    /// Process groups from the latest capture; the source of process rows, of display names in leak
    /// balloons and of the summary counts. Emptied when the window is hidden.
    /// </summary>
    private IReadOnlyList<ProcessGroupSnapshot> _latestRawProcessGroups = Array.Empty<ProcessGroupSnapshot>();

    [ObservableProperty]
    private int selectedHistoryRangeIndex;

    /// <summary>
    /// Span the history chart and exports read back from now; set from SelectedHistoryRangeIndex.
    /// </summary>
    [ObservableProperty]
    private TimeSpan historyWindowDuration = TimeSpan.FromHours(24);

    [ObservableProperty]
    private IReadOnlyList<MemorySamplePoint> historyChartSamples = Array.Empty<MemorySamplePoint>();

    public ObservableCollection<CleanupRowViewModel> CleanupHistoryRows { get; } = [];

    [ObservableProperty]
    private bool isViewingExternalProfile;

    [ObservableProperty]
    private string openedProfileFileName = string.Empty;

    [ObservableProperty]
    private string openedProfilePlatformText = string.Empty;

    [ObservableProperty]
    private string openedProfileModelText = string.Empty;

    [ObservableProperty]
    private string openedProfileOsText = string.Empty;

    [ObservableProperty]
    private string openedProfileTotalMemoryText = string.Empty;

    [ObservableProperty]
    private string openedProfileExtraSummaryText = string.Empty;

    [ObservableProperty]
    private string openedProfileChartTitle = string.Empty;

    [ObservableProperty]
    private string openedProfileChartSubtitle = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<MemorySamplePoint> openedProfileChartSamples = Array.Empty<MemorySamplePoint>();

    [ObservableProperty]
    private DateTimeOffset? openedProfileChartStart;

    [ObservableProperty]
    private DateTimeOffset? openedProfileChartEnd;

    [ObservableProperty]
    private string openedProfileCleanupHeaderText = string.Empty;

    [ObservableProperty]
    private string openedProfileProcessHeaderText = string.Empty;

    [ObservableProperty]
    private string openedProfileEmptyProcessHintText = string.Empty;

    [ObservableProperty]
    private bool hasOpenedProfileCleanups;

    [ObservableProperty]
    private bool hasOpenedProfileProcesses;

    [ObservableProperty]
    private bool showProfileErrorDialog;

    [ObservableProperty]
    private string profileErrorMessage = string.Empty;

    [ObservableProperty]
    private string profileErrorDetail = string.Empty;

    public ObservableCollection<CleanupRowViewModel> OpenedProfileCleanupRows { get; } = [];

    public ObservableCollection<OpenedProfileProcessRowViewModel> OpenedProfileProcessRows { get; } = [];

    [ObservableProperty]
    private bool autoCleanEnabled;

    [ObservableProperty]
    private string autoCleanStatusText = string.Empty;

    /// <summary>
    /// Computed, so OnAutoCleanStatusTextChanged raises its change notification.
    /// </summary>
    public bool HasAutoCleanStatusText => !string.IsNullOrWhiteSpace(AutoCleanStatusText);

    /// <summary>
    /// Computed from AutoCleanEnabled; SaveSettingsFromProperties raises its notification after
    /// each save.
    /// </summary>
    public string TrayAutoCleanMenuText => AutoCleanEnabled ? UiText.TrayVmToggleTurnOff : UiText.TrayVmToggleTurnOn;

    /// <summary>
    /// Stored clamped to 50..99 on load and save; for example a saved 40 loads as 50.
    /// </summary>
    [ObservableProperty]
    private int ruleUsedPercentAtLeast = 85;

    [ObservableProperty]
    private int ruleForMinutes = 2;

    /// <summary>
    /// Zero minutes picks separate wording; OnRuleForMinutesChanged and LoadSettingsIntoProperties
    /// raise its notification.
    /// </summary>
    public string RuleDurationUnitText => RuleForMinutes == 0 ? UiText.RuleDurationUnitZero : UiText.RuleDurationUnitContinued;

    [ObservableProperty]
    private int ruleCooldownMinutes = 10;

    [ObservableProperty]
    private bool actionTrimWorkingSets = true;

    [ObservableProperty]
    private bool actionPurgeStandby;

    [ObservableProperty]
    private bool actionFlushModified;

    [ObservableProperty]
    private bool actionCloseApps;

    [ObservableProperty]
    private bool runAtWindowsStartup;

    public ObservableCollection<string> ExcludedExes { get; } = [];

    public ObservableCollection<AutoCleanAppItemViewModel> AutoCleanApps { get; } = [];

    [ObservableProperty]
    private string? selectedExcludedExe;

    [ObservableProperty]
    private AutoCleanAppItemViewModel? selectedAutoCleanApp;

    [ObservableProperty]
    private string newExcludedExeText = string.Empty;

    [ObservableProperty]
    private string newAutoCleanExeText = string.Empty;

    /// <summary>
    /// Fixed at construction; it gates the purge-standby and flush-modified actions and disables
    /// the startup toggle.
    /// </summary>
    public bool IsAdministrator { get; }

    public bool IsNotAdministrator => !IsAdministrator;

    /// <summary>
    /// Startup registration is editable only when not elevated; OnRunAtWindowsStartupChanged
    /// ignores changes while elevated.
    /// </summary>
    public bool CanChangeRunAtStartup => !IsAdministrator;

    public string RunAtStartupSubtext => IsAdministrator
        ? UiText.RunAtStartupAdminDisabledNotice
        : UiText.RunAtStartupHint;

    public string RunAtStartupTooltipText => IsAdministrator
        ? UiText.TipRunAtStartupAdminDisabled
        : UiText.TipRunAtStartup;

    [ObservableProperty]
    private string bundleCachePreviewText = UiText.BundleCacheEmptyPreview;

    [ObservableProperty]
    private bool hasRemovableBundleFolders;

    [ObservableProperty]
    private bool showBundleCleanConfirmDialog;

    [ObservableProperty]
    private string bundleCleanConfirmMessage = string.Empty;

    /// <summary>
    /// The optional arguments let a caller inject a startup store, turn off persistence, set bundle
    /// paths and force the administrator flag instead of querying the system.
    /// </summary>
    public MainViewModel(string dataDirectory, string[] launchArgs, IStartupRegistrationStore? customStartupStore = null, bool persistBackgroundSamples = true, string? customBundleRootDirectory = null, string? customActiveBundleFolderName = null, bool? isAdministratorOverride = null)
    {
        // Normalised once so every later Path.Combine, save dialog and restart argument uses the
        // same absolute folder.
        _dataDirectory = Path.GetFullPath(dataDirectory);
        _launchArgs = launchArgs;
        _hostPid = ParsedCliOptions.Parse(launchArgs).HostPid;
        _persistBackgroundSamples = persistBackgroundSamples;
        // Created before the settings and history stores are opened inside it.
        Directory.CreateDirectory(_dataDirectory);

        // Blank overrides fall back to the resolved defaults; a custom root is made absolute,
        // while a custom active folder name is used as given.
        _bundleRootDirectory = string.IsNullOrWhiteSpace(customBundleRootDirectory) ? BundleCacheCleaner.ResolveDefaultRootDirectory() : Path.GetFullPath(customBundleRootDirectory);
        _activeBundleFolderName = string.IsNullOrWhiteSpace(customActiveBundleFolderName) ? BundleCacheCleaner.ResolveCurrentProcessActiveFolderName(_bundleRootDirectory) : customActiveBundleFolderName;
        _settingsStore = new SettingsStore(_dataDirectory);
        _historyStore = new SqliteHistoryStore(Path.Combine(_dataDirectory, "data.db"));
        _monitor = new WindowsMemoryMonitor();
        _cleaner = new WindowsMemoryCleaner(_monitor);
        _startupService = new StartupRegistrationService(customStartupStore ?? new RegistryStartupRegistrationStore());

        // Must be set before LoadSettingsIntoProperties, which reads it to keep admin-only actions
        // off.
        IsAdministrator = isAdministratorOverride ?? WindowsMemoryCleaner.IsRunningAsAdministrator();

        // Settings load before history preload because PreloadHistoryFromDatabase ends with
        // RefreshAutoCleanStatus, which reads _settings.Rule.
        _settings = _settingsStore.Load();
        LoadSettingsIntoProperties();
        PreloadHistoryFromDatabase();
        RefreshBundleCachePreview();

        _sampleTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        // The handler is async void in effect, so ticks keep arriving while an automatic cleanup
        // is awaited; _isAutoCleaning and IsCleaningBusy stop a second one.
        _sampleTimer.Tick += async (_, _) => await OnSampleTickAsync();

        _detailTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        // The detail timer is created here but started only by StartDetailRecording.
        _detailTimer.Tick += (_, _) => OnDetailRecordTick();

        // One forced sample at construction fills the dashboard and captures process groups
        // straight away instead of waiting 2 seconds for the first tick.
        SampleSystemAndMaybeProcesses(forceProcessRefresh: true);
        RefreshHistoryTab();
        _sampleTimer.Start();
    }

    /// <summary>
    /// Replaces the bundle root and active folder and recomputes the preview so the settings tab
    /// shows figures for the new location.
    /// </summary>
    public void ConfigureBundleCachePaths(string rootDirectory, string activeFolderName)
    {
        _bundleRootDirectory = Path.GetFullPath(rootDirectory);
        _activeBundleFolderName = activeFolderName;
        RefreshBundleCachePreview();
    }

    /// <summary>
    /// Returns the same preview it displays, so RequestCleanOldBundleFolders can base its
    /// confirmation on exactly the counts shown.
    /// </summary>
    public BundleCachePreview RefreshBundleCachePreview()
    {
        var snap = BundleCacheCleaner.PreviewOldFolders(_bundleRootDirectory, _activeBundleFolderName);
        HasRemovableBundleFolders = snap.RemovableFolderCount > 0;
        BundleCachePreviewText = UiText.FormatBundleCachePreview(
            snap.RemovableFolderCount,
            CapacityFormatter.FormatBytesDecimalMb(snap.TotalRemovableBytes));
        return snap;
    }

    /// <summary>
    /// Each property assignment fires its change hook; the suppress flag, reset in finally even on
    /// an exception, keeps those hooks from saving or touching startup registration mid-load.
    /// </summary>
    private void LoadSettingsIntoProperties()
    {
        _suppressSettingsSave = true;
        try
        {
            ShowFirstRunGuide = !_settings.FirstRunCompleted;
            AutoCleanEnabled = _settings.Rule.Enabled;
            // Out-of-range stored values are clamped rather than rejected; for example ForMinutes
            // 90 loads as 60 and CooldownMinutes 0 loads as 1.
            RuleUsedPercentAtLeast = Math.Clamp(_settings.Rule.UsedPercentAtLeast, 50, 99);
            RuleForMinutes = Math.Clamp(_settings.Rule.ForMinutes, 0, 60);
            RuleCooldownMinutes = Math.Clamp(_settings.Rule.CooldownMinutes, 1, 180);
            ActionTrimWorkingSets = _settings.Rule.Actions.Contains(CleanupActionNames.TrimWorkingSets, StringComparer.OrdinalIgnoreCase);
            // Purge standby and flush modified load as on only when elevated, even if the saved
            // rule lists them.
            ActionPurgeStandby = IsAdministrator && _settings.Rule.Actions.Contains(CleanupActionNames.PurgeStandby, StringComparer.OrdinalIgnoreCase);
            ActionFlushModified = IsAdministrator && _settings.Rule.Actions.Contains(CleanupActionNames.FlushModified, StringComparer.OrdinalIgnoreCase);
            ActionCloseApps = _settings.Rule.Actions.Contains(CleanupActionNames.CloseApps, StringComparer.OrdinalIgnoreCase);
            RunAtWindowsStartup = _settings.RunAtWindowsStartup;
            ExcludedExes.Clear();
            foreach (var exe in _settings.ExcludedExes)
            {
                ExcludedExes.Add(exe);
            }
            // Each app item receives SaveSettingsFromProperties as its callback; the list is
            // rebuilt from settings rather than merged.
            AutoCleanApps.Clear();
            foreach (var app in _settings.AutoCleanApps)
            {
                AutoCleanApps.Add(new AutoCleanAppItemViewModel(
                    app.ExeName,
                    app.DisplayName,
                    app.ForceKill,
                    SaveSettingsFromProperties));
            }
        }
        finally
        {
            _suppressSettingsSave = false;
            OnPropertyChanged(nameof(RuleDurationUnitText));
        }
    }

    /// <summary>
    /// Rebuilds the whole rule from the current properties in a fixed action order, writes it into
    /// _settings, saves to disk, then refreshes the tray text and the status line.
    /// </summary>
    private void SaveSettingsFromProperties()
    {
        if (_suppressSettingsSave)
        {
            return;
        }

        var actions = new List<string>();
        if (ActionTrimWorkingSets)
        {
            actions.Add(CleanupActionNames.TrimWorkingSets);
        }
        // Without elevation the admin-only actions are dropped from the saved rule even if their
        // properties are true.
        if (ActionPurgeStandby && IsAdministrator)
        {
            actions.Add(CleanupActionNames.PurgeStandby);
        }
        if (ActionFlushModified && IsAdministrator)
        {
            actions.Add(CleanupActionNames.FlushModified);
        }
        if (ActionCloseApps)
        {
            actions.Add(CleanupActionNames.CloseApps);
        }

        // An empty selection is saved as trim working sets alone; for example unticking everything
        // stores just that action while the ActionTrimWorkingSets property itself stays false.
        if (actions.Count == 0)
        {
            actions.Add(CleanupActionNames.TrimWorkingSets);
        }

        _settings.Rule.Enabled = AutoCleanEnabled;
        _settings.Rule.UsedPercentAtLeast = Math.Clamp(RuleUsedPercentAtLeast, 50, 99);
        _settings.Rule.ForMinutes = Math.Clamp(RuleForMinutes, 0, 60);
        _settings.Rule.CooldownMinutes = Math.Clamp(RuleCooldownMinutes, 1, 180);
        _settings.Rule.Actions = actions;
        _settings.RunAtWindowsStartup = RunAtWindowsStartup;
        // Snapshots of the observable collections, so later edits to them reach disk only through
        // another save.
        _settings.ExcludedExes = ExcludedExes.ToList();
        _settings.AutoCleanApps = AutoCleanApps.Select(a => new AutoCleanTargetApp
        {
            ExeName = a.ExeName,
            DisplayName = a.DisplayName,
            ForceKill = a.ForceKill,
        }).ToList();

        _settingsStore.Save(_settings);
        OnPropertyChanged(nameof(TrayAutoCleanMenuText));
        RefreshAutoCleanStatus(DateTimeOffset.Now);
    }

    /// <summary>
    /// Runs the same rule evaluation as a tick, over the last 10 cleanups, but only updates the
    /// status text and never triggers a cleanup; a disabled rule clears it.
    /// </summary>
    private void RefreshAutoCleanStatus(DateTimeOffset now)
    {
        if (!_settings.Rule.Enabled)
        {
            AutoCleanStatusText = string.Empty;
            return;
        }

        var cleanupHistory = _historyStore.GetCleanups(limit: 10);
        var status = RuleEvaluator.Evaluate(_settings.Rule, _recentSamplesBuffer, cleanupHistory, now);
        AutoCleanStatusText = status.StatusText ?? string.Empty;
    }

    /// <summary>
    /// Restores state on start from the store: the last hour of system samples into the chart and
    /// rule buffer, and the last 32 minutes of process samples into the per-key histories.
    /// </summary>
    private void PreloadHistoryFromDatabase()
    {
        var now = DateTimeOffset.Now;
        var systemHistory = _historyStore.GetSystemSamples(now.AddHours(-1), now);
        _recentSamplesBuffer.Clear();
        foreach (var snap in systemHistory)
        {
            _recentSamplesBuffer.Add(new MemorySamplePoint(snap.Timestamp, snap.TotalBytes, snap.AvailableBytes, snap.UsedPercent));
            // Ends as the total of the last row read, so leak evaluation and fallback totals have
            // a real value before the first live sample.
            _latestTotalBytes = snap.TotalBytes;
        }

        // Preloaded points are not pruned here; a key's list is trimmed to 35 minutes only when
        // that key next appears in a minute capture.
        var processHistory = _historyStore.GetProcessSamples(now.AddMinutes(-32), now);
        foreach (var snap in processHistory)
        {
            if (!_processMinuteHistory.TryGetValue(snap.Key, out var list))
            {
                list = new List<LeakSamplePoint>();
                _processMinuteHistory[snap.Key] = list;
            }

            list.Add(new LeakSamplePoint(snap.Timestamp, snap.PrivateBytes));
        }

        // Notifications are off, so suspects found in stored history mark rows without raising
        // balloons.
        ReevaluateLeakSuspects(now, allowNotifications: false);
        UpdateLastCleanupBanner(_historyStore.GetLatestCleanup());
        RefreshAutoCleanStatus(now);
    }

    /// <summary>
    /// Hidden mode slows sampling to 5 seconds and drops UI collections; returning to visible
    /// restores 2 seconds, samples at once and refreshes whichever tab is selected.
    /// </summary>
    public void SetWindowVisibilityMode(bool isVisible)
    {
        _isWindowVisible = isVisible;
        _sampleTimer.Interval = isVisible ? TimeSpan.FromSeconds(2) : TimeSpan.FromSeconds(5);

        if (isVisible)
        {
            // Process rows are recaptured only when tab 1 is selected; the other tabs rely on the
            // refresh calls below.
            SampleSystemAndMaybeProcesses(forceProcessRefresh: SelectedTabIndex == 1);
            if (SelectedTabIndex == 2)
            {
                RefreshHistoryTab();
            }
            else if (SelectedTabIndex == 3)
            {
                RefreshBundleCachePreview();
            }
        }
        else
        {
            // The one-hour buffer and process histories are kept; only the bound copies and rows
            // are dropped, and they refill on the next visible sample.
            FilteredProcessGroups.Clear();
            HistoryChartSamples = Array.Empty<MemorySamplePoint>();
            DashboardChartSamples = Array.Empty<MemorySamplePoint>();
            _latestRawProcessGroups = Array.Empty<ProcessGroupSnapshot>();
        }
    }

    /// <summary>
    /// Returns true exactly once across runs: the first call sets and saves the flag, and every
    /// later call returns false.
    /// </summary>
    public bool ConsumeTrayCloseHintNeeded()
    {
        if (_settings.TrayMinimizeHintShown)
        {
            return false;
        }

        _settings.TrayMinimizeHintShown = true;
        _settingsStore.Save(_settings);
        return true;
    }

    /// <summary>
    /// A missing or non-positive host id contributes 0 bytes; the summary is stored and formatted
    /// into both dashboard strings before it is returned.
    /// </summary>
    public SelfMemorySummary RefreshSelfMemoryMetrics()
    {
        var hostProcessBytes = _hostPid is > 0
            ? WindowsMemoryMonitor.GetProcessPrivateBytes(_hostPid.Value)
            : 0;
        var selfProcessBytes = WindowsMemoryMonitor.GetProcessPrivateBytes(Environment.ProcessId);
        var summary = SelfMemoryCalculator.Summarize(hostProcessBytes, selfProcessBytes);
        LatestSelfMemorySummary = summary;
        SelfMemoryDashboardLine = SelfMemoryCalculator.FormatDashboardLine(summary);
        SelfMemoryDashboardDetail = SelfMemoryCalculator.FormatDashboardDetail(summary);
        return summary;
    }

    /// <summary>
    /// Sampling runs first so the rule is evaluated over a buffer that already contains this tick's
    /// snapshot.
    /// </summary>
    private async Task OnSampleTickAsync()
    {
        var latestSnap = SampleSystemAndMaybeProcesses(forceProcessRefresh: false);
        await EvaluateAutoCleanIfNeededAsync(latestSnap);
    }

    /// <summary>
    /// One sampling pass: snapshot and persist, update the one-hour buffer, tray and dashboard,
    /// capture process groups when a new minute starts or the process tab needs refreshing, and run
    /// retention every 10 minutes.
    /// </summary>
    private SystemMemorySnapshot SampleSystemAndMaybeProcesses(bool forceProcessRefresh)
    {
        var snap = _monitor.CaptureSystemSnapshot();
        _latestTotalBytes = snap.TotalBytes;
        if (_persistBackgroundSamples)
        {
            _historyStore.InsertSystemSample(snap);
        }

        _recentSamplesBuffer.Add(new MemorySamplePoint(snap.Timestamp, snap.TotalBytes, snap.AvailableBytes, snap.UsedPercent));
        // Points are appended in time order, so trimming stops at the first point inside the hour;
        // a sample at 12:00:00 drops everything before 11:00:00.
        var oneHourAgo = snap.Timestamp.AddHours(-1);
        while (_recentSamplesBuffer.Count > 0 && _recentSamplesBuffer[0].Timestamp < oneHourAgo)
        {
            _recentSamplesBuffer.RemoveAt(0);
        }

        var trayPct = CapacityFormatter.ComputeTrayBadgeNumber(snap.UsedPercent);
        // Self memory is refreshed on every sample, hidden or not, because the tray tooltip
        // includes it.
        var selfMem = RefreshSelfMemoryMetrics();
        var tooltip = SelfMemoryCalculator.FormatTrayTooltip(snap.UsedPercent, snap.AvailableBytes, selfMem);
        TrayUpdateRequested?.Invoke(trayPct, tooltip);

        // While hidden, none of these texts change; SetWindowVisibilityMode samples immediately on
        // return so stale values are replaced at once.
        if (_isWindowVisible)
        {
            CurrentUsedPercent = snap.UsedPercent;
            UsedAndTotalText = $"{CapacityFormatter.FormatBytes(snap.UsedBytes)} / {CapacityFormatter.FormatBytes(snap.TotalBytes)}";
            AvailableMemoryText = UiText.FormatAvailableMemory(CapacityFormatter.FormatBytes(snap.AvailableBytes));
            // Commit text is only updated when both values were read. Otherwise the previous text,
            // or UiText.MeasuringPlaceholder, is left in place.
            if (snap.CommitBytes is not null && snap.CommitLimitBytes is not null)
            {
                CommitMemoryText = $"{CapacityFormatter.FormatBytes(snap.CommitBytes.Value)} / {CapacityFormatter.FormatBytes(snap.CommitLimitBytes.Value)}";
            }

            // An unread standby value shows the unavailable text, while an unread modified,
            // free-zero or cache value shows "-".
            StandbyMemoryText = snap.StandbyBytes is not null
                ? CapacityFormatter.FormatBytes(snap.StandbyBytes.Value)
                : UiText.UnavailableValue;

            var modifiedText = snap.ModifiedBytes is not null ? CapacityFormatter.FormatBytes(snap.ModifiedBytes.Value) : "-";
            var freeZeroText = snap.FreeZeroBytes is not null ? CapacityFormatter.FormatBytes(snap.FreeZeroBytes.Value) : "-";
            ModifiedMemoryText = UiText.FormatModifiedMemory(modifiedText);
            FreeZeroMemoryText = UiText.FormatFreeZeroMemory(freeZeroText);
            ModifiedAndFreeZeroText = UiText.FormatModifiedAndFreeZero(modifiedText, freeZeroText);

            var cacheText = snap.SystemCacheBytes is not null ? CapacityFormatter.FormatBytes(snap.SystemCacheBytes.Value) : "-";
            // Kernel memory shown is paged plus non-paged pool bytes.
            var kernelText = CapacityFormatter.FormatBytes(snap.KernelPagedBytes + snap.KernelNonPagedBytes);
            SystemCacheValueText = UiText.FormatSystemCacheValue(cacheText);
            KernelValueText = UiText.FormatKernelValue(kernelText);
            CacheAndKernelText = UiText.FormatCacheAndKernel(cacheText, kernelText);
            DashboardChartSamples = _recentSamplesBuffer.ToList();
        }

        // A new minute bucket means the first sample of that minute; samples at 12:00:58 and
        // 12:01:00 differ, so the 12:01:00 sample captures process groups for history.
        var processBucket = RetentionPolicy.FloorToMinuteUnixMs(snap.Timestamp);
        var shouldPersistMinute = processBucket != _lastProcessMinuteBucket;
        // The 1.8-second threshold lets a tick that lands slightly under 2 seconds after the last
        // rebuild still refresh the open process tab.
        var shouldRefreshUi = forceProcessRefresh || (_isWindowVisible && SelectedTabIndex == 1
            && (snap.Timestamp - _lastProcessUiRefresh).TotalSeconds >= 1.8);

        if (shouldPersistMinute || shouldRefreshUi)
        {
            // One capture serves both the minute history and the visible rows.
            var rawGroups = _monitor.CaptureProcessGroups(snap.Timestamp);
            _latestRawProcessGroups = rawGroups;

            if (shouldPersistMinute)
            {
                _lastProcessMinuteBucket = processBucket;
                if (_persistBackgroundSamples)
                {
                    _historyStore.InsertProcessGroupsTop50(snap.Timestamp, rawGroups);
                }

                // Only the first 50 groups in capture order extend the in-memory history, matching
                // the count the store is asked to keep.
                foreach (var g in rawGroups.Take(50))
                {
                    if (!_processMinuteHistory.TryGetValue(g.Key, out var list))
                    {
                        list = new List<LeakSamplePoint>();
                        _processMinuteHistory[g.Key] = list;
                    }

                    list.Add(new LeakSamplePoint(snap.Timestamp, g.PrivateBytes));
                    // Each touched key keeps 35 minutes of points, a little more than the
                    // 30-minute delta window used by the rows.
                    var cutoff = snap.Timestamp.AddMinutes(-35);
                    while (list.Count > 0 && list[0].Timestamp < cutoff)
                    {
                        list.RemoveAt(0);
                    }
                }

                // Leak suspects are re-judged once a minute, right after new points land, with
                // balloons allowed.
                ReevaluateLeakSuspects(snap.Timestamp, allowNotifications: true);
            }

            // A minute capture on another tab refreshes _latestRawProcessGroups but leaves the
            // visible rows as they were.
            if (_isWindowVisible && (SelectedTabIndex == 1 || forceProcessRefresh))
            {
                _lastProcessUiRefresh = snap.Timestamp;
                RebuildFilteredProcessRows();
            }
        }

        // Retention is applied at most every 10 minutes of sample time.
        if ((snap.Timestamp - _lastRetentionRun).TotalMinutes >= 10)
        {
            _lastRetentionRun = snap.Timestamp;
            _historyStore.ApplyRetention(snap.Timestamp);
        }

        return snap;
    }

    /// <summary>
    /// Rebuilds the suspect set from every key's history, evaluated against the current boot time
    /// and total memory; a suspect is marked even when no balloon is allowed.
    /// </summary>
    private void ReevaluateLeakSuspects(DateTimeOffset now, bool allowNotifications)
    {
        _activeLeakSuspectKeys.Clear();
        var bootTime = LeakDetector.GetCurrentBootTime(now);
        foreach (var (key, samples) in _processMinuteHistory)
        {
            var evaluation = LeakDetector.Evaluate(samples, now, bootTime, _latestTotalBytes);
            if (!evaluation.IsSuspect)
            {
                continue;
            }

            _activeLeakSuspectKeys.Add(key);
            // A balloon needs both permission from the caller and the tracker agreeing that this
            // key may be notified now.
            if (!allowNotifications || !_leakTracker.TryMarkNotified(key, now))
            {
                continue;
            }

            // The display name comes from the latest capture; a key absent from it is shown as the
            // key itself.
            var name = _latestRawProcessGroups.FirstOrDefault(g => string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase))?.Name ?? key;
            BalloonRequested?.Invoke(UiText.FormatLeakBalloonTitle(name), UiText.FormatLeakBalloonFromVm(name, CapacityFormatter.FormatBytes(evaluation.DeltaBytes)), true);
        }
    }

    /// <summary>
    /// Evaluates the rule over the buffer as of the snapshot's time, updates the status text, and
    /// starts an automatic cleanup only when the rule triggers and no cleanup of either kind is
    /// running.
    /// </summary>
    private async Task EvaluateAutoCleanIfNeededAsync(SystemMemorySnapshot latestSnap)
    {
        if (!_settings.Rule.Enabled)
        {
            AutoCleanStatusText = string.Empty;
            return;
        }

        var cleanupHistory = _historyStore.GetCleanups(limit: 10);
        var status = RuleEvaluator.Evaluate(_settings.Rule, _recentSamplesBuffer, cleanupHistory, latestSnap.Timestamp);
        AutoCleanStatusText = status.StatusText ?? string.Empty;

        // IsCleaningBusy is set synchronously at the start of RunCleanupInternalAsync, so a manual
        // cleanup in progress also blocks an automatic one.
        if (_isAutoCleaning || IsCleaningBusy || !status.ShouldTrigger)
        {
            return;
        }

        // Reset in finally, so an exception from the cleanup does not leave automatic cleaning
        // blocked for good.
        _isAutoCleaning = true;
        try
        {
            await RunCleanupInternalAsync(CleanupTriggers.Auto, _settings.Rule.Actions);
        }
        finally
        {
            _isAutoCleaning = false;
        }
    }

    /// <summary>
    /// Projects the latest capture into rows with 30-minute growth and safety flags, filters by the
    /// search text, sorts by the chosen index, replaces the bound collection and restores the
    /// selection by key.
    /// </summary>
    private void RebuildFilteredProcessRows()
    {
        var prevSelectedKey = SelectedProcessGroup?.Key;
        var query = ProcessSearchText.Trim();
        var now = DateTimeOffset.Now;
        var cutoff30m = now.AddMinutes(-30);
        var currentPid = Environment.ProcessId;
        var fgPid = WindowsMemoryCleaner.GetForegroundProcessId();

        IEnumerable<ProcessGroupRowViewModel> projected = _latestRawProcessGroups.Select(g =>
        {
            // The delta uses the oldest stored point inside the last 30 minutes and needs it to be
            // at least 45 seconds old; with a 12:00 point of 400 MB and 600 MB now at 12:20, the
            // delta is +200 MB, while a 30-second-old first point gives null.
            long? delta30 = null;
            if (_processMinuteHistory.TryGetValue(g.Key, out var pts))
            {
                var firstInWindow = pts.FirstOrDefault(p => p.Timestamp >= cutoff30m);
                if (firstInWindow is not null
                    && (DateTimeOffset.Now - firstInWindow.Timestamp).TotalSeconds >= 45)
                {
                    delta30 = g.PrivateBytes - firstInWindow.PrivateBytes;
                }
            }

            // A group without pids becomes an empty list so the row's commands can iterate it
            // safely.
            var pids = g.Pids ?? Array.Empty<int>();
            var excluded = ProcessSafetyPolicy.IsExcludedByUser(g.Key, _settings.ExcludedExes);
            // Auto-clean membership compares normalised exe stems, so a configured name and the
            // group key need not be written the same way.
            var autoApp = _settings.AutoCleanApps.Any(a => string.Equals(
                ProcessSafetyPolicy.NormalizeExeStem(a.ExeName),
                ProcessSafetyPolicy.NormalizeExeStem(g.Key),
                StringComparison.OrdinalIgnoreCase));

            // The skip reason takes this process and the current foreground process into account,
            // along with the user's exclusions.
            var skipReason = ProcessSafetyPolicy.GetGroupTrimSkipReason(g.Key, pids, currentPid, fgPid, _settings.ExcludedExes);

            return new ProcessGroupRowViewModel
            {
                Key = g.Key,
                Name = g.Name,
                Count = g.Count,
                WorkingSetBytes = g.WorkingSetBytes,
                PrivateBytes = g.PrivateBytes,
                Delta30MinBytes = delta30,
                IsLeakSuspect = _activeLeakSuspectKeys.Contains(g.Key),
                IsExcluded = excluded,
                IsAutoCleanTarget = autoApp,
                IsProtectedFromClose = ProcessSafetyPolicy.IsNeverCloseProcess(g.Key),
                TrimSkipReason = skipReason,
                SampleExecutablePath = g.SampleExecutablePath,
                Pids = pids,
            };
        });

        // A trimmed, non-empty query matches either the display name or the key, ignoring case; an
        // empty query keeps every row.
        if (!string.IsNullOrEmpty(query))
        {
            projected = projected.Where(r => r.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || r.Key.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // Sort index 1 is working set, 2 is 30-minute growth with unknown deltas last via
        // long.MinValue, 3 is name, 4 is instance count; 0 and any other value sort by private
        // bytes, largest first.
        projected = ProcessSortIndex switch
        {
            1 => projected.OrderByDescending(r => r.WorkingSetBytes),
            2 => projected.OrderByDescending(r => r.Delta30MinBytes ?? long.MinValue),
            3 => projected.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
            4 => projected.OrderByDescending(r => r.Count),
            _ => projected.OrderByDescending(r => r.PrivateBytes),
        };

        // The lazy query runs once here, before the bound collection is cleared and refilled.
        var materialized = projected.ToList();
        FilteredProcessGroups.Clear();
        foreach (var row in materialized)
        {
            FilteredProcessGroups.Add(row);
        }

        // If the previously selected key was filtered out, the selection becomes null.
        if (prevSelectedKey is not null)
        {
            SelectedProcessGroup = FilteredProcessGroups.FirstOrDefault(r => string.Equals(r.Key, prevSelectedKey, StringComparison.OrdinalIgnoreCase));
        }

        // The summary counts every captured group and instance, not just the rows that passed the
        // search filter.
        var instances = _latestRawProcessGroups.Sum(x => x.Count);
        var distinct = _latestRawProcessGroups.Count;
        ProcessSummaryText = UiText.FormatProcessSummary(distinct, instances, _activeLeakSuspectKeys.Count);
    }

    /// <summary>
    /// Reloads the history chart for the chosen span and up to 200 cleanup rows, then updates the
    /// banner from the first cleanup returned and refreshes the rule status.
    /// </summary>
    public void RefreshHistoryTab()
    {
        var now = DateTimeOffset.Now;
        var systemHistory = _historyStore.GetSystemSamples(now - HistoryWindowDuration, now);
        HistoryChartSamples = systemHistory.Select(s => new MemorySamplePoint(s.Timestamp, s.TotalBytes, s.AvailableBytes, s.UsedPercent)).ToList();

        var cleanups = _historyStore.GetCleanups(limit: 200);
        CleanupHistoryRows.Clear();
        foreach (var c in cleanups)
        {
            CleanupHistoryRows.Add(FormatCleanupRow(c, _latestTotalBytes));
        }

        UpdateLastCleanupBanner(cleanups.Count > 0 ? cleanups[0] : null);
        RefreshAutoCleanStatus(now);
    }

    /// <summary>이번 정리에서 윈도우가 스탠바이 목록을 비워 푼 몫. 실패·미처리는 null.</summary>
    private static long? GetPurgedStandbyBytes(CleanupRecord record)
    {
        // A null Extra makes the comparison fail too, so the return below only runs with Extra
        // present; the match with "ok" is exact and case-sensitive.
        if (record.Extra?.PurgeStandbyResult != "ok")
        {
            return null;
        }

        return record.Extra.BeforeStandbyBytes;
    }

    /// <summary>
    /// Builds the banner line and tooltip from one cleanup record, or resets both to the no-cleanup
    /// text when there is none.
    /// </summary>
    private void UpdateLastCleanupBanner(CleanupRecord? record)
    {
        if (record is null)
        {
            LastCleanupSummaryLine = UiText.NoCleanupYetLine;
            LastCleanupSummaryTooltip = UiText.TipCleanupResult;
            return;
        }

        // A record with no stored total falls back to the latest sampled total, so its before and
        // after percentages can still be computed.
        var total = record.TotalBytes > 0 ? record.TotalBytes : _latestTotalBytes;
        var beforePct = SystemMemorySnapshot.ComputeUsedPercent(total, record.BeforeAvailableBytes);
        var afterPct = SystemMemorySnapshot.ComputeUsedPercent(total, record.AfterAvailableBytes);
        var purgedStandby = GetPurgedStandbyBytes(record);
        var movedLine = CapacityFormatter.FormatCleanupSummary(
            record.FreedBytes,
            total,
            beforePct,
            afterPct,
            purgedStandby,
            record.BeforeAvailableBytes,
            record.AvailableAfter90sBytes);
        // Any trigger other than the automatic one, compared ignoring case, is shown as manual.
        var triggerText = string.Equals(record.Trigger, CleanupTriggers.Auto, StringComparison.OrdinalIgnoreCase) ? UiText.TriggerAuto : UiText.TriggerManual;
        LastCleanupSummaryLine = UiText.FormatLastCleanupBanner(record.Timestamp, triggerText, movedLine, record.Targets, record.Failed, record.FailureBreakdown);
        LastCleanupSummaryTooltip = UiText.BuildLastCleanupBannerTooltip(purgedStandby.HasValue, record.AvailableAfter90sBytes.HasValue, record.FailureBreakdown);
    }

    /// <summary>
    /// Static so both the local history and an opened profile can format rows; the time is printed
    /// with the record's own offset in invariant culture.
    /// </summary>
    private static CleanupRowViewModel FormatCleanupRow(CleanupRecord c, long fallbackTotalBytes)
    {
        var total = c.TotalBytes > 0 ? c.TotalBytes : fallbackTotalBytes;
        var beforePct = SystemMemorySnapshot.ComputeUsedPercent(total, c.BeforeAvailableBytes);
        var afterPct = SystemMemorySnapshot.ComputeUsedPercent(total, c.AfterAvailableBytes);
        var purgedStandby = GetPurgedStandbyBytes(c);

        var triggerText = string.Equals(c.Trigger, CleanupTriggers.Auto, StringComparison.OrdinalIgnoreCase) ? UiText.TriggerAuto : UiText.TriggerManual;
        var actionsText = string.Join(", ", c.Actions.Select(TranslateActionName));
        var usedCell = CapacityFormatter.FormatUsagePercent(beforePct);
        var usedAfterCell = CapacityFormatter.FormatUsagePercent(afterPct);
        var availCell = CapacityFormatter.FormatBytes(c.BeforeAvailableBytes);
        var availAfterCell = CapacityFormatter.FormatBytes(c.AfterAvailableBytes);
        var beforeAfterText = UiText.FormatBeforeAfterCell(usedCell, usedAfterCell, availCell, availAfterCell);
        // The freed cell gets an extra suffix from the after-90-second reading when one was
        // recorded.
        var freedText = CapacityFormatter.FormatCleanupDeltaCell(c.FreedBytes, total)
            + CapacityFormatter.FormatAfter90sSuffix(c.BeforeAvailableBytes, c.AvailableAfter90sBytes, total);
        var summaryTooltip = UiText.BuildCleanupSummaryTooltip(purgedStandby.HasValue, c.AvailableAfter90sBytes.HasValue);
        var targetsFailed = UiText.FormatTargetsAndFailed(c.Targets, c.Failed, c.FailureBreakdown, " / ");
        return new CleanupRowViewModel
        {
            TimeText = c.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            TriggerText = triggerText,
            ActionsText = actionsText,
            BeforeAfterText = beforeAfterText,
            FreedText = freedText,
            FreedTooltip = summaryTooltip,
            TargetsFailedText = targetsFailed,
            TargetsFailedTooltip = UiText.BuildFailedReasonsTooltip(c.FailureBreakdown),
        };
    }

    /// <summary>
    /// Exposed publicly so other code shows action codes with the same wording as the history rows.
    /// </summary>
    public static string TranslateActionName(string code) => ProfileDisplayFormatter.TranslateCleanupAction(code);

    /// <summary>
    /// Hides the guide and saves completion, so the guide stays hidden on later starts.
    /// </summary>
    [RelayCommand]
    private void DismissFirstRunGuide()
    {
        ShowFirstRunGuide = false;
        _settings.FirstRunCompleted = true;
        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// Ignored while any cleanup runs; an empty saved action list falls back to trimming working
    /// sets.
    /// </summary>
    [RelayCommand]
    public async Task CleanNowAsync()
    {
        if (IsCleaningBusy)
        {
            return;
        }

        var actions = _settings.Rule.Actions.Count > 0
            ? _settings.Rule.Actions
            : new List<string> { CleanupActionNames.TrimWorkingSets };

        await RunCleanupInternalAsync(CleanupTriggers.Manual, actions);
    }

    /// <summary>
    /// Marks the UI busy, cancels any earlier pending 90-second reading, runs the cleanup, stores
    /// the record, resamples and refreshes history, reports the result, then schedules the new
    /// 90-second reading; the busy state is cleared in finally even if a step throws.
    /// </summary>
    private async Task RunCleanupInternalAsync(string trigger, IReadOnlyList<string> actions)
    {
        IsCleaningBusy = true;
        CleanButtonText = UiText.CleanBusyButton;
        StatusMessage = UiText.StatusCleaningMeasuring;
        CancelPendingAfter90sMeasurement();

        try
        {
            var execution = await _cleaner.ExecuteCleanupDetailedAsync(
                trigger,
                actions,
                _settings.ExcludedExes,
                _settings.AutoCleanApps);

            var record = execution.Record;
            // The row id returned here is what the later after-90-second update targets.
            var cleanupRowId = _historyStore.InsertCleanup(record);
            // Resampling straight after the actions makes the dashboard show post-cleanup memory
            // without waiting for the next tick.
            SampleSystemAndMaybeProcesses(forceProcessRefresh: SelectedTabIndex == 1);
            RefreshHistoryTab();

            var moved = FormatCleanupMovedSummary(record, _latestTotalBytes);
            StatusMessage = UiText.FormatStatusCleanupCompleted(moved, record.Targets, record.Failed, record.FailureBreakdown);
            // Only automatic cleanups raise a balloon; manual ones report through the status line
            // alone.
            if (string.Equals(trigger, CleanupTriggers.Auto, StringComparison.OrdinalIgnoreCase))
            {
                BalloonRequested?.Invoke(UiText.BalloonAutoCleanDoneTitle, moved, false);
            }

            ScheduleAfter90sMeasurement(cleanupRowId, execution.ActionsFinishedAt);
        }
        finally
        {
            IsCleaningBusy = false;
            CleanButtonText = UiText.CleanNowButton;
        }
    }

    /// <summary>
    /// How available memory moved in one cleanup, as the status line and the auto-clean balloon
    /// word it; a record without a total uses <paramref name="fallbackTotalBytes"/>.
    /// </summary>
    public static string FormatCleanupMovedSummary(CleanupRecord record, long fallbackTotalBytes)
    {
        var total = record.TotalBytes > 0 ? record.TotalBytes : fallbackTotalBytes;
        var beforePct = SystemMemorySnapshot.ComputeUsedPercent(total, record.BeforeAvailableBytes);
        var afterPct = SystemMemorySnapshot.ComputeUsedPercent(total, record.AfterAvailableBytes);
        return CapacityFormatter.FormatCleanupSummary(
            record.FreedBytes,
            total,
            beforePct,
            afterPct,
            GetPurgedStandbyBytes(record),
            record.BeforeAvailableBytes,
            record.AvailableAfter90sBytes);
    }

    /// <summary>
    /// Interlocked.Exchange takes the source out of the field, so a given source is cancelled and
    /// disposed by one caller only, even if two calls overlap.
    /// </summary>
    private void CancelPendingAfter90sMeasurement()
    {
        var previous = Interlocked.Exchange(ref _pendingAfter90sCts, null);
        if (previous is null)
        {
            return;
        }

        try
        {
            previous.Cancel();
        }
        catch
        {
            // 이미 Dispose 된 CTS.
        }
        finally
        {
            previous.Dispose();
        }
    }

    /// <summary>
    /// Replaces any earlier pending reading with one on the thread pool that waits until 90 seconds
    /// after the actions finished, takes a snapshot, stores the value against the cleanup row and
    /// asks the UI thread to refresh history.
    /// </summary>
    private void ScheduleAfter90sMeasurement(long cleanupId, DateTimeOffset actionsFinishedAt)
    {
        CancelPendingAfter90sMeasurement();
        var cts = new CancellationTokenSource();
        _pendingAfter90sCts = cts;
        var token = cts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // The delay is measured from when the actions finished, not from now. Time already
                // spent inserting and resampling is subtracted, and an overdue target means no
                // wait. A timer that wakes a few milliseconds early waits again, since the
                // evaluator rejects readings before the target.
                var target = actionsFinishedAt + CleanupAfter90sEvaluator.TargetDelay;
                var wait = target - DateTimeOffset.Now;
                while (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, token);
                    wait = target - DateTimeOffset.Now;
                }

                // A cancellation that lands just as the wait ends still stops the reading before
                // anything is captured.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                var snap = _monitor.CaptureSystemSnapshot();
                // The evaluator may decline the reading, returning null, in which case nothing is
                // written.
                var availableAfter90s = CleanupAfter90sEvaluator.ResolveAvailableAfter90s(
                    actionsFinishedAt,
                    snap.Timestamp,
                    snap.AvailableBytes);
                if (availableAfter90s is null || token.IsCancellationRequested)
                {
                    return;
                }

                _historyStore.UpdateCleanupAfter90s(cleanupId, availableAfter90s);

                // No application or one that is shutting down means the stored value is kept but
                // no UI refresh is queued.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null || dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // History is refreshed through the dispatcher because bound collections must
                // change on the UI thread.
                await dispatcher.InvokeAsync(RefreshHistoryTab, DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
                // 백그라운드 전용 측정.
            }
            catch
            {
                // 백그라운드 전용 측정.
            }
        }, token);
    }

    /// <summary>
    /// Trims the given row or the selection when the row allows it, honouring exclusions, then
    /// recaptures groups and rebuilds rows so the new sizes appear at once.
    /// </summary>
    [RelayCommand]
    private void TrimSelectedProcessGroup(ProcessGroupRowViewModel? row)
    {
        row ??= SelectedProcessGroup;
        if (row is null || !row.CanTrim)
        {
            return;
        }

        var trimResult = _cleaner.TrimSpecificPids(row.Pids, _settings.ExcludedExes);
        _latestRawProcessGroups = _monitor.CaptureProcessGroups();
        RebuildFilteredProcessRows();
        StatusMessage = UiText.FormatSingleTrimDone(row.Name, trimResult.Targets, trimResult.Failed);
    }

    /// <summary>
    /// Asks for confirmation, then closes the row's processes one at a time without force-kill; the
    /// status reports how many of the row's pids closed, and protected rows are refused up front.
    /// </summary>
    [RelayCommand]
    private async Task CloseSelectedProcessGroupAsync(ProcessGroupRowViewModel? row)
    {
        row ??= SelectedProcessGroup;
        if (row is null || row.IsProtectedFromClose)
        {
            return;
        }

        var confirmResult = MessageBox.Show(
            UiText.FormatCloseProcessPrompt(row.Name, row.Count),
            UiText.DialogCloseAppConfirmTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmResult != MessageBoxResult.Yes)
        {
            return;
        }

        var closed = 0;
        foreach (var pid in row.Pids)
        {
            if (await WindowsMemoryCleaner.TryCloseSingleProcessAsync(pid, allowForceKill: false))
            {
                closed++;
            }
        }

        _latestRawProcessGroups = _monitor.CaptureProcessGroups();
        RebuildFilteredProcessRows();
        StatusMessage = UiText.FormatCloseProcessDone(row.Name, closed, row.Pids.Count);
    }

    /// <summary>
    /// Adds or removes the row's exe in the exclusion list; matching by normalised stem finds an
    /// existing entry even if it was stored in another form, and the rows are rebuilt so IsExcluded
    /// updates.
    /// </summary>
    [RelayCommand]
    private void ToggleExcludeProcessGroup(ProcessGroupRowViewModel? row)
    {
        row ??= SelectedProcessGroup;
        if (row is null)
        {
            return;
        }

        var normalized = ProcessSafetyPolicy.NormalizeExeKey(row.Key);
        var existing = ExcludedExes.FirstOrDefault(x => string.Equals(
            ProcessSafetyPolicy.NormalizeExeStem(x),
            ProcessSafetyPolicy.NormalizeExeStem(normalized),
            StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            ExcludedExes.Remove(existing);
            StatusMessage = UiText.FormatExcludedRemoved(row.Name);
        }
        else
        {
            ExcludedExes.Add(normalized);
            StatusMessage = UiText.FormatExcludedAdded(row.Name);
        }

        SaveSettingsFromProperties();
        RebuildFilteredProcessRows();
    }

    /// <summary>
    /// Adds or removes the row's exe as an auto-clean target, refusing protected processes; new
    /// entries use the row's name for display and start without force-kill.
    /// </summary>
    [RelayCommand]
    private void ToggleAutoCleanProcessGroup(ProcessGroupRowViewModel? row)
    {
        row ??= SelectedProcessGroup;
        if (row is null || row.IsProtectedFromClose)
        {
            return;
        }

        var normalized = ProcessSafetyPolicy.NormalizeExeKey(row.Key);
        var existing = AutoCleanApps.FirstOrDefault(x => string.Equals(
            ProcessSafetyPolicy.NormalizeExeStem(x.ExeName),
            ProcessSafetyPolicy.NormalizeExeStem(normalized),
            StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            AutoCleanApps.Remove(existing);
            StatusMessage = UiText.FormatAutoCleanRemoved(row.Name);
        }
        else
        {
            AutoCleanApps.Add(new AutoCleanAppItemViewModel(normalized, row.Name, forceKill: false, SaveSettingsFromProperties));
            StatusMessage = UiText.FormatAutoCleanAdded(row.Name);
        }

        SaveSettingsFromProperties();
        RebuildFilteredProcessRows();
    }

    /// <summary>
    /// Starting clears any earlier recording's samples, takes the first sample at once instead of a
    /// second later, then lets the 1-second timer continue.
    /// </summary>
    [RelayCommand]
    private void StartDetailRecording(ProcessGroupRowViewModel? row)
    {
        row ??= SelectedProcessGroup;
        if (row is null)
        {
            return;
        }

        _detailSystemSamples.Clear();
        _detailProcessSamples.Clear();
        _detailTargetKey = row.Key;
        _detailTargetName = row.Name;
        _detailStartedAt = DateTimeOffset.Now;
        IsDetailRecording = true;
        OnDetailRecordTick();
        _detailTimer.Start();
        StatusMessage = UiText.FormatDetailRecordStarted(row.Name);
    }

    /// <summary>
    /// Each tick captures a system snapshot and enumerates all process groups to pick the target by
    /// key, so a one-hour recording holds about 3600 system samples.
    /// </summary>
    private void OnDetailRecordTick()
    {
        if (!IsDetailRecording || string.IsNullOrEmpty(_detailTargetKey))
        {
            return;
        }

        var sys = _monitor.CaptureSystemSnapshot();
        _detailSystemSamples.Add(sys);

        // The processes are enumerated afresh every second. Ticks where the process is gone add a
        // system sample but no process sample.
        var matching = _monitor.CaptureProcessGroups(sys.Timestamp)
            .FirstOrDefault(g => string.Equals(g.Key, _detailTargetKey, StringComparison.OrdinalIgnoreCase));
        if (matching is not null)
        {
            // The stored sample carries the name captured when recording started, even if the
            // group is later named differently.
            _detailProcessSamples.Add(matching with { Name = _detailTargetName ?? matching.Name });
        }

        var elapsed = sys.Timestamp - _detailStartedAt;
        // Elapsed time is shown as whole minutes plus the seconds part; 125 seconds shows as 2 and
        // 5.
        DetailRecordingStatusText = UiText.FormatDetailRecordProgress(_detailTargetName, (int)elapsed.TotalMinutes, elapsed.Seconds, _detailSystemSamples.Count);

        // At one hour the recording stops itself, which opens the save dialog from the timer tick.
        if (elapsed >= TimeSpan.FromHours(1))
        {
            StopDetailRecording();
        }
    }

    /// <summary>
    /// Stops the timer first so no tick adds samples while saving, then builds a detail profile at
    /// 1-second interval with no cleanups and offers a save dialog.
    /// </summary>
    [RelayCommand]
    private void StopDetailRecording()
    {
        if (!IsDetailRecording)
        {
            return;
        }

        _detailTimer.Stop();
        IsDetailRecording = false;

        var now = DateTimeOffset.Now;
        // A recording without a target key is labelled "unknown" in the profile and file name.
        var targetLabel = _detailTargetKey ?? "unknown";
        var deviceInfo = WindowsMemoryMonitor.GetDeviceAndOsInfo();
        var profile = ProfileSerializer.BuildWindowsProfile(
            deviceModel: deviceInfo.device,
            osDescription: deviceInfo.os,
            totalBytes: _latestTotalBytes,
            createdAt: now,
            intervalSec: 1,
            systemSamples: _detailSystemSamples,
            processSamples: _detailProcessSamples,
            cleanups: Array.Empty<CleanupRecord>(),
            bootTime: LeakDetector.GetCurrentBootTime(now),
            appVersion: MemCleanProfileDocument.CurrentWindowsAppVersion,
            mode: "detail",
            detailTargetKey: targetLabel);

        var suggestedFileName = ProfileSerializer.BuildDetailFileName(targetLabel, now);
        // The suggested name is resolved against the data folder so the dialog proposes a name
        // that does not already exist there.
        var suggestedPath = ProfileSerializer.ResolveNonCollidingFilePath(_dataDirectory, suggestedFileName);
        var suggestedFileNameOnly = Path.GetFileName(suggestedPath);

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = UiText.DialogSaveDetailTitle,
            FileName = suggestedFileNameOnly,
            Filter = UiText.DialogSaveDetailFilter,
            InitialDirectory = _dataDirectory,
        };

        if (saveDialog.ShowDialog() == true)
        {
            // The path written may differ from the one chosen in the dialog; the status line shows
            // the file name actually used.
            var finalPath = ProfileSerializer.EnsureNonCollidingFilePath(saveDialog.FileName);
            ProfileSerializer.SaveJsonToFile(profile, finalPath);
            StatusMessage = UiText.FormatDetailRecordSaved(Path.GetFileName(finalPath));
        }
        else
        {
            // Cancelling the dialog does not discard the recording; it is saved into the data
            // folder under the suggested name, resolved again at save time.
            var autoPath = ProfileSerializer.ResolveNonCollidingFilePath(_dataDirectory, suggestedFileName);
            ProfileSerializer.SaveJsonToFile(profile, autoPath);
            StatusMessage = UiText.FormatDetailRecordAutoSaved(Path.GetFileName(autoPath));
        }
    }

    /// <summary>
    /// Opens Explorer with the group's sample executable selected; nothing happens if there is no
    /// path or the file no longer exists.
    /// </summary>
    [RelayCommand]
    private void OpenProcessFileLocation(ProcessGroupRowViewModel? row)
    {
        row ??= SelectedProcessGroup;
        if (row?.SampleExecutablePath is null || !File.Exists(row.SampleExecutablePath))
        {
            return;
        }

        var psi = new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{row.SampleExecutablePath}\"",
            UseShellExecute = true,
        };
        Process.Start(psi);
    }

    /// <summary>
    /// Shows an open dialog and hands the chosen file to LoadExternalProfileFromPath; cancelling
    /// leaves the current view untouched.
    /// </summary>
    [RelayCommand]
    private void OpenProfileFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = UiText.DialogOpenProfileTitle,
            Filter = UiText.DialogOpenProfileFilter,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        LoadExternalProfileFromPath(dialog.FileName);
    }

    /// <summary>
    /// On failure it shows the error dialog and returns false without touching the profile view; on
    /// success it fills the header, chart, cleanup and process rows, then switches to the history
    /// tab.
    /// </summary>
    public bool LoadExternalProfileFromPath(string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        var loadResult = ProfileSerializer.TryLoadProfileFromFile(filePath);
        if (!loadResult.IsSuccess || loadResult.Document is null)
        {
            ProfileErrorMessage = loadResult.UserErrorMessage ?? UiText.ErrProfileGeneric;
            ProfileErrorDetail = UiText.FormatProfileErrorDetail(fileName);
            ShowProfileErrorDialog = true;
            StatusMessage = ProfileErrorMessage;
            return false;
        }

        var doc = loadResult.Document;
        // Total memory comes from the device entry, else the last sample, else 0; a device total
        // of 0 with a last sample of 8 GiB shows 8 GiB.
        var totalBytes = doc.Device.TotalBytes > 0
            ? doc.Device.TotalBytes
            : doc.Samples.Count > 0 ? doc.Samples[^1].TotalBytes : 0L;
        // Lower-cased once for the ios and android checks and for choosing each process sample's
        // primary memory value.
        var platformLower = doc.Platform?.Trim().ToLowerInvariant() ?? string.Empty;
        var platformLabel = ProfileDisplayFormatter.TranslatePlatform(doc.Platform);
        OpenedProfileFileName = fileName;
        OpenedProfilePlatformText = string.IsNullOrWhiteSpace(doc.Platform) ? platformLabel : $"{platformLabel} ({doc.Platform})";
        OpenedProfileModelText = string.IsNullOrWhiteSpace(doc.Device.Model) ? UiText.UnknownInfo : doc.Device.Model;
        OpenedProfileOsText = string.IsNullOrWhiteSpace(doc.Device.Os) ? UiText.UnknownInfo : doc.Device.Os;
        OpenedProfileTotalMemoryText = totalBytes > 0 ? CapacityFormatter.FormatBytes(totalBytes) : UiText.UnknownInfo;
        var extraSummary = ProfileDisplayFormatter.BuildPlatformExtraSummary(doc);
        // Without platform extras, the meta line shows the sample count and an interval of at
        // least 1 second.
        OpenedProfileExtraSummaryText = string.IsNullOrWhiteSpace(extraSummary)
            ? UiText.FormatProfileMetaBasic(doc.Samples.Count, Math.Max(1, doc.IntervalSec))
            : UiText.FormatProfileMetaWithExtra(doc.Samples.Count, extraSummary);

        var systemSamples = doc.Samples.OrderBy(s => s.Timestamp).ToList();
        OpenedProfileChartSamples = systemSamples
            .Select(s => new MemorySamplePoint(s.Timestamp, s.TotalBytes, s.AvailableBytes, s.UsedPercent))
            .ToList();

        if (systemSamples.Count > 0)
        {
            var firstSampleTime = systemSamples[0].Timestamp;
            var lastSampleTime = systemSamples[^1].Timestamp;
            // The document's range widens the chart only when it encloses the samples; with From
            // 10:00 and the first sample at 10:02 the chart starts at 10:00, with From 10:05 it
            // starts at 10:02.
            var chartFrom = doc.Range.From != default && doc.Range.From <= firstSampleTime
                ? doc.Range.From
                : firstSampleTime;
            var chartTo = doc.Range.To != default && doc.Range.To >= lastSampleTime
                ? doc.Range.To
                : lastSampleTime;
            OpenedProfileChartStart = chartFrom;
            OpenedProfileChartEnd = chartTo;
            var minUsed = systemSamples.Min(s => s.UsedPercent);
            var maxUsed = systemSamples.Max(s => s.UsedPercent);
            var lastUsed = systemSamples[^1].UsedPercent;
            // The end of the title range shows only the time of day, the start the full date and
            // time.
            var rangeTitle = $"{chartFrom:yyyy-MM-dd HH:mm:ss} ~ {chartTo:HH:mm:ss}";
            OpenedProfileChartTitle = UiText.FormatProfileChartTitle(rangeTitle, platformLower == "ios");
            OpenedProfileChartSubtitle = UiText.FormatProfileChartStats(minUsed, maxUsed, lastUsed);
        }
        else
        {
            // With no samples the chart spans the document's range, or its creation time plus one
            // minute when the range is unset.
            OpenedProfileChartStart = doc.Range.From != default ? doc.Range.From : doc.CreatedAt;
            OpenedProfileChartEnd = doc.Range.To != default ? doc.Range.To : doc.CreatedAt.AddMinutes(1);
            OpenedProfileChartTitle = UiText.ProfileChartDefaultTitle;
            OpenedProfileChartSubtitle = UiText.ProfileChartNoSamples;
        }

        OpenedProfileCleanupRows.Clear();
        // A total of 1 stands in when none is known, so the cleanup rows can still be formatted.
        var totalBytesForCleanup = totalBytes > 0 ? totalBytes : 1L;
        foreach (var c in doc.Cleanups.OrderByDescending(x => x.Timestamp))
        {
            var record = new CleanupRecord(c.Timestamp, c.Trigger, c.Actions, c.BeforeAvailableBytes, c.AfterAvailableBytes,
                c.FreedBytes, c.Targets, c.Failed, c.Note, totalBytesForCleanup, c.FailureBreakdown, c.Extra,
                c.AvailableAfter90sBytes, null);
            OpenedProfileCleanupRows.Add(FormatCleanupRow(record, totalBytesForCleanup));
        }

        HasOpenedProfileCleanups = OpenedProfileCleanupRows.Count > 0;
        OpenedProfileCleanupHeaderText = UiText.FormatProfileCleanupHeader(OpenedProfileCleanupRows.Count);

        OpenedProfileProcessRows.Clear();
        foreach (var entry in doc.Processes)
        {
            // Latest and peak use the platform's primary memory value per sample, with missing
            // values counted as 0.
            var orderedSamples = entry.Samples.OrderBy(s => s.Timestamp).ToList();
            var latestPrivate = orderedSamples.Count > 0
                ? orderedSamples[^1].ResolvePrimaryMemoryBytes(platformLower) ?? 0L
                : 0L;
            var peakPrivate = orderedSamples.Count > 0
                ? orderedSamples.Max(s => s.ResolvePrimaryMemoryBytes(platformLower) ?? 0L)
                : 0L;
            var latestWorkingSet = orderedSamples.Count > 0 ? orderedSamples[^1].WorkingSetBytes : null;
            var latestCount = orderedSamples.Count > 0 ? orderedSamples[^1].Count : 0;

            OpenedProfileProcessRows.Add(new OpenedProfileProcessRowViewModel
            {
                Name = string.IsNullOrWhiteSpace(entry.Name) ? entry.Key : entry.Name,
                Key = entry.Key,
                CountText = latestCount > 0 ? UiText.FormatCount(latestCount) : "-",
                PrivateBytesText = CapacityFormatter.FormatBytes(latestPrivate),
                PeakPrivateBytesText = CapacityFormatter.FormatBytes(peakPrivate),
                WorkingSetText = latestWorkingSet is not null ? CapacityFormatter.FormatBytes(latestWorkingSet.Value) : "-",
                SampleCountText = UiText.FormatSampleTimes(orderedSamples.Count),
                StatusText = entry.LeakSuspect ? UiText.StatusLeakSuspect : UiText.StatusNormal,
                LatestPrivateBytes = latestPrivate,
            });
        }

        // Rows are re-added largest latest private bytes first, since the collection is filled in
        // document order.
        var sorted = OpenedProfileProcessRows.OrderByDescending(r => r.LatestPrivateBytes).ToList();
        OpenedProfileProcessRows.Clear();
        foreach (var row in sorted)
        {
            OpenedProfileProcessRows.Add(row);
        }

        HasOpenedProfileProcesses = OpenedProfileProcessRows.Count > 0;
        OpenedProfileProcessHeaderText = UiText.FormatProfileProcessHeader(OpenedProfileProcessRows.Count, platformLower == "android");
        OpenedProfileEmptyProcessHintText = platformLower == "ios"
            ? UiText.ProfileIosEmptyProcessesHint
            : UiText.ProfileGeneralEmptyProcessesHint;

        ShowProfileErrorDialog = false;
        IsViewingExternalProfile = true;
        // Switching to tab 2 also runs the tab hook, which refreshes local history when the tab
        // actually changes.
        SelectedTabIndex = 2;
        StatusMessage = UiText.FormatStatusProfileOpened(fileName);
        return true;
    }

    /// <summary>
    /// Only leaves profile mode; the loaded profile rows stay in their collections until another
    /// profile replaces them.
    /// </summary>
    [RelayCommand]
    public void CloseExternalProfile()
    {
        IsViewingExternalProfile = false;
        StatusMessage = UiText.StatusReturnedToPcHistory;
    }

    [RelayCommand]
    public void DismissProfileErrorDialog()
    {
        ShowProfileErrorDialog = false;
    }

    /// <summary>
    /// Recomputes the preview first so the confirmation uses current figures; with nothing
    /// removable it closes any open confirmation and reports that instead.
    /// </summary>
    [RelayCommand]
    public void RequestCleanOldBundleFolders()
    {
        var preview = RefreshBundleCachePreview();
        if (preview.RemovableFolderCount <= 0)
        {
            ShowBundleCleanConfirmDialog = false;
            StatusMessage = UiText.BundleCacheEmptyPreview;
            return;
        }

        BundleCleanConfirmMessage = UiText.FormatBundleCacheConfirmMessage(
            preview.RemovableFolderCount,
            CapacityFormatter.FormatBytesDecimalMb(preview.TotalRemovableBytes));
        ShowBundleCleanConfirmDialog = true;
    }

    [RelayCommand]
    public void CancelCleanOldBundleFolders()
    {
        ShowBundleCleanConfirmDialog = false;
    }

    /// <summary>
    /// Deletes the old folders, refreshes the preview, and reports how many were deleted, the bytes
    /// freed and how many were skipped as locked.
    /// </summary>
    [RelayCommand]
    public void ConfirmCleanOldBundleFolders()
    {
        ShowBundleCleanConfirmDialog = false;
        var result = BundleCacheCleaner.DeleteOldFolders(_bundleRootDirectory, _activeBundleFolderName);
        RefreshBundleCachePreview();
        StatusMessage = UiText.FormatBundleCacheCleanDone(
            result.DeletedFolderCount,
            CapacityFormatter.FormatBytesDecimalMb(result.FreedBytes),
            result.SkippedLockedCount);
    }

    /// <summary>
    /// Offers a non-colliding default name and exports the current history span as JSON; cancelling
    /// the dialog writes nothing.
    /// </summary>
    [RelayCommand]
    private void ExportJson()
    {
        var now = DateTimeOffset.Now;
        var fileName = Path.GetFileName(ProfileSerializer.ResolveNonCollidingFilePath(_dataDirectory, ProfileSerializer.BuildDefaultFileName("windows", now, "json")));

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = UiText.DialogExportJsonTitle,
            FileName = fileName,
            Filter = UiText.DialogExportJsonFilter,
        };

        if (dialog.ShowDialog() == true)
        {
            var finalPath = ProfileSerializer.EnsureNonCollidingFilePath(dialog.FileName);
            ExportProfileFiles(finalPath, csvPath: null, HistoryWindowDuration);
            StatusMessage = UiText.FormatStatusJsonExported(Path.GetFileName(finalPath));
        }
    }

    /// <summary>
    /// Same as the JSON export but writes only the system samples as CSV.
    /// </summary>
    [RelayCommand]
    private void ExportCsv()
    {
        var now = DateTimeOffset.Now;
        var fileName = Path.GetFileName(ProfileSerializer.ResolveNonCollidingFilePath(_dataDirectory, ProfileSerializer.BuildDefaultFileName("windows", now, "csv")));

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = UiText.DialogExportCsvTitle,
            FileName = fileName,
            Filter = UiText.DialogExportCsvFilter,
        };

        if (dialog.ShowDialog() == true)
        {
            var finalPath = ProfileSerializer.EnsureNonCollidingFilePath(dialog.FileName);
            ExportProfileFiles(jsonPath: null, finalPath, HistoryWindowDuration);
            StatusMessage = UiText.FormatStatusCsvExported(Path.GetFileName(finalPath));
        }
    }

    /// <summary>JSON/CSV 파일을 지정한 경로로 내보낸다 (테스트와 대화상자 흐름 공용).</summary>
    public void ExportProfileFiles(string? jsonPath, string? csvPath, TimeSpan rangeDuration)
    {
        // All three queries share one from and to pair, so samples, process samples and cleanups
        // cover the same span.
        var now = DateTimeOffset.Now;
        var fromTime = now - rangeDuration;
        var samples = _historyStore.GetSystemSamples(fromTime, now);
        var processSamples = _historyStore.GetProcessSamples(fromTime, now);
        var cleanups = _historyStore.GetCleanups(fromTime, now);

        if (!string.IsNullOrWhiteSpace(jsonPath))
        {
            var deviceInfo = WindowsMemoryMonitor.GetDeviceAndOsInfo();
            // The exported total comes from the newest system sample in the span, or the latest
            // sampled total when the span is empty.
            var totalBytes = samples.Count > 0 ? samples[^1].TotalBytes : _latestTotalBytes;
            var intervalSec = EstimateIntervalSeconds(samples);
            var profile = ProfileSerializer.BuildWindowsProfile(
                deviceModel: deviceInfo.device,
                osDescription: deviceInfo.os,
                totalBytes: totalBytes,
                createdAt: now,
                intervalSec: intervalSec,
                systemSamples: samples,
                processSamples: processSamples,
                cleanups: cleanups,
                bootTime: LeakDetector.GetCurrentBootTime(now),
                appVersion: MemCleanProfileDocument.CurrentWindowsAppVersion,
                mode: "full",
                detailTargetKey: null);
            ProfileSerializer.SaveJsonToFile(profile, jsonPath);
        }

        // Either path may be null or blank to skip that format; both are written when both are
        // given.
        if (!string.IsNullOrWhiteSpace(csvPath))
        {
            ProfileSerializer.SaveCsvToFile(samples, csvPath);
        }
    }

    /// <summary>
    /// Takes the median of the last at most 50 gaps between samples, keeping only gaps between 0.5
    /// and 120 seconds, rounds it and returns at least 1; with fewer than 2 samples or no usable
    /// gap it returns 2.
    /// </summary>
    private static int EstimateIntervalSeconds(IReadOnlyList<SystemMemorySnapshot> samples)
    {
        const int fallbackSeconds = 2;
        if (samples.Count < 2)
        {
            return fallbackSeconds;
        }

        var intervals = new List<double>(Math.Min(samples.Count - 1, 50));
        // With 100 samples the loop starts at 50 and reads 50 gaps; with 10 samples it starts at 1
        // and reads 9.
        for (var i = Math.Max(1, samples.Count - 50); i < samples.Count; i++)
        {
            var deltaSeconds = (samples[i].Timestamp - samples[i - 1].Timestamp).TotalSeconds;
            if (deltaSeconds > 0.5 && deltaSeconds < 120)
            {
                intervals.Add(deltaSeconds);
            }
        }

        if (intervals.Count == 0)
        {
            return fallbackSeconds;
        }

        intervals.Sort();
        // With gaps 2.0, 2.1, 1.9 and 300, the 300 is dropped, the sorted list is 1.9, 2.0, 2.1
        // and index 1 gives 2; an even count picks the upper middle value.
        var median = intervals[intervals.Count / 2];
        var rounded = (int)Math.Round(median);
        return Math.Max(1, rounded);
    }

    /// <summary>
    /// Adds the normalised exe unless an equal normalised entry already exists, ignoring case; the
    /// input box is cleared either way.
    /// </summary>
    [RelayCommand]
    private void AddExcludedExe()
    {
        var trimmed = NewExcludedExeText.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return;
        }

        var norm = ProcessSafetyPolicy.NormalizeExeKey(trimmed);
        if (!ExcludedExes.Any(x => string.Equals(x, norm, StringComparison.OrdinalIgnoreCase)))
        {
            ExcludedExes.Add(norm);
            SaveSettingsFromProperties();
            RebuildFilteredProcessRows();
        }

        NewExcludedExeText = string.Empty;
    }

    /// <summary>
    /// Removes the selected exclusion, clears the selection, saves and rebuilds rows so IsExcluded
    /// updates.
    /// </summary>
    [RelayCommand]
    private void RemoveSelectedExcludedExe()
    {
        if (SelectedExcludedExe is null)
        {
            return;
        }

        ExcludedExes.Remove(SelectedExcludedExe);
        SelectedExcludedExe = null;
        SaveSettingsFromProperties();
        RebuildFilteredProcessRows();
    }

    /// <summary>
    /// Protected processes are checked on the raw input before normalising and reported in the
    /// status line; a new entry uses the normalised key as both exe and display name.
    /// </summary>
    [RelayCommand]
    private void AddAutoCleanApp()
    {
        var trimmed = NewAutoCleanExeText.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return;
        }

        if (ProcessSafetyPolicy.IsNeverCloseProcess(trimmed))
        {
            StatusMessage = UiText.FormatProtectedCannotAutoClean(trimmed);
            return;
        }

        var norm = ProcessSafetyPolicy.NormalizeExeKey(trimmed);
        if (!AutoCleanApps.Any(x => string.Equals(x.ExeName, norm, StringComparison.OrdinalIgnoreCase)))
        {
            AutoCleanApps.Add(new AutoCleanAppItemViewModel(norm, norm, forceKill: false, SaveSettingsFromProperties));
            SaveSettingsFromProperties();
            RebuildFilteredProcessRows();
        }

        NewAutoCleanExeText = string.Empty;
    }

    /// <summary>
    /// Removes the selected auto-clean app, clears the selection, saves and rebuilds rows so
    /// IsAutoCleanTarget updates.
    /// </summary>
    [RelayCommand]
    private void RemoveSelectedAutoCleanApp()
    {
        if (SelectedAutoCleanApp is null)
        {
            return;
        }

        AutoCleanApps.Remove(SelectedAutoCleanApp);
        SelectedAutoCleanApp = null;
        SaveSettingsFromProperties();
        RebuildFilteredProcessRows();
    }

    /// <summary>
    /// Relaunches with the same data folder; on success it signals the tray host loop for that
    /// folder to exit and shuts this application down, otherwise it reports the cancellation.
    /// </summary>
    [RelayCommand]
    private void RestartAsAdmin()
    {
        var args = new[] { "--data", _dataDirectory };
        if (WindowsMemoryCleaner.RestartAsAdministrator(args))
        {
            TrayHostLoop.SignalExit(_dataDirectory);

            Application.Current?.Shutdown();
            return;
        }

        StatusMessage = UiText.StatusAdminRestartCancelled;
    }

    /// <summary>
    /// Goes through the property so its change hook saves the new state and refreshes the tray menu
    /// text.
    /// </summary>
    public void ToggleAutoCleanFromTray()
    {
        AutoCleanEnabled = !AutoCleanEnabled;
    }

    /// <summary>
    /// Cancels the pending 90-second reading first, then stops both timers before disposing the
    /// monitor and the history store.
    /// </summary>
    public void Dispose()
    {
        CancelPendingAfter90sMeasurement();
        _sampleTimer.Stop();
        _detailTimer.Stop();
        _monitor.Dispose();
        _historyStore.Dispose();
    }

    /// <summary>
    /// Entering a tab reloads what it shows: tab 1 recaptures process groups, tab 2 reloads
    /// history, tab 3 recomputes the bundle preview.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        if (value == 1)
        {
            _latestRawProcessGroups = _monitor.CaptureProcessGroups();
            RebuildFilteredProcessRows();
        }
        else if (value == 2)
        {
            RefreshHistoryTab();
        }
        else if (value == 3)
        {
            RefreshBundleCachePreview();
        }
    }

    /// <summary>
    /// Each search edit rebuilds rows from the latest capture without recapturing processes.
    /// </summary>
    partial void OnProcessSearchTextChanged(string value)
    {
        RebuildFilteredProcessRows();
    }

    /// <summary>
    /// Re-sorts from the latest capture without recapturing processes.
    /// </summary>
    partial void OnProcessSortIndexChanged(int value)
    {
        RebuildFilteredProcessRows();
    }

    /// <summary>
    /// Index 1 is 7 days, 2 is 30 days, anything else 24 hours; the history tab reloads for the new
    /// span.
    /// </summary>
    partial void OnSelectedHistoryRangeIndexChanged(int value)
    {
        HistoryWindowDuration = value switch
        {
            1 => TimeSpan.FromDays(7),
            2 => TimeSpan.FromDays(30),
            _ => TimeSpan.FromHours(24),
        };
        RefreshHistoryTab();
    }

    /// <summary>
    /// Turning the rule on or off saves at once, which also recomputes the status text.
    /// </summary>
    partial void OnAutoCleanEnabledChanged(bool value)
    {
        SaveSettingsFromProperties();
    }

    /// <summary>
    /// Keeps the computed visibility flag in step with the status text.
    /// </summary>
    partial void OnAutoCleanStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasAutoCleanStatusText));
    }

    /// <summary>
    /// Saved clamped to 50..99, so the stored value may differ from the one typed.
    /// </summary>
    partial void OnRuleUsedPercentAtLeastChanged(int value)
    {
        SaveSettingsFromProperties();
    }

    /// <summary>
    /// Raised before saving so the unit wording follows the value even while settings are being
    /// loaded.
    /// </summary>
    partial void OnRuleForMinutesChanged(int value)
    {
        OnPropertyChanged(nameof(RuleDurationUnitText));
        SaveSettingsFromProperties();
    }

    /// <summary>
    /// Saved clamped to 1..180 minutes.
    /// </summary>
    partial void OnRuleCooldownMinutesChanged(int value)
    {
        SaveSettingsFromProperties();
    }

    /// <summary>
    /// Each action checkbox saves the whole rule, which re-applies the admin and empty-list rules.
    /// </summary>
    partial void OnActionTrimWorkingSetsChanged(bool value)
    {
        SaveSettingsFromProperties();
    }

    /// <summary>
    /// Without elevation this change is saved, but the action is left out of the stored rule.
    /// </summary>
    partial void OnActionPurgeStandbyChanged(bool value)
    {
        SaveSettingsFromProperties();
    }

    /// <summary>
    /// Same admin rule as purge standby applies.
    /// </summary>
    partial void OnActionFlushModifiedChanged(bool value)
    {
        SaveSettingsFromProperties();
    }

    /// <summary>
    /// Saved like the other action checkboxes.
    /// </summary>
    partial void OnActionCloseAppsChanged(bool value)
    {
        SaveSettingsFromProperties();
    }

    /// <summary>
    /// Ignored while loading and when elevated; otherwise it saves settings and then registers or
    /// unregisters startup with this process's path, leaving registration untouched when no path is
    /// known.
    /// </summary>
    partial void OnRunAtWindowsStartupChanged(bool value)
    {
        if (_suppressSettingsSave || IsAdministrator)
        {
            return;
        }

        SaveSettingsFromProperties();
        var exePath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(exePath))
        {
            _startupService.SetEnabled(value, exePath, null);
        }
    }
}
