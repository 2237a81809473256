namespace SelmeNix.Models;
/// <summary>
/// Response body of sha256. Only the message "No malware detected" keeps the file.
/// </summary>
public class DownloadCheckDto
{
    public string message { get; set; }
}
