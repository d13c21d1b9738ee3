namespace LightSnap.Models;

/// <summary>
/// Hotkey modifiers. The values are the ones RegisterHotKey takes (MOD_ALT, MOD_CONTROL,
/// MOD_SHIFT, MOD_WIN), so HotkeyService passes them on unchanged.
/// </summary>
[Flags]
public enum ModifierKeys
{
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    Win = 8
}
