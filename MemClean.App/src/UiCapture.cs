using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MemClean.App.Views;

namespace MemClean.App;

/// <summary>
/// <c>--capture-ui DIR</c> (and its <c>-v02</c>…<c>-v06</c> forms): renders each tab of the window,
/// and the sample profile when one is given, to PNG files in DIR, printing each path.
/// </summary>
internal static class UiCapture
{
    private static readonly string[] TabFileNames = ["01-dashboard.png", "02-processes.png", "03-history.png", "04-auto-clean.png"];
    private const string ProfileFileName = "05-profile.png";

    /// <summary>The highest version switch given names the files; plain <c>--capture-ui</c> adds nothing.</summary>
    public static string VersionPrefix(ParsedCliOptions options) =>
        options.CaptureV06Mode ? "v06-"
        : options.CaptureV05Mode ? "v05-"
        : options.CaptureV04Mode ? "v04-"
        : options.CaptureV03Mode ? "v03-"
        : options.CaptureV02Mode ? "v02-"
        : string.Empty;

    public static int Run(ParsedCliOptions options, string[] args)
    {
        CommandLineModes.AttachParentConsole();
        var directory = options.CaptureUiDirectory!;
        Directory.CreateDirectory(directory);
        var prefix = VersionPrefix(options);

        using var viewModel = App.CreateViewModel(options, args, persistBackgroundSamples: false);
        // Shown off screen: a window renders only once it has been laid out for real.
        var window = new MainWindow(viewModel)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000,
            Top = -20000,
            ShowInTaskbar = false,
            ShowActivated = false,
        };
        window.Show();
        try
        {
            for (var tab = 0; tab < TabFileNames.Length; tab++)
            {
                viewModel.SelectedTabIndex = tab;
                SavePng(window, Path.Combine(directory, prefix + TabFileNames[tab]));
            }

            if (App.StartupSamplePath(options) is { } samplePath)
            {
                viewModel.LoadExternalProfileFromPath(samplePath);
                SavePng(window, Path.Combine(directory, prefix + ProfileFileName));
            }
        }
        finally
        {
            window.Close();
        }

        return 0;
    }

    private static void SavePng(Window window, string path)
    {
        // Lets bindings, layout and rendering of the new state run before the picture is taken.
        window.Dispatcher.Invoke(window.UpdateLayout, DispatcherPriority.ContextIdle);
        var content = (FrameworkElement)window.Content;
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(content.ActualWidth),
            (int)Math.Ceiling(content.ActualHeight),
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(content);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }

        Console.WriteLine(path);
    }
}
