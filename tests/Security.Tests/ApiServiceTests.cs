/*
 * Tests ApiService's calls against FakeCloud: how feature statuses are filled in, how a token
 * refresh is read, how a feature change is form-encoded, how an LLM verdict is unwrapped, and how
 * the licence file is read.
 */
using SelmeNix.Services;
using Xunit;

namespace Security.Tests;

public class ApiServiceTests : AgentTest
{
    [Fact]
    public async Task GetFeatureStatusesAsync_FillsTheFourFeatures_OnWhereTheServerIsSilent_NullOnFailure()
    {
        using var cloud = new FakeCloud();
        var api = new ApiService("token");

        // The answer lists anti-virus as off plus an unknown feature. The result keeps the four
        // known features in a fixed order, sets the ones the server leaves out to on, and drops
        // "other".
        cloud.Answer("agent/get-feature", "[{\"feature_name\":\"anti-virus\",\"field1\":\"off\"},{\"feature_name\":\"other\",\"field1\":\"off\"}]");
        Assert.Equal(new[] { "end-point:on", "execute-file:on", "anti-virus:off", "llm-behavior:on" },
            (await api.GetFeatureStatusesAsync("application", "pc")).Select(f => $"{f.Feature_Name}:{f.Field1}"));
        cloud.Answer("agent/get-feature", "[]");
        Assert.Equal(new[] { "end-point:on", "execute-file:on", "anti-virus:on", "llm-behavior:on" },
            (await api.GetFeatureStatusesAsync("application", "pc")).Select(f => $"{f.Feature_Name}:{f.Field1}"));
        // A 500 gives null rather than the defaults, and App's startup then starts no feature.
        cloud.Answer("agent/get-feature", "", 500);
        Assert.Null(await api.GetFeatureStatusesAsync("application", "pc"));
    }

    [Fact]
    public async Task ReAuthen_GivesEmptyForTheDenial_AndTheNewTokenOtherwise()
    {
        using var cloud = new FakeCloud();
        var api = new ApiService("token");

        // The denial arrives as a bare JSON string, not an object, and maps to an empty token.
        cloud.Answer("agent/re-authen", "\"Access denied: Invalid previous token.\"");
        Assert.Equal("", await api.ReAuthen("user"));
        cloud.Answer("agent/re-authen", "{\"access_token\":\"new-token\"}");
        Assert.Equal("new-token", await api.ReAuthen("user"));
    }

    [Fact]
    public async Task SetFeatureStatusesAsync_SendsEveryValueAsItIs()
    {
        using var cloud = new FakeCloud();

        await new ApiService("token").SetFeatureStatusesAsync("application", "pc 1", "anti-virus", "off");

        // The form body is parsed back, so the space in "pc 1" is compared after decoding.
        var form = System.Web.HttpUtility.ParseQueryString(cloud.Bodies.Single());
        Assert.Equal(("pc 1", "anti-virus", "off", "application"), (form["pc_id"], form["feature"], form["field1"], form["app_type"]));
    }

    [Fact]
    public async Task PostLLM_ReadsTheJsonInsideResponse()
    {
        using var cloud = new FakeCloud();
        // The verdict is JSON held as a string inside the response field, so it is parsed twice.
        cloud.Answer("llm", "{\"response\":\"{\\\"classification\\\":\\\"MALWARE\\\",\\\"severity\\\":\\\"high\\\"}\"}");

        var verdict = await new ApiService("token").PostLLM("<Data Name=\"Image\">x.exe</Data>");

        Assert.Equal(("MALWARE", "high"), (verdict.classification, verdict.severity));
    }

    [Fact]
    public void GetLicense_ReadsTheLicenceFile()
    {
        File.WriteAllText(LicenseService.GetLicenseFilePath(), "{\"username\":\"user\",\"accessToken\":\"token\",\"companyName\":\"Acme\"}");

        var license = LicenseService.GetLicense();

        Assert.Equal(("user", "token", "Acme"), (license.username, license.accessToken, license.companyName));
    }
}
