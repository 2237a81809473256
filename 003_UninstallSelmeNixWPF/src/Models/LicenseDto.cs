namespace SelmeNix.Models;
/// <summary>
/// Field names match JSON keys exactly when deserialized.
/// </summary>
internal class LicenseDto
{
    public string? username { get; set; }
    public string? accessToken { get; set; }
    public string? companyName { get; set; }
}
