/*
 * Tests the URL checker against FakeCloud, with curl browsing through the checker's proxy under
 * the name firefox. A blacklisted domain, or one the cloud rates a bad phishing domain, must get
 * the block page, and the blacklisted one must be blocked without a cloud lookup. The PAC file on
 * port 9000 must name the proxy port read from the user's port file. CheckUrl is tested for its
 * verdicts and for whitelisting the domains it checks.
 */
using System.Diagnostics;
using SelmeNix.Services;
using SelmeNix.Utils;
using SelmeNix.ViewModels;
using Xunit;

namespace Security.Tests;

public class UrlCheckerTests : AgentTest
{
    /// <summary>
    /// A domain of "bad" with "phishing" in domain_phishing is the only answer these tests expect
    /// CheckUrl to treat as phishing.
    /// </summary>
    private const string Phishing = "{\"domain\":\"bad\",\"domain_phishing\":\"phishing\"}";

    /// <summary>A browser's page request through the proxy, from a copy of curl named firefox.</summary>
    private static string BrowseThrough(int proxyPort, string url)
    {
        string browser = Path.Combine(Directory.GetCurrentDirectory(), "firefox");
        // curl is copied under the name firefox, so the request comes from a process with a
        // browser's name.
        File.Copy("/usr/bin/curl", browser);
        var start = new ProcessStartInfo(browser) { RedirectStandardOutput = true };
        foreach (string arg in new[] { "-s", "-x", $"http://127.0.0.1:{proxyPort}", "-H", "Accept: text/html", url })
        {
            start.ArgumentList.Add(arg);
        }
        using var process = Process.Start(start)!;
        string page = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        File.Delete(browser);
        return page;
    }

    [Fact]
    public async Task BrowserPageRequests_ToBlacklistedOrPhishingDomains_GetTheBlockPage()
    {
        using var cloud = new FakeCloud();
        cloud.Answer("blacklist/display", "[{\"text_data\":\"http://black.example/\"}]");
        cloud.Answer("url/", Phishing);
        int proxyPort = TestSupport.FreePort();
        File.WriteAllText(ProxySettings.GetUserProxyPortFilePath(), proxyPort.ToString());
        File.WriteAllText(LicenseService.GetLicenseFilePath(), "{\"companyName\":\"Acme\"}");
        var checker = new UrlCheckerModel("Acme", new ApiService("token"));
        await checker.LoadBlacklist();
        // A reload that the cloud fails keeps the last blacklist.
        cloud.Answer("blacklist/display", "", 500);
        await checker.LoadBlacklist();
        // On Linux the registry's PAC setting fails after the proxy and the PAC server have started.
        await checker.StartProcess();

        Assert.Contains("Phishing Alert", BrowseThrough(proxyPort, "http://black.example/"));
        // No request names black.example, so the blacklist hit ends the check before any cloud
        // lookup.
        Assert.DoesNotContain(cloud.Requests, r => r.Contains("black.example"));
        Assert.Contains("Phishing Alert", BrowseThrough(proxyPort, "http://phish.example/"));
        Assert.Contains(cloud.Requests, r => r.StartsWith("GET url/") && r.Contains("phish.example"));
        string pac = await new HttpClient().GetStringAsync("http://localhost:9000/proxy.pac");
        Assert.Contains($"PROXY 127.0.0.1:{proxyPort}; DIRECT", pac);
        checker.StopProcess();
    }

    [Fact]
    public async Task CheckUrl_IsTrueOnlyForABadPhishingDomain_AndWhitelistsTheCheckedRest()
    {
        using var cloud = new FakeCloud();
        File.WriteAllText(LicenseService.GetLicenseFilePath(), "{\"companyName\":\"Acme\"}");
        var checker = new UrlCheckerModel("Acme", new ApiService("token"));
        string whitelist = WhiteListFile.GetUserWhitelistFilePath("url");

        cloud.Answer("url/", Phishing);
        Assert.True(await checker.CheckUrl("phish.example", "Acme"));
        cloud.Answer("url/", "{\"domain\":\"good\",\"domain_phishing\":\"phishing\"}");
        Assert.False(await checker.CheckUrl("good.example", "Acme"));
        cloud.Answer("url/", "", 500);
        Assert.False(await checker.CheckUrl("down.example", "Acme"));

        // Only the good verdict reaches the whitelist. The phishing domain and the one whose check
        // failed with a 500 are left out.
        Assert.Equal(new[] { "good.example" }, File.ReadAllLines(whitelist));
    }
}
