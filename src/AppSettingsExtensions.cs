using LightSnap.Models;

namespace LightSnap;

/// <summary>
/// Extension methods for AppSettings — lives in LightSnap namespace
/// so SettingsWindow (in LightSnap namespace) can call .CopyFrom() directly.
/// </summary>
public static class AppSettingsExtensions
{
    /// <summary>
    /// Copies all editable settings from source onto this instance.
    /// </summary>
    public static void CopyFrom(this AppSettings target, AppSettings source)
    {
        // Every editable setting is copied field by field; a new property added to AppSettings
        // must also be added here, or the copy will silently keep its old value.
        target.ScreenshotHotkey = source.ScreenshotHotkey;
        target.IncludeCursor = source.IncludeCursor;
        target.CopyDirectly = source.CopyDirectly;
        target.SaveFormat = source.SaveFormat;
        target.SavePath = source.SavePath;
        target.AutoStart = source.AutoStart;
        target.TrayLeftAction = source.TrayLeftAction;
        target.JpegQuality = source.JpegQuality;
    }
}
