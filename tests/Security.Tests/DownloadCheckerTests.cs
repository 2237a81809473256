/*
 * Tests the download watcher on one folder. A new file the cloud calls malware must be deleted,
 * and a clean file's SHA-256 must be added to the user antivirus whitelist. A file whose hash the
 * SaaS whitelist holds must never be sent for a check. Hashes are lowercase hex over UTF-8
 * content, and each content carries a fresh GUID so no earlier run's list already holds it.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using SelmeNix.Services;
using SelmeNix.Utils;
using SelmeNix.ViewModels;
using Xunit;

namespace Security.Tests;

public class DownloadCheckerTests : AgentTest
{
    private static string Sha256(string content) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    [Fact]
    public async Task NewFiles_TheCloudCallsMalware_AreDeleted_SafeOnesWhitelisted_SaasWhitelistedOnesNotSent()
    {
        using var cloud = new FakeCloud();
        string saasContent = "saas " + Guid.NewGuid(), safeContent = "safe " + Guid.NewGuid();
        string saasHash = Sha256(saasContent), safeHash = Sha256(safeContent);
        cloud.Answer("whitelist/display", $"[{{\"text_data\":\"{saasHash}\"}}]");
        File.WriteAllText(LicenseService.GetLicenseFilePath(), "{\"companyName\":\"Acme\"}");
        var checker = new DownloadCheckerModel("Acme", new ApiService("token"));
        await checker.LoadWhitelist();
        // The folder's path holds "tmp": only a file's extension marks a download in progress.
        string folder = Directory.CreateTempSubdirectory("scan").FullName;
        try
        {
            // StartProcessChecking watches every fixed drive, and on Linux the watcher on "/" fails
            // in /proc: the same watcher is started on the test's folder.
            typeof(DownloadCheckerModel).GetMethod("StartDriveMonitoring", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(checker, new object[] { folder });

            // The cloud's answer is switched before each file is written, so each file's check
            // gets the verdict meant for it.
            cloud.Answer("sha256", "{\"message\":\"Malware detected\"}");
            string malware = Path.Combine(folder, "setup.exe");
            File.WriteAllText(malware, "malware " + Guid.NewGuid());
            Assert.True(TestSupport.WaitUntil(() => !File.Exists(malware)));

            cloud.Answer("sha256", "{\"message\":\"No malware detected\"}");
            string saas = Path.Combine(folder, "saas.pdf"), safe = Path.Combine(folder, "safe.pdf");
            File.WriteAllText(saas, saasContent);
            File.WriteAllText(safe, safeContent);
            string userWhitelist = WhiteListFile.GetUserWhitelistFilePath("antivirus");
            Assert.True(TestSupport.WaitUntil(() => File.Exists(userWhitelist) && File.ReadAllText(userWhitelist).Contains(safeHash)));
            // Waits a second and expects no request carrying the SaaS hash. A false from WaitUntil
            // means the condition never held.
            Assert.False(TestSupport.WaitUntil(() => cloud.Requests.Any(r => r.Contains(saasHash)), 1000));
            Assert.True(File.Exists(saas) && File.Exists(safe));
        }
        finally
        {
            // The watcher is stopped before the folder is deleted, even when an assertion has
            // failed.
            checker.StopProcessChecking();
            Directory.Delete(folder, true);
        }
    }
}
