namespace SelmeNix.Models;
/// <summary>
/// Response body of virus-check. A prediction of "Malware" blocks the file.
/// </summary>
public class ExeCheckDto
{
    public string prediction { get; set; }
}
