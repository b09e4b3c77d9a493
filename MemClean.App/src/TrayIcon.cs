/*
 * Draws and drives the tray icon for one MainViewModel at a time. The constructor builds the menu
 * and the NotifyIcon, taking the open and exit actions from its owner. Attach subscribes to the
 * view model's tray and balloon events, and Detach removes them, so a view model that is handed
 * over stops feeding this icon. UpdateBadge changes the tooltip on every event but redraws the
 * badge only when its number changes, disposing the icon it replaces. The menu's text and enabled
 * state are set again each time the menu opens and after a clean started from the tray.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MemClean.App.ViewModels;
using MemClean.Core;

namespace MemClean.App;

/// <summary>
/// The tray icon of whichever process holds the view model (the host or the UI worker): a badge
/// with the usage number, the tooltip, balloons, and the menu (open, clean now, auto-clean, exit).
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>The longest tooltip the shell's NOTIFYICONDATA keeps.</summary>
    private const int MaxTooltipLength = 127;
    /// <summary>
    /// Width and height, in pixels, of the badge bitmap.
    /// </summary>
    private const int BadgeSize = 32;

    private readonly NotifyIcon _notifyIcon;
    private readonly ToolStripMenuItem _cleanItem;
    private readonly ToolStripMenuItem _autoCleanItem;
    private MainViewModel? _viewModel;
    private Icon? _badgeIcon;
    /// <summary>
    /// Starts at -1, so the first UpdateBadge with any non-negative number draws a badge.
    /// </summary>
    private int _badgeNumber = -1;

    public TrayIcon(Action open, Action exit)
    {
        // CleanNowAsync itself returns at once when no view model is attached or a clean is
        // already running.
        _cleanItem = new ToolStripMenuItem(UiText.CleanNowButton, null, async (_, _) => await CleanNowAsync());
        // With no view model attached, the toggle does nothing.
        _autoCleanItem = new ToolStripMenuItem(UiText.TrayMenuToggleDefault, null, (_, _) => _viewModel?.ToggleAutoCleanFromTray());
        var menu = new ContextMenuStrip();
        menu.Items.Add(UiText.TrayMenuOpen, null, (_, _) => open());
        menu.Items.Add(_cleanItem);
        menu.Items.Add(_autoCleanItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(UiText.TrayMenuExit, null, (_, _) => exit());
        // Refreshing on Opening lets the menu show the busy state and auto-clean text as they are
        // when it is opened.
        menu.Opening += (_, _) => RefreshMenu();

        // No Icon is set here; the first badge is drawn by Attach.
        _notifyIcon = new NotifyIcon { ContextMenuStrip = menu, Text = UiText.TrayStatusMeasuring };
        _notifyIcon.DoubleClick += (_, _) => open();
    }

    public bool Visible
    {
        get => _notifyIcon.Visible;
        set => _notifyIcon.Visible = value;
    }

    /// <summary>Wires the icon to a view model's tray events and shows it.</summary>
    public void Attach(MainViewModel viewModel)
    {
        // Detaching first keeps a second Attach from leaving handlers on the previous view model.
        Detach();
        _viewModel = viewModel;
        viewModel.TrayUpdateRequested += UpdateBadge;
        viewModel.BalloonRequested += ShowBalloon;
        // The badge is drawn from the current percentage right away, with the measuring tooltip
        // until the view model raises its first update.
        UpdateBadge(CapacityFormatter.ComputeTrayBadgeNumber(viewModel.CurrentUsedPercent), UiText.TrayStatusMeasuring);
        Visible = true;
    }

    public void Detach()
    {
        // Detaching when nothing is attached, such as a second call, is a no-op.
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.TrayUpdateRequested -= UpdateBadge;
        _viewModel.BalloonRequested -= ShowBalloon;
        _viewModel = null;
    }

    /// <summary>
    /// The balloon is asked to show for 5000 milliseconds.
    /// </summary>
    public void ShowBalloon(string title, string text, bool isWarning)
        => _notifyIcon.ShowBalloonTip(5000, title, text, isWarning ? ToolTipIcon.Warning : ToolTipIcon.Info);

    private void UpdateBadge(int usedPercent, string tooltip)
    {
        // Example: a 200-character tooltip is cut to its first 127 characters.
        _notifyIcon.Text = tooltip.Length > MaxTooltipLength ? tooltip[..MaxTooltipLength] : tooltip;
        // For an unchanged number only the tooltip is updated and the current icon is kept.
        if (usedPercent == _badgeNumber)
        {
            return;
        }

        _badgeNumber = usedPercent;
        var previous = _badgeIcon;
        _badgeIcon = DrawBadge(usedPercent);
        // The new icon is assigned before the old one is disposed, so the NotifyIcon never holds a
        // disposed icon.
        _notifyIcon.Icon = _badgeIcon;
        previous?.Dispose();
    }

    private void RefreshMenu()
    {
        var busy = _viewModel?.IsCleaningBusy ?? false;
        _cleanItem.Text = busy ? UiText.TrayMenuCleaning : UiText.CleanNowButton;
        // With no view model the item is disabled even though busy reads false.
        _cleanItem.Enabled = _viewModel is not null && !busy;
        _autoCleanItem.Text = _viewModel?.TrayAutoCleanMenuText ?? UiText.TrayMenuToggleDefault;
    }

    private async Task CleanNowAsync()
    {
        var viewModel = _viewModel;
        if (viewModel is null || viewModel.IsCleaningBusy)
        {
            return;
        }

        // Disabling the item before the await keeps a second click from starting another clean.
        _cleanItem.Text = UiText.TrayMenuCleaning;
        _cleanItem.Enabled = false;
        try
        {
            await viewModel.CleanNowAsync();
            // The balloon shows the view model's status message after the clean; if the clean
            // throws, no balloon is shown and the finally block still restores the menu.
            ShowBalloon(UiText.BalloonManualCleanDoneTitle, viewModel.StatusMessage, false);
        }
        finally
        {
            RefreshMenu();
        }
    }

    /// <summary>A round badge with the number, coloured as the dashboard gauge (75% amber, 85% red).</summary>
    private static Icon DrawBadge(int usedPercent)
    {
        using var bitmap = new Bitmap(BadgeSize, BadgeSize);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // Example: 74 gives teal, 75 to 84 give amber, and 85 or more give red.
            var color = usedPercent >= 85 ? Color.FromArgb(0xDC, 0x26, 0x26)
                : usedPercent >= 75 ? Color.FromArgb(0xD9, 0x77, 0x06)
                : Color.FromArgb(0x0D, 0x94, 0x88);
            using var background = new SolidBrush(color);
            // Drawing to size minus one keeps the ellipse's right and bottom edges inside the
            // bitmap.
            graphics.FillEllipse(background, 0, 0, BadgeSize - 1, BadgeSize - 1);
            using var font = new Font("Segoe UI", 17, FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString(usedPercent.ToString(CultureInfo.InvariantCulture), font, Brushes.White, new RectangleF(0, 0, BadgeSize, BadgeSize), format);
        }

        // GetHicon creates a native icon handle that must be released with DestroyIcon.
        var handle = bitmap.GetHicon();
        try
        {
            // Clone copies the icon into one that owns its handle, so the GDI handle can go.
            using var borrowed = Icon.FromHandle(handle);
            return (Icon)borrowed.Clone();
        }
        finally
        {
            // The handle is destroyed in finally, whether or not the clone succeeded.
            DestroyIcon(handle);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    public void Dispose()
    {
        // Detaching first stops view model events from reaching an icon that is being disposed.
        Detach();
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
        _badgeIcon?.Dispose();
    }
}
