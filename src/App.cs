/*
 * Runs a tray-resident screenshot tool. Startup loads settings, creates the tray icon, then a
 * hidden window whose handle receives the global hotkey, and routes tray and hotkey events to
 * handlers. Those handlers open the capture, About or settings windows on the UI thread. All
 * handlers share `_settings`. Confirming the settings dialog replaces it and re-applies the hotkey
 * and auto-start. The process ends only through an explicit Shutdown, such as the tray exit.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using LightSnap.Models;
using LightSnap.Services;

namespace LightSnap;

public partial class App : Application
{
    private TrayService? _trayService;
    private HotkeyService? _hotkeyService;
    /// <summary>
    /// Declared non-null with `null!` because OnStartup assigns it before any tray or hotkey
    /// handler is wired.
    /// </summary>
    private AppSettings _settings = null!;
    private Window? _messageWindow;
    /// <summary>
    /// Set before the capture window is built and cleared when it closes or fails to open, so
    /// repeated hotkey presses don't stack capture windows.
    /// </summary>
    private volatile bool _capturing;

    // ── Startup ───────────────────────────────────────────────────────────

    protected override void OnStartup(StartupEventArgs e)
    {
        // 运行时探针模式：运行后立即退出
        if (e.Args.Contains("--lightsnap-runtime-probe"))
        {
            // The probe argument exits with code 0 before base startup, logging or settings
            // loading happen.
            Shutdown(0);
            return;
        }

        base.OnStartup(e);

        // 崩溃保护：记录所有未处理异常
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            // ExceptionObject is typed as object, so a non-Exception value gives null and the log
            // line prints empty name and message.
            var ex = args.ExceptionObject as Exception;
            LogService.Error($"UNHANDLED CRASH: {ex?.GetType().Name}: {ex?.Message}\n{ex?.StackTrace}");
        };
        DispatcherUnhandledException += (s, args) =>
        {
            LogService.Error($"WPF Unhandled: {args.Exception.GetType().Name}: {args.Exception.Message}\n{args.Exception.StackTrace}");
            // Marking the exception handled keeps the process, tray icon and hotkey alive instead
            // of terminating.
            args.Handled = true;
        };

        LogService.Info("LightSnap starting...");
        _settings = AppSettings.Load();

        // Ensure save directory exists
        try { Directory.CreateDirectory(_settings.SavePath); }
        catch { /* ignore */ }

        // 测试环境不写注册表
        if (!AppDataPaths.IsTestRoot)
        {
            // Registry auto-start is applied only outside the test data root.
            AutoStartService.SetEnabled(_settings.AutoStart);
        }

        // 托盘优先初始化：用户需要先有可交互入口。
        // 在 WPF message window 之前创建 NotifyIcon，避免启动竞态导致托盘消失。
        _trayService = new TrayService(this);

        // Wire tray events BEFORE popup (so menu is ready)
        _trayService.CaptureRequested += OnCaptureRequested;
        // Handlers are attached before Initialize, so menu actions work as soon as the icon
        // appears.
        _trayService.OpenMainWindowRequested += OnOpenMainWindow;
        _trayService.OpenSettingsRequested += OnOpenSettings;
        _trayService.ExitRequested += OnExit;

        // 创建托盘图标（必须最先执行，保证托盘区域立即显示图标）
        _trayService.Initialize();

        // ── WPF message window 延后创建，确保托盘不因竞态而注销 ──────────
        _messageWindow = new Window
        {
            Width = 1, Height = 1,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            Top = -100, Left = -100,
        };
        // The window is 1×1, transparent and off-screen at (-100,-100); it is shown so it gets a
        // native handle, since WindowInteropHelper.Handle is zero before that.
        _messageWindow.Show();

        // App 使用 OnExplicitShutdown 关闭模式：截图窗口关闭不退出进程，托盘和全局热键保持可用。
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Init hotkey AFTER the message window exists, so both Initialize and Register can succeed.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(_messageWindow).Handle;
        // Setting OnExplicitShutdown above keeps the app running when windows close; the hotkey
        // service gets the message window handle next.
        _hotkeyService = new HotkeyService(_settings.ScreenshotHotkey);
        _hotkeyService.Initialize(hwnd);

        // 如果默认快捷键注册失败，提示用户
        if (!_hotkeyService.Register())
        {
            LogService.Error("Hotkey may conflict with another application");
            // On registration failure a Yes/No warning is shown; Yes opens the settings dialog so
            // the user can pick another hotkey.
            Dispatcher.Invoke(() =>
            {
                var result = MessageBox.Show(
                    $"快捷键 {_settings.ScreenshotHotkey} 注册失败，可能与其他程序冲突。\n\n" +
                    "是否立即打开设置修改快捷键？",
                    "LightSnap — 快捷键冲突",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                    OnOpenSettings();
            });
        }

        // Wire hotkey AFTER all services are ready
        _hotkeyService.HotkeyPressed += OnCaptureRequested;

        LogService.Info($"LightSnap started. Hotkey: {_settings.ScreenshotHotkey}");
    }

    private void OnCaptureRequested()
    {
        // Returns immediately while a capture window is already open.
        if (_capturing) return;
        _capturing = true;
        Dispatcher.Invoke(() =>
        {
            try
            {
                var win = new ScreenshotWindow(_settings!);
                // Closing the capture window, however it ends, re-enables capture.
                win.Closed += (s, e) => _capturing = false;
                win.Show();
            }
            catch (Exception ex)
            {
                // Cleared here too, or a failed construction would block every later capture.
                _capturing = false;
                LogService.Error("Failed to start screenshot", ex);
            }
        });
    }

    private void OnOpenMainWindow()
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                var main = new MainWindow(_settings, newSettings =>
                {
                    // This callback re-applies hotkey and auto-start but neither saves nor
                    // replaces `_settings`.
                    _hotkeyService?.Update(newSettings.ScreenshotHotkey);
                    AutoStartService.SetEnabled(newSettings.AutoStart);
                });
                main.Show();
                main.Activate();
            }
            catch (Exception ex) { LogService.Error("Failed to open main window", ex); }
        });
    }

    private void OnOpenSettings()
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                var win = new SettingsWindow(_settings);
                // Only a true dialog result applies changes; cancelling leaves `_settings` as it
                // was.
                if (win.ShowDialog() == true)
                {
                    // Replacing the shared instance means later capture windows receive the edited
                    // settings.
                    _settings = win.Settings;
                    _settings.Save();
                    _hotkeyService?.Update(_settings.ScreenshotHotkey);
                    AutoStartService.SetEnabled(_settings.AutoStart);
                }
            }
            catch (Exception ex) { LogService.Error("Failed to open settings", ex); }
        });
    }

    private void OnExit()
    {
        LogService.Info("LightSnap shutting down...");
        // Releases the hotkey and tray icon, then Shutdown raises the OnExit override below, which
        // disposes them again.
        _hotkeyService?.Dispose();
        _trayService?.Dispose();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Also covers shutdown paths that bypass the tray exit handler.
        _hotkeyService?.Dispose();
        _trayService?.Dispose();
        base.OnExit(e);
    }
}
