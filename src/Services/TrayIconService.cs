/*
 * Builds a notification-area icon whose context menu and double-click call the caller's queue,
 * dashboard and exit actions. The icon stays hidden until Show is called. Dispose hides it before
 * releasing the menu and the icon.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace BelnoTia.App.Services;

public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _notifyIcon;

    public TrayIconService(Action showQueue, Action showDashboard, Action exitApplication)
    {
        ArgumentNullException.ThrowIfNull(showQueue);
        ArgumentNullException.ThrowIfNull(showDashboard);
        ArgumentNullException.ThrowIfNull(exitApplication);

        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add("Open Queue", null, (_, _) => showQueue());
        contextMenu.Items.Add("Open Dashboard", null, (_, _) => showDashboard());
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Exit", null, (_, _) => exitApplication());

        _notifyIcon = new NotifyIcon
        {
            ContextMenuStrip = contextMenu,
            Icon = LoadApplicationIcon(),
            Text = "BelnoTia"
        };

        // Double-clicking the icon does the same as Open Queue.
        _notifyIcon.DoubleClick += (_, _) => showQueue();
    }

    public void Show() => _notifyIcon.Visible = true;

    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }

    private static System.Drawing.Icon LoadApplicationIcon()
    {
        var resource = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/BelnoTia.ico"))
            ?? throw new InvalidOperationException("The BelnoTia tray icon resource could not be loaded.");

        using (resource.Stream)
        using (var icon = new System.Drawing.Icon(resource.Stream))
        {
            // A clone is returned so the icon does not depend on the resource stream and the first
            // icon, both disposed when this block ends.
            return (System.Drawing.Icon)icon.Clone();
        }
    }
}
