using System.IO;
using System.Text.Json;

namespace LightSnap.Models;

/// <summary>
/// User settings, kept as settings.json under the app-data root. `new()` gives the defaults.
/// </summary>
public class AppSettings
{
    public HotkeyConfig ScreenshotHotkey { get; set; } = new();
    public bool IncludeCursor { get; set; }
    public bool CopyDirectly { get; set; }
    /// <summary>"PNG" or "JPG".</summary>
    public string SaveFormat { get; set; } = "PNG";
    public string SavePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "LightSnap");
    public bool AutoStart { get; set; }
    /// <summary>What a left click on the tray icon does: "Capture", "Settings" or "MainWindow".</summary>
    public string TrayLeftAction { get; set; } = "Capture";
    /// <summary>JPEG encoder quality.</summary>
    public int JpegQuality { get; set; } = 90;

    private static string FilePath => Path.Combine(AppDataPaths.Root, "settings.json");

    /// <summary>
    /// A missing file gives the defaults; an unreadable one is logged and gives the defaults too,
    /// so a broken file never stops the tray from starting.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex)
        {
            LogService.Error("Failed to load settings", ex);
        }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDataPaths.Root);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
