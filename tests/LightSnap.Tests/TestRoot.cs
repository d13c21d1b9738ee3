using System.Runtime.CompilerServices;

namespace LightSnap.Tests;

/// <summary>
/// AppDataPaths reads LIGHTSNAP_TEST_DATA_ROOT once per process, so it is set here, before any
/// test touches it: a relative path to a new folder under the temp directory.
/// </summary>
internal static class TestRoot
{
    public static readonly string FullPath = Path.Combine(Path.GetTempPath(), "lightsnap-tests-" + Guid.NewGuid().ToString("N"));

    public static string TodaysLog => Path.Combine(FullPath, "logs", $"LightSnap_{DateTime.Now:yyyyMMdd}.log");

    [ModuleInitializer]
    internal static void SetVariable() =>
        Environment.SetEnvironmentVariable("LIGHTSNAP_TEST_DATA_ROOT", Path.GetRelativePath(Environment.CurrentDirectory, FullPath));
}
