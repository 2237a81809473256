namespace SelmeNix.Models;
/// <summary>
/// Response body of agent/get-version: version holds the JSON text of an AgentVersionInfoDto.
/// </summary>
public class AgentVersionInfoDto_Wrap
{
    public string version { get; set; }
}
