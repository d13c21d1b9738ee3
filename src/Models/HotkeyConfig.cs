using System.Windows.Forms;

namespace LightSnap.Models;

/// <summary>
/// A global hotkey: the raw virtual-key code and its modifiers. A new one is Ctrl+Alt+A.
/// </summary>
public class HotkeyConfig
{
    public Keys Key { get; set; } = Keys.A;
    public ModifierKeys Modifiers { get; set; } = ModifierKeys.Ctrl | ModifierKeys.Alt;

    /// <summary>
    /// The text shown in the settings box and the startup messages, e.g. "Ctrl+Alt+A": the
    /// modifiers in the order Ctrl, Alt, Shift, Win, then the key's name.
    /// </summary>
    public override string ToString()
    {
        var parts = new List<string>();
        if (Modifiers.HasFlag(ModifierKeys.Ctrl)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(ModifierKeys.Win)) parts.Add("Win");
        parts.Add(Key.ToString());
        return string.Join("+", parts);
    }
}
