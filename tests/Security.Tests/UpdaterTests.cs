/*
 * Runs the built Updater as a child process on folders the test lays out. Updater must copy
 * Versions/<version>/Files over the app folder, run the support script, restart the app, and
 * refuse a version that leaves Versions. setup.bat and App.exe are written as scripts that leave
 * marker files, so each run shows as a file appearing.
 */
using System.Diagnostics;
using Xunit;

namespace Security.Tests;

// Runs the built Updater with a new temporary folder as its current folder: ProgramFiles is ""
// on Linux, so "<AppName>/Versions/..." resolves under that folder.
public class UpdaterTests
{
    private readonly string work = Directory.CreateTempSubdirectory("updater").FullName;

    private string RunUpdater(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Updater.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Output is read while the process runs, so a full pipe can't stall the updater before it
        // exits.
        var output = process.StandardOutput.ReadToEndAsync();
        // An updater that hangs is ended, so that the test fails instead of waiting for ever.
        if (!process.WaitForExit(30000)) process.Kill(true);
        return output.Result;
    }

    private void WriteScript(string path, string marker) =>
        TestSupport.WriteScript(path, $"echo ran > \"{Path.Combine(work, marker)}\"");

    private void WriteFile(string relativePath, string content)
    {
        string path = Path.Combine(work, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    [Fact]
    public void Update_CopiesVersionFiles_RunsSupportBatch_AndRestartsTheApp()
    {
        WriteFile("App/a.txt", "old");
        WriteFile("App/Versions/2.0/Files/a.txt", "new");
        WriteFile("App/Versions/2.0/Files/sub/b.txt", "b");
        WriteScript(Path.Combine(work, "App/Versions/2.0/UpdateSupport/setup.bat"), "support.marker");
        WriteScript(Path.Combine(work, "App/App.exe"), "restart.marker");

        RunUpdater("App", "2.0", "setup.bat");

        Assert.Equal("new", File.ReadAllText(Path.Combine(work, "App/a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(work, "App/sub/b.txt")));
        Assert.True(File.Exists(Path.Combine(work, "support.marker")));
        // The restart marker is waited for, while the support marker is checked as soon as the run
        // returns.
        Assert.True(TestSupport.WaitForFile(Path.Combine(work, "restart.marker")));
    }

    [Fact]
    public void Update_RestartsTheApp_AfterASupportBatchThatWritesMuchToStandardError()
    {
        WriteFile("App/Versions/2.0/Files/a.txt", "new");
        // The support script writes 50000 lines to standard error, and the test passes only if the
        // updater still goes on to restart the app.
        TestSupport.WriteScript(Path.Combine(work, "App/Versions/2.0/UpdateSupport/setup.bat"), "yes error | head -n 50000 >&2");
        WriteScript(Path.Combine(work, "App/App.exe"), "restart.marker");

        RunUpdater("App", "2.0", "setup.bat");

        Assert.True(TestSupport.WaitForFile(Path.Combine(work, "restart.marker")));
    }

    [Fact]
    public void Update_RefusesAVersionThatLeavesVersions()
    {
        WriteFile("App/a.txt", "old");
        WriteFile("App/x/Files/a.txt", "new");

        // "../x" would resolve to App/x, whose Files folder exists, so an unchanged a.txt shows
        // that nothing was copied.
        string output = RunUpdater("App", "../x", "none");

        Assert.Contains("Error: invalid version or update support path.", output);
        Assert.Equal("old", File.ReadAllText(Path.Combine(work, "App/a.txt")));
    }
}
