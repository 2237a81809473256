/*
 * Tests the list files behind the checkers. A check reloads the user list file into the given set
 * and tells a SaaS hit, a user hit and a miss apart. A whitelist reload drops from the user file
 * the entries the cloud no longer lists and keeps the user's own.
 */
using SelmeNix.Services;
using SelmeNix.Utils;
using SelmeNix.ViewModels;
using Xunit;

namespace Security.Tests;

public class ListFileTests : AgentTest
{
    [Fact]
    public void ListChecks_TellSaasUserAndUnlistedItemsApart_FromTheReloadedUserFile()
    {
        File.WriteAllLines(WhiteListFile.GetUserWhitelistFilePath("pefile"), new[] { "userWhite" });
        File.WriteAllLines(BlackListFile.GetUserBlacklistFilePath("pefile"), new[] { "userBlack" });
        var saasWhitelist = new HashSet<string> { "saasWhite" };
        var saasBlacklist = new HashSet<string> { "saasBlack" };
        var userWhitelist = new HashSet<string>();
        var userBlacklist = new HashSet<string>();

        // The user sets start empty, so user hits can only come from the files written above. Each
        // check also finds nothing in the other kind of list.
        Assert.Equal(LoadWhiteStatus.InUserBlackList, BlackListFile.LoadBlackList_AndCheck(saasBlacklist, userBlacklist, "pefile", "userBlack"));
        Assert.Equal(LoadWhiteStatus.NotInWhiteList, WhiteListFile.LoadWhiteList_AndCheck(saasWhitelist, userWhitelist, "pefile", "userBlack"));
        Assert.Equal(LoadWhiteStatus.InSaasWhiteList, WhiteListFile.LoadWhiteList_AndCheck(saasWhitelist, userWhitelist, "pefile", "saasWhite"));
        Assert.Equal(LoadWhiteStatus.InUserWhiteList, WhiteListFile.LoadWhiteList_AndCheck(saasWhitelist, userWhitelist, "pefile", "userWhite"));
        Assert.Equal(LoadWhiteStatus.NotInWhiteList, BlackListFile.LoadBlackList_AndCheck(saasBlacklist, userBlacklist, "pefile", "userWhite"));
        Assert.Equal(LoadWhiteStatus.InSaasBlackList, BlackListFile.LoadBlackList_AndCheck(saasBlacklist, userBlacklist, "pefile", "saasBlack"));
    }

    [Fact]
    public async Task LoadWhitelist_DropsFromTheUserFile_TheSaasItemsTheCloudRemoved()
    {
        using var cloud = new FakeCloud();
        var checker = new ExeFileCheckerModel("Acme", new ApiService("token"));
        string userFile = WhiteListFile.GetUserWhitelistFilePath("pefile");
        cloud.Answer("whitelist/display", "[{\"text_data\":\"kept\"},{\"text_data\":\"removed\"}]");
        await checker.LoadWhitelist();
        // Before the second load, the user file holds both SaaS entries plus one of its own.
        File.WriteAllLines(userFile, new[] { "kept", "removed", "mine" });

        cloud.Answer("whitelist/display", "[{\"text_data\":\"kept\"}]");
        await checker.LoadWhitelist();

        Assert.Equal(new[] { "kept", "mine" }, File.ReadAllLines(userFile));
    }
}
