// Stand-in for the Titanium.Web.Proxy package (see ProxyServer.cs): one plain-HTTP request.
using System.Text;
using Titanium.Web.Proxy.Models;
using Titanium.Web.Proxy.Network;

namespace Titanium.Web.Proxy.EventArguments;

public class SessionEventArgs
{
    public SessionEventArgs(HttpWebClient httpClient)
    {
        HttpClient = httpClient;
    }

    public HttpWebClient HttpClient { get; }

    /// <summary>The answer set by Ok, sent instead of forwarding the request.</summary>
    internal byte[]? Response { get; private set; }

    public void Ok(string html, IEnumerable<HttpHeader> headers)
    {
        byte[] body = Encoding.UTF8.GetBytes(html);
        var head = new StringBuilder("HTTP/1.1 200 OK\r\n");
        foreach (var header in headers)
        {
            head.Append($"{header.Name}: {header.Value}\r\n");
        }
        head.Append($"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        Response = [.. Encoding.ASCII.GetBytes(head.ToString()), .. body];
    }
}
