namespace SelmeNix.Models;
/// <summary>
/// The latest agent version, the address of its zip (Files/ and UpdateSupport/), and the support
/// file the updater runs, empty for none.
/// </summary>
public class AgentVersionInfoDto
{
    public string version { get; set; }
    public string download_url { get; set; }
    public string update_support { get; set; }
}
