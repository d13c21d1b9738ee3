/*
 * Picks one data directory per process, computed once by static initializers: either an
 * environment override made absolute, or a LightSnap folder under the user's roaming
 * application-data folder.
 */
using System.IO;

namespace LightSnap;

/// <summary>
/// Resolves LightSnap appdata root. LIGHTSNAP_TEST_DATA_ROOT overrides it.
/// </summary>
internal static class AppDataPaths
{
    private const string TestRootVariable = "LIGHTSNAP_TEST_DATA_ROOT";

    public static bool IsTestRoot { get; } =
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(TestRootVariable));

    public static string Root { get; } = ResolveRoot();

    private static string ResolveRoot()
    {
        var overridePath = Environment.GetEnvironmentVariable(TestRootVariable);
        // Whitespace-only values count as unset, as in IsTestRoot; a relative value resolves
        // against the current directory, e.g. "data" run from C:\work gives C:\work\data.
        if (!string.IsNullOrWhiteSpace(overridePath))
            return Path.GetFullPath(overridePath);

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LightSnap");
    }
}
