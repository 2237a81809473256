namespace UninstallSelmeNix_WPF.Models;
/// <summary>
/// Has status, message and detail, all strings.
/// </summary>
internal class PutLicenseDto
{
    public string? status { get; set; }
    public string? message { get; set; }
    public string? detail { get; set; }
}
