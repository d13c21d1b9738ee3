/*
 * Copies each setting field from one AppSettings into another.
 */
using LightSnap.Models;

namespace LightSnap;

public static class AppSettingsCopy
{
    public static void CopyTo(this AppSettings s, AppSettings t)
    {
        // Builds a fresh HotkeyConfig from Key and Modifiers instead of assigning
        // s.ScreenshotHotkey itself to the target.
        t.ScreenshotHotkey = new HotkeyConfig { Key = s.ScreenshotHotkey.Key, Modifiers = s.ScreenshotHotkey.Modifiers };
        t.IncludeCursor = s.IncludeCursor; t.CopyDirectly = s.CopyDirectly;
        t.SaveFormat = s.SaveFormat; t.SavePath = s.SavePath;
        t.AutoStart = s.AutoStart;
        t.TrayLeftAction = s.TrayLeftAction; t.JpegQuality = s.JpegQuality;
    }
}
