using System.Windows;
using MemClean.App.ViewModels;

namespace MemClean.App.Views;

/// <summary>The window of the UI worker (and of the capture mode), bound to one MainViewModel.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>Shows the window again from the tray, restored and in front.</summary>
    public void BringForward()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // While minimised the view model samples slower and releases its bound lists.
        _viewModel.SetWindowVisibilityMode(WindowState != WindowState.Minimized);
    }
}
