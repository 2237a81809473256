using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SelmeNix.Utils;
using Xunit;

// The agent's tests share the current folder and APP_API_URL, which are the process's own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// Answers on 127.0.0.1 as the cloud service would, reached through APP_API_URL: each path gets
/// the answer set for it, any other 404. Each request is kept as "METHOD path?query".
/// </summary>
public sealed class FakeCloud : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly ConcurrentDictionary<string, (int status, byte[] body)> answers = new();

    public FakeCloud()
    {
        Url = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        Environment.SetEnvironmentVariable("APP_API_URL", Url);
        _ = ServeAsync();
    }

    public string Url { get; }

    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>The body of each request, in the order of Requests.</summary>
    public ConcurrentQueue<string> Bodies { get; } = new();

    public void Answer(string path, string body, int status = 200) => answers[path] = (status, Encoding.UTF8.GetBytes(body));

    public void Answer(string path, byte[] body) => answers[path] = (200, body);

    /// <summary>Whether a request for the path came within the time.</summary>
    public bool WaitFor(string path, int milliseconds = 10000) =>
        TestSupport.WaitUntil(() => Requests.Any(r => r.Split(' ', '?')[1] == path), milliseconds);

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            string path = context.Request.Url!.AbsolutePath.TrimStart('/');
            Requests.Enqueue($"{context.Request.HttpMethod} {path}{context.Request.Url.Query}");
            Bodies.Enqueue(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            var (status, body) = answers.TryGetValue(path, out var answer) ? answer : (404, Array.Empty<byte>());
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

/// <summary>
/// Each agent test runs in a new current folder: on Linux Const.installPath is the relative folder
/// "\SelmeNix" under it.
/// </summary>
public abstract class AgentTest
{
    protected AgentTest()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("agent").FullName);
        Directory.CreateDirectory(Const.installPath);
    }
}

public static class TestSupport
{
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A shell script with the run bit, standing in for a program or a batch file.</summary>
    public static void WriteScript(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Whether the file, written by a started program, came within 10 seconds.</summary>
    public static bool WaitForFile(string path) => WaitUntil(() => File.Exists(path));

    /// <summary>Whether the condition held within the time, checked every 50 ms.</summary>
    public static bool WaitUntil(Func<bool> condition, int milliseconds = 10000)
    {
        var waited = Stopwatch.StartNew();
        while (!condition())
        {
            if (waited.ElapsedMilliseconds > milliseconds) return false;
            Thread.Sleep(50);
        }
        return true;
    }
}
