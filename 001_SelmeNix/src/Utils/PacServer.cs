/*
 * Start opens the listener and hands the accept loop to the thread pool. That loop answers
 * requests one at a time, and every path but /proxy.pac gets a 404.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace SelmeNix.Utils
{
    /// <summary>
    /// Serves the PAC file at http://localhost:9000/proxy.pac, the address ProxySettings pins. The
    /// file is read on each request, so a rewritten file is served as it stands.
    /// </summary>
    public class PacServer
    {
        private readonly string pacFilePath;
        private readonly HttpListener listener = new HttpListener();

        public PacServer(string pacFilePath)
        {
            this.pacFilePath = pacFilePath;
            listener.Prefixes.Add("http://localhost:9000/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            // The loop ends once the listener stops. An exception from one request, such as a
            // missing PAC file, is logged, and the loop goes on to the next request.
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    using (HttpListenerResponse response = context.Response)
                    {
                        if (context.Request.Url.AbsolutePath != "/proxy.pac")
                        {
                            response.StatusCode = 404;
                            // The continue still runs the using block's Dispose, which closes the
                            // response and sends the 404 with an empty body.
                            continue;
                        }
                        byte[] content = File.ReadAllBytes(pacFilePath);
                        response.ContentType = "application/x-ns-proxy-autoconfig";
                        response.ContentLength64 = content.Length;
                        await response.OutputStream.WriteAsync(content);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"Function: PacServer.ServeAsync - Error: {ex}");
                }
            }
        }
    }
}
