// Stand-in for the Titanium.Web.Proxy package (see ProxyServer.cs): the client of a request, and
// the request.
namespace Titanium.Web.Proxy.Network;

public class HttpWebClient
{
    public HttpWebClient(Request request, int clientPort, int proxyPort)
    {
        Request = request;
        ProcessId = new Lazy<int>(() => FindProcessId(clientPort, proxyPort));
    }

    public Request Request { get; }

    /// <summary>The id of the process that owns the client's connection, else -1.</summary>
    public Lazy<int> ProcessId { get; }

    /// <summary>
    /// On Linux the client's socket is the row of /proc/net/tcp or tcp6 whose local port is the
    /// client's and whose remote port is the proxy's; its inode names the process fd that holds it.
    /// </summary>
    private static int FindProcessId(int clientPort, int proxyPort)
    {
        if (!OperatingSystem.IsLinux())
        {
            return -1;
        }
        foreach (string table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            foreach (string line in File.ReadLines(table).Skip(1))
            {
                string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 9 && fields[9] != "0" && Port(fields[1]) == clientPort && Port(fields[2]) == proxyPort)
                {
                    return ProcessOwning($"socket:[{fields[9]}]");
                }
            }
        }
        return -1;
    }

    private static int Port(string address) => Convert.ToInt32(address[(address.LastIndexOf(':') + 1)..], 16);

    private static int ProcessOwning(string socketLink)
    {
        foreach (string processFolder in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(processFolder), out int pid))
            {
                continue;
            }
            try
            {
                foreach (string fd in Directory.EnumerateFiles(Path.Combine(processFolder, "fd")))
                {
                    if (new FileInfo(fd).LinkTarget == socketLink)
                    {
                        return pid;
                    }
                }
            }
            catch (Exception)
            {
                // A process that ended or whose fds can't be read is skipped.
            }
        }
        return -1;
    }
}

public class Request
{
    private readonly string _head;

    public Request(string url, string head)
    {
        Url = url;
        _head = head;
    }

    public string Url { get; }

    /// <summary>The request line and the headers.</summary>
    public override string ToString() => _head + "\r\n";
}
