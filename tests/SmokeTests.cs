// The project's own self-test (src/StandaloneSmoke.cs), run as `--minecraft-smoke-test` runs it: the built start as a child process.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void SelfTestPassesAndExitsZero()
    {
        // The self-test also writes its screenshots beside the report.
        string folder = Directory.CreateTempSubdirectory("smoke").FullName, report = Path.Combine(folder, "report.json");
        var start = new ProcessStartInfo("dotnet");
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "School.dll"), "--minecraft-smoke-test", "--smoke-report", report })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        Assert.True(process.WaitForExit(300_000), "the self-test did not end");
        using var json = JsonDocument.Parse(File.ReadAllText(report));
        Assert.True(json.RootElement.GetProperty("success").GetBoolean(), json.RootElement.GetProperty("errors").ToString());
        Assert.Equal(0, process.ExitCode);
        Directory.Delete(folder, true);
    }
}
