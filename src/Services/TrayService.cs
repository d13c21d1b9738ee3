using System.Drawing;
using System.Windows.Forms;
using LightSnap.Models;

namespace LightSnap.Services;

/// <summary>
/// The tray icon and its menu. It only raises events; App's handlers do the work on its
/// dispatcher.
/// </summary>
public class TrayService : IDisposable
{
    private NotifyIcon? _icon;
    private ContextMenuStrip? _menu;

    public event Action? CaptureRequested;
    public event Action? OpenMainWindowRequested;
    public event Action? OpenSettingsRequested;
    public event Action? ExitRequested;

    /// <summary>
    /// App hands itself in; the service needs nothing from it beyond its event handlers.
    /// </summary>
    public TrayService(App app) { }

    public void Initialize()
    {
        _menu = new ContextMenuStrip();
        _menu.Items.Add("截图", null, (_, _) => CaptureRequested?.Invoke());
        _menu.Items.Add("设置", null, (_, _) => OpenSettingsRequested?.Invoke());
        _menu.Items.Add("关于 LightSnap", null, (_, _) => OpenMainWindowRequested?.Invoke());
        _menu.Items.Add("退出", null, (_, _) => ExitRequested?.Invoke());

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "LightSnap",
            ContextMenuStrip = _menu,
            Visible = true
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OnLeftClick(); };
    }

    /// <summary>
    /// The left click follows the saved TrayLeftAction, read at the click since the service is
    /// handed no settings. Anything but "Settings" or "MainWindow" starts a capture.
    /// </summary>
    private void OnLeftClick()
    {
        switch (AppSettings.Load().TrayLeftAction)
        {
            case "Settings": OpenSettingsRequested?.Invoke(); break;
            case "MainWindow": OpenMainWindowRequested?.Invoke(); break;
            default: CaptureRequested?.Invoke(); break;
        }
    }

    /// <summary>
    /// App disposes twice on exit, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_icon == null) return;
        _icon.Visible = false;
        _icon.Dispose();
        _icon = null;
        _menu?.Dispose();
        _menu = null;
    }
}
