namespace SelmeNix.Models;
/// <summary>
/// Response body of url/. A domain is phishing when domain is "bad" and domain_phishing is
/// "phishing".
/// </summary>
public class UrlCheckDto
{
    public string url { get; set; }
    public string domain { get; set; }
    public string domain_accuracy { get; set; }
    public string domain_phishing { get; set; }
    public string domain_phishing_accuracy { get; set; }
    public string main_category { get; set; }
    public string sub_category { get; set; }
}
