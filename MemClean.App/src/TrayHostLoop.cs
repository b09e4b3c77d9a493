using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using MemClean.App.ViewModels;
using MemClean.Core;

namespace MemClean.App;

/// <summary>
/// The resident process of a plain start. It keeps a hidden MainViewModel and the tray icon while
/// no UI worker runs, starts the worker (this program with <c>--ui-worker --host-pid</c>) to show
/// the window, and ends when its exit event is set.
/// </summary>
public sealed class TrayHostLoop : IDisposable
{
    private readonly ParsedCliOptions _options;
    private readonly string[] _args;
    private readonly EventWaitHandle _exitEvent;
    private readonly TrayIcon _tray;
    private RegisteredWaitHandle? _exitWait;
    private MainViewModel? _viewModel;
    private Process? _worker;
    private bool _exiting;

    public TrayHostLoop(ParsedCliOptions options, string[] args)
    {
        _options = options;
        _args = args;
        // Auto-reset: a set event releases this host and does not stay set for the next one
        // (the elevated host that RestartAsAdmin starts uses the same name).
        _exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName(options.DataDirectory));
        _tray = new TrayIcon(OpenWindow, Exit);
    }

    /// <summary>A stable hex text of the full data-folder path, case-insensitive as Windows paths are.</summary>
    public static string ComputeDataDirHash(string dataDirectory)
    {
        var normalized = Path.GetFullPath(dataDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..16];
    }

    public static string ExitEventName(string dataDirectory) => $"Local\\MemClean_Exit_{ComputeDataDirHash(dataDirectory)}";

    /// <summary>Asks the host of this data folder to end, when one runs.</summary>
    public static void SignalExit(string dataDirectory)
    {
        if (EventWaitHandle.TryOpenExisting(ExitEventName(dataDirectory), out var exitEvent))
        {
            using (exitEvent)
            {
                exitEvent.Set();
            }
        }
    }

    public void Start()
    {
        var dispatcher = Application.Current.Dispatcher;
        _exitWait = ThreadPool.RegisterWaitForSingleObject(
            _exitEvent, (_, _) => dispatcher.InvokeAsync(Exit), null, Timeout.Infinite, executeOnlyOnce: true);
        AttachViewModel();
        if (!_options.StartMinimized)
        {
            OpenWindow();
        }
    }

    private void AttachViewModel()
    {
        _viewModel = App.CreateViewModel(_options, _args);
        _viewModel.SetWindowVisibilityMode(false);
        _tray.Attach(_viewModel);
    }

    private void OpenWindow()
    {
        var exePath = Environment.ProcessPath;
        if (_worker is not null || string.IsNullOrWhiteSpace(exePath))
        {
            return;
        }

        var startInfo = new ProcessStartInfo(exePath) { UseShellExecute = false };
        foreach (var arg in _args)
        {
            startInfo.ArgumentList.Add(arg);
        }
        startInfo.ArgumentList.Add("--ui-worker");
        startInfo.ArgumentList.Add("--host-pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

        var worker = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        worker.Exited += (_, _) => Application.Current?.Dispatcher.InvokeAsync(OnWorkerExited);
        if (!worker.Start())
        {
            worker.Dispose();
            return;
        }

        // One view model and one tray icon at a time: the worker holds them while it runs.
        _worker = worker;
        _tray.Visible = false;
        _tray.Detach();
        _viewModel?.Dispose();
        _viewModel = null;
    }

    private void OnWorkerExited()
    {
        _worker?.Dispose();
        _worker = null;
        if (_exiting)
        {
            return;
        }

        // Settings and history are read anew, as the worker may have changed them.
        AttachViewModel();
        if (_viewModel!.ConsumeTrayCloseHintNeeded())
        {
            _tray.ShowBalloon(UiText.BalloonTrayMinimizeTitle, UiText.BalloonTrayMinimizeMessage, false);
        }
    }

    private void Exit()
    {
        if (_exiting)
        {
            return;
        }

        _exiting = true;
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        _exitWait?.Unregister(null);
        _tray.Dispose();
        _viewModel?.Dispose();
        _worker?.Dispose();
        _exitEvent.Dispose();
    }
}
