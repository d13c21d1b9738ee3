using LightSnap.Services;

namespace LightSnap.Tests;

public class AutoStartServiceTests
{
    private const string BootstrapVariable = "LIGHTSNAP_BOOTSTRAP_PATH";
    private static readonly string Folder = Path.Combine(TestRoot.FullPath, "bootstrap");

    private static string MakeFile(string name)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, name);
        File.WriteAllText(path, "");
        return path;
    }

    private static string ResolveWith(string? bootstrap)
    {
        // Cleared in finally so later tests never inherit a bootstrap path, even when resolution
        // throws.
        Environment.SetEnvironmentVariable(BootstrapVariable, bootstrap);
        try { return AutoStartService.ResolveExecutablePath(); }
        finally { Environment.SetEnvironmentVariable(BootstrapVariable, null); }
    }

    [Fact]
    public void ExistingFullyQualifiedExeIsTaken()
    {
        var exe = MakeFile("LightSnap.exe");
        Assert.Equal(exe, ResolveWith(exe));
    }

    [Theory]
    [InlineData("unset")]
    [InlineData("relative")]
    [InlineData("missing")]
    [InlineData("not an exe")]
    public void AnyOtherBootstrapFallsBackToTheProcessPath(string kind)
    {
        var exe = MakeFile("LightSnap.exe");
        // The relative and .dll cases name files that exist, so the fallback comes from the path
        // form or extension alone.
        var bootstrap = kind switch
        {
            "unset" => null,
            "relative" => Path.GetRelativePath(Environment.CurrentDirectory, exe),
            "missing" => Path.Combine(Folder, "Missing.exe"),
            _ => MakeFile("LightSnap.dll"),
        };
        Assert.Equal(Environment.ProcessPath, ResolveWith(bootstrap));
    }

    [Fact]
    public void SetEnabledLeavesTheRegistryAloneUnderATestRoot()
    {
        // Both directions run, so neither enabling nor disabling may reach the registry.
        AutoStartService.SetEnabled(true);
        AutoStartService.SetEnabled(false);

        // Touching the registry logs either way: the change on Windows, the failure elsewhere.
        var log = File.Exists(TestRoot.TodaysLog) ? File.ReadAllText(TestRoot.TodaysLog) : "";
        Assert.DoesNotContain("auto-start", log, StringComparison.OrdinalIgnoreCase);
    }
}
