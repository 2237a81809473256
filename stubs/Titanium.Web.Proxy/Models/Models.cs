// Stand-in for the Titanium.Web.Proxy package (see ProxyServer.cs): its endpoint and header types.
using System.Net;

namespace Titanium.Web.Proxy.Models;

public class ExplicitProxyEndPoint
{
    public ExplicitProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl)
    {
        IpAddress = ipAddress;
        Port = port;
        DecryptSsl = decryptSsl;
    }

    public IPAddress IpAddress { get; }
    public int Port { get; }
    /// <summary>Kept as given; this stand-in tunnels TLS without decrypting it.</summary>
    public bool DecryptSsl { get; }
}

public class HttpHeader
{
    public HttpHeader(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public string Value { get; }
}
