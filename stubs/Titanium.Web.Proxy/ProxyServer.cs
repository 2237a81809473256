// Stand-in for the Titanium.Web.Proxy package, which NuGet does not serve here: only the members the
// SelmeNix agent calls. A plain HTTP forward proxy on each endpoint: a plain-HTTP request raises
// BeforeRequest and gets the handler's Ok page, else it is forwarded to the origin and the answer
// relayed. CONNECT is tunnelled as it is (nothing is decrypted) and raises nothing.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Models;
using Titanium.Web.Proxy.Network;

namespace Titanium.Web.Proxy;

public class ProxyServer
{
    private readonly List<TcpListener> _listeners = new();
    private CancellationTokenSource? _stop;

    /// <summary>The three flags concern certificates for decrypting TLS, which this stand-in does not do.</summary>
    public ProxyServer(bool option1, bool option2, bool option3)
    {
    }

    public event Func<object, SessionEventArgs, Task>? BeforeRequest;

    public List<ExplicitProxyEndPoint> ProxyEndPoints { get; } = new();

    public void AddEndPoint(ExplicitProxyEndPoint endPoint) => ProxyEndPoints.Add(endPoint);

    /// <summary>The flag concerns the system proxy setting, which the agent sets itself.</summary>
    public void Start(bool option)
    {
        _stop = new CancellationTokenSource();
        foreach (var endPoint in ProxyEndPoints)
        {
            var listener = new TcpListener(endPoint.IpAddress, endPoint.Port);
            listener.Start();
            _listeners.Add(listener);
            _ = AcceptClientsAsync(listener, _stop.Token);
        }
    }

    public void Stop()
    {
        _stop?.Cancel();
        foreach (var listener in _listeners)
        {
            listener.Stop();
        }
        _listeners.Clear();
    }

    private async Task AcceptClientsAsync(TcpListener listener, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stop);
            }
            catch (Exception)
            {
                return;
            }
            _ = HandleClientAsync(client);
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream clientStream = client.GetStream();
                var (head, rest) = await ReadHeadAsync(clientStream);
                if (head == null)
                {
                    return;
                }
                string[] lines = head.Split("\r\n");
                string[] requestLine = lines[0].Split(' ');
                string method = requestLine[0];
                string target = requestLine[1];

                string host;
                int port;
                byte[] toOrigin;
                if (method == "CONNECT")
                {
                    int colon = target.LastIndexOf(':');
                    host = target[..colon];
                    port = int.Parse(target[(colon + 1)..]);
                    toOrigin = rest;
                }
                else
                {
                    var clientEnd = (IPEndPoint)client.Client.RemoteEndPoint!;
                    var proxyEnd = (IPEndPoint)client.Client.LocalEndPoint!;
                    var session = new SessionEventArgs(new HttpWebClient(new Request(target, head), clientEnd.Port, proxyEnd.Port));
                    foreach (var handler in BeforeRequest?.GetInvocationList() ?? [])
                    {
                        await ((Func<object, SessionEventArgs, Task>)handler)(this, session);
                    }
                    if (session.Response != null)
                    {
                        await clientStream.WriteAsync(session.Response);
                        return;
                    }

                    // The origin gets the path form of the request and closes after its answer.
                    var uri = new Uri(target);
                    host = uri.Host;
                    port = uri.Port;
                    var forwarded = new StringBuilder($"{method} {uri.PathAndQuery} {requestLine[2]}\r\n");
                    foreach (string line in lines.Skip(1))
                    {
                        if (!line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) &&
                            !line.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase))
                        {
                            forwarded.Append(line).Append("\r\n");
                        }
                    }
                    forwarded.Append("Connection: close\r\n\r\n");
                    toOrigin = [.. Encoding.Latin1.GetBytes(forwarded.ToString()), .. rest];
                }

                using var origin = new TcpClient();
                await origin.ConnectAsync(host, port);
                NetworkStream originStream = origin.GetStream();
                if (method == "CONNECT")
                {
                    await clientStream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                }
                await originStream.WriteAsync(toOrigin);
                _ = clientStream.CopyToAsync(originStream);
                await originStream.CopyToAsync(clientStream);
            }
            catch (Exception)
            {
                // A broken connection ends only that client's exchange.
            }
        }
    }

    /// <summary>Reads up to the blank line that ends the request head; returns the head and the bytes read past it.</summary>
    private static async Task<(string? head, byte[] rest)> ReadHeadAsync(Stream stream)
    {
        var buffer = new byte[64 * 1024];
        int length = 0;
        while (length < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(length));
            if (read == 0)
            {
                return (null, []);
            }
            length += read;
            int end = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
            if (end >= 0)
            {
                return (Encoding.Latin1.GetString(buffer, 0, end), buffer[(end + 4)..length]);
            }
        }
        return (null, []);
    }
}
