using System.Diagnostics;

namespace PrintingPro.Tests;

public class StartTests
{
    [Fact]
    public void SelfTestStartPassesAllChecks()
    {
        var folder = AppContext.BaseDirectory;
        var results = Path.Combine(folder, "self-test-results.txt");
        // Removes any earlier results file so a stale pass cannot count.
        File.Delete(results);
        using var run = Process.Start(new ProcessStartInfo("mono", "PrintingPro.exe --self-test") { WorkingDirectory = folder, UseShellExecute = false })!;
        // Waits up to 300000 ms (five minutes) for the self-test process to exit.
        Assert.True(run.WaitForExit(300000));
        Assert.Equal(0, run.ExitCode);
        Assert.Equal("ALL CHECKS PASSED", File.ReadAllLines(results).Last());
    }
}
