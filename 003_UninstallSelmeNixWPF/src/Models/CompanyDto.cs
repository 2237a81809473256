namespace UninstallSelmeNix_WPF.Models;
/// <summary>
/// Response body of get-company. Only company_name is checked.
/// </summary>
internal class CompanyDto
{
    public string? id { get; set; }
    public string? company_name { get; set; }
    public string? expiry_date { get; set; }
    public string? license_used { get; set; }
    public string? total_license_purchase { get; set; }
    public string? detail { get; set; }
}
