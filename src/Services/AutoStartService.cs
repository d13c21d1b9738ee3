/*
 * Turns launch-at-login on or off by writing or deleting a LightSnap value under the current
 * user's Run registry key, and reports whether that value exists. The stored command is the quoted
 * path of the running executable, or of the executable named by LIGHTSNAP_BOOTSTRAP_PATH when that
 * path passes checks. SetEnabled never writes the registry under a test data root.
 */
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace LightSnap.Services;

public static class AutoStartService
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LightSnap";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // Only presence counts; the stored path is not compared with the current
                // executable.
                return key?.GetValue(ValueName) != null;
            }
            catch { return false; }
        }
    }

    internal static string ResolveExecutablePath()
    {
        // ProcessPath can be null, in which case the assembly location is used.
        var current = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
        var bootstrap = Environment.GetEnvironmentVariable("LIGHTSNAP_BOOTSTRAP_PATH");
        if (string.IsNullOrWhiteSpace(bootstrap))
            return current;

        // The bootstrap path is used only if it is absolute, exists and ends in .exe in any letter
        // case; e.g. a relative "boot.exe" falls back to the current path.
        if (!Path.IsPathFullyQualified(bootstrap)
            || !File.Exists(bootstrap)
            || !string.Equals(Path.GetExtension(bootstrap), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            return current;
        }

        return bootstrap;
    }

    public static void SetEnabled(bool enable)
    {
        if (AppDataPaths.IsTestRoot)
            return;

        try
        {
            // Opened writable; a missing Run key makes the call a silent no-op.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (key == null) return;
            if (enable)
            {
                var exePath = ResolveExecutablePath();
                // The quotes keep a path containing spaces together as a single command.
                key.SetValue(ValueName, $"\"{exePath}\"");
                LogService.Info($"Auto-start enabled: {exePath}");
            }
            else
            {
                // Passing false makes a missing value no error, so disabling twice is harmless.
                key.DeleteValue(ValueName, false);
                LogService.Info("Auto-start disabled");
            }
        }
        catch (Exception ex)
        {
            LogService.Error("Failed to set auto-start", ex);
        }
    }
}
