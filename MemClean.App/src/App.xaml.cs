using System.Windows;
using MemClean.App.ViewModels;
using MemClean.App.Views;

namespace MemClean.App;

/// <summary>
/// Picks the mode from the command line: one-shot console modes, the PNG capture, the UI worker
/// (<c>--ui-worker</c>), or, on a plain start, the resident tray host.
/// </summary>
public partial class App : Application
{
    private TrayHostLoop? _host;
    private MainViewModel? _workerViewModel;
    private TrayIcon? _workerTray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var options = ParsedCliOptions.Parse(e.Args);

        if (CommandLineModes.HasOneShotMode(options))
        {
            Shutdown(CommandLineModes.Run(options, e.Args));
            return;
        }

        if (options.CaptureUiDirectory is not null)
        {
            Shutdown(UiCapture.Run(options, e.Args));
            return;
        }

        if (options.IsUiWorker)
        {
            StartWorker(options, e.Args);
            return;
        }

        _host = new TrayHostLoop(options, e.Args);
        _host.Start();
    }

    /// <summary>A view model with the data folder and the bundle switches of this command line.</summary>
    internal static MainViewModel CreateViewModel(ParsedCliOptions options, string[] args, bool persistBackgroundSamples = true)
        => new(
            options.DataDirectory,
            args,
            persistBackgroundSamples: persistBackgroundSamples,
            customBundleRootDirectory: options.BundlePreviewRoot,
            customActiveBundleFolderName: options.ActiveBundleName);

    /// <summary>The profile that <c>--android-sample</c> or <c>--ios-sample</c> opens at start; Android wins.</summary>
    internal static string? StartupSamplePath(ParsedCliOptions options) => options.AndroidSamplePath ?? options.IosSamplePath;

    private void StartWorker(ParsedCliOptions options, string[] args)
    {
        var viewModel = CreateViewModel(options, args);
        var window = new MainWindow(viewModel);
        _workerViewModel = viewModel;
        _workerTray = new TrayIcon(window.BringForward, () =>
        {
            // The worker's exit ends the host too.
            TrayHostLoop.SignalExit(options.DataDirectory);
            Shutdown();
        });
        _workerTray.Attach(viewModel);
        window.Closed += (_, _) => Shutdown();
        window.Show();

        if (StartupSamplePath(options) is { } samplePath)
        {
            viewModel.LoadExternalProfileFromPath(samplePath);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _workerTray?.Dispose();
        _workerViewModel?.Dispose();
        _host?.Dispose();
        base.OnExit(e);
    }
}
