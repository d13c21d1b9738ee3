namespace LightSnap.Tests;

public class AppDataTests
{
    [Fact]
    public void RelativeTestRootBecomesTheFullDataRoot()
    {
        // Guards that the run really supplies a relative root, so the next asserts prove it was
        // expanded to a full path.
        Assert.False(Path.IsPathRooted(Environment.GetEnvironmentVariable("LIGHTSNAP_TEST_DATA_ROOT")));
        Assert.True(AppDataPaths.IsTestRoot);
        Assert.Equal(TestRoot.FullPath, AppDataPaths.Root);
    }

    [Fact]
    public void LogEntriesLandInTodaysFileWithLevelCallerAndException()
    {
        // A fresh marker keeps lines from earlier runs or other tests sharing today's log from
        // matching.
        var marker = Guid.NewGuid().ToString("N");
        LogService.Info($"info {marker}");
        LogService.Error($"plain {marker}");
        LogService.Error($"failed {marker}", new InvalidOperationException("disk full"));

        var lines = File.ReadAllLines(TestRoot.TodaysLog);
        var caller = nameof(LogEntriesLandInTodaysFileWithLevelCallerAndException);
        // Only error lines carry the caller's name.
        Assert.Contains(lines, l => l.EndsWith($" [INFO] info {marker}"));
        Assert.Contains(lines, l => l.EndsWith($" [ERROR] [{caller}] plain {marker}"));
        Assert.Contains(lines, l => l.EndsWith($" [ERROR] [{caller}] failed {marker} | Exception: InvalidOperationException: disk full"));
    }
}
