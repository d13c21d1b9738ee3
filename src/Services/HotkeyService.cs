using System.Runtime.InteropServices;
using System.Windows.Interop;
using LightSnap.Models;

namespace LightSnap.Services;

/// <summary>
/// The global screenshot hotkey: RegisterHotKey on the hidden message window, and a hook on its
/// HwndSource that raises HotkeyPressed when WM_HOTKEY arrives for this service's id.
/// </summary>
public class HotkeyService : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private const int WmHotkey = 0x0312;
    private const int HotkeyId = 0x4C53;

    private HotkeyConfig _config;
    private IntPtr _hwnd;
    private HwndSource? _source;
    private bool _disposed;

    public event Action? HotkeyPressed;

    public HotkeyService(HotkeyConfig config) => _config = config;

    public void Initialize(IntPtr hwnd)
    {
        _hwnd = hwnd;
        _source = HwndSource.FromHwnd(hwnd);
        _source?.AddHook(WndProc);
    }

    /// <summary>
    /// False means the key is taken by another program; the failure is logged.
    /// </summary>
    public bool Register()
    {
        var ok = RegisterHotKey(_hwnd, HotkeyId, (uint)_config.Modifiers, (uint)_config.Key);
        if (!ok) LogService.Error($"RegisterHotKey failed for {_config} (Win32 error {Marshal.GetLastWin32Error()})");
        return ok;
    }

    /// <summary>
    /// Swaps the registered key for a new one; Register logs when the new key is taken.
    /// </summary>
    public void Update(HotkeyConfig config)
    {
        UnregisterHotKey(_hwnd, HotkeyId);
        _config = config;
        Register();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            HotkeyPressed?.Invoke();
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// App disposes twice on exit, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        UnregisterHotKey(_hwnd, HotkeyId);
        _source?.RemoveHook(WndProc);
    }
}
