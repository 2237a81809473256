namespace SelmeNix.Models;
/// <summary>
/// Response body of login. Property names match the snake_case JSON keys.
/// </summary>
internal class PostLoginDto
{
    public string? username { get; set; }
    public string? access_token { get; set; }
    public string? company_name { get; set; }
    public string? token_type { get; set; }
}
