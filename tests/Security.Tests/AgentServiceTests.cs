/*
 * Tests the agent's schedule and update path against FakeCloud, which answers named endpoints and
 * records each request. The schedule must register the endpoint and read the company features. A
 * newer version must be unpacked under Versions/<version> before Updater starts, and the current
 * version must download nothing. ClearFolder must remove nested folders.
 */
using System.IO.Compression;
using SelmeNix.Services;
using SelmeNix.Utils;
using UninstallSelmeNix_WPF.Core;
using Xunit;

namespace Security.Tests;

public class AgentServiceTests : AgentTest
{
    /// <summary>
    /// The outer JSON holds a string field "version" whose value is itself JSON with version,
    /// download_url and update_support, so the inner quotes are escaped twice.
    /// </summary>
    private static string VersionAnswer(string version, string downloadUrl) =>
        "{\"version\":\"{\\\"version\\\":\\\"" + version + "\\\",\\\"download_url\\\":\\\"" + downloadUrl + "\\\",\\\"update_support\\\":\\\"setup.bat\\\"}\"}";

    /// <summary>
    /// An empty feature list counts like auto-update on. The off case waits only a second, because
    /// showing that no request comes can only be a bounded wait.
    /// </summary>
    [Theory]
    [InlineData("[{\"feature_name\":\"auto-update\",\"field1\":\"on\"}]", true)]
    [InlineData("[]", true)]
    [InlineData("[{\"feature_name\":\"auto-update\",\"field1\":\"off\"}]", false)]
    public void InitSchedule_PingsTheCloud_AndAsksForAnUpdateUnlessAutoUpdateIsOff(string companyFeatures, bool asksForVersion)
    {
        using var cloud = new FakeCloud();
        cloud.Answer("saas/get-feature", companyFeatures);

        new AgentService(new ApiService("token")).InitSchedule();

        Assert.True(cloud.WaitFor("saas/endpoint/add"));
        Assert.True(cloud.WaitFor("saas/get-feature"));
        Assert.Equal(asksForVersion, cloud.WaitFor("agent/get-version", asksForVersion ? 10000 : 1000));
    }

    [Fact]
    public async Task UpdateAgentVersion_PutsANewerVersionUnderVersions_AndStartsTheUpdater()
    {
        using var cloud = new FakeCloud();
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("Files/lib/a.txt").Open())) writer.Write("new");
            using (var writer = new StreamWriter(archive.CreateEntry("UpdateSupport/setup.bat").Open())) writer.Write("echo");
        }
        cloud.Answer("agent.zip", zip.ToArray());
        cloud.Answer("agent/get-version", VersionAnswer("9.0.0", cloud.Url + "agent.zip"));
        string marker = Path.GetFullPath("updater.marker");
        // Updater.exe is written as a script that echoes its arguments into the marker, so the
        // test can read the app name, version and support script the update passes.
        TestSupport.WriteScript(Path.Combine(Const.installPath, "Updater.exe"), $"echo \"$@\" > \"{marker}\"");

        await new UpdateService().UpdateAgentVersion(new ApiService("token"));

        string versionFolder = Path.Combine(Const.installPath, "Versions", "9.0.0");
        Assert.Equal("new", File.ReadAllText(Path.Combine(versionFolder, "Files", "lib", "a.txt")));
        Assert.True(File.Exists(Path.Combine(versionFolder, "UpdateSupport", "setup.bat")));
        Assert.True(TestSupport.WaitForFile(marker));
        Assert.Equal("SelmeNix 9.0.0 setup.bat", File.ReadAllText(marker).Trim());
    }

    [Fact]
    public void ClearFolder_RemovesTheFolderWithItsSubfolders()
    {
        Directory.CreateDirectory("old/sub/deeper");
        File.WriteAllText("old/sub/a.txt", "a");

        InstallPackage.ClearFolder("old");

        Assert.False(Directory.Exists("old"));
    }

    [Fact]
    public async Task UpdateAgentVersion_DownloadsNothingForTheCurrentVersion()
    {
        using var cloud = new FakeCloud();
        cloud.Answer("agent/get-version", VersionAnswer(Const.version, cloud.Url + "agent.zip"));

        await new UpdateService().UpdateAgentVersion(new ApiService("token"));

        Assert.Contains(cloud.Requests, r => r.StartsWith("GET agent/get-version"));
        Assert.DoesNotContain(cloud.Requests, r => r.Contains("agent.zip"));
    }
}
