/*
 * Serves a fixed pseudo-random payload over HTTP to the downloader tests, on a free loopback port
 * found at construction. A background loop handles each request on its own task. Until polls a
 * condition for the tests, and Dispose stops the listener and removes the download folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MachineManager.Downloader.Tests
{
    // An HttpListener on 127.0.0.1 that serves Content at every path but /missing,
    // a chunk each 20 ms under /slow/, and a temporary folder for the downloads
    public class Server : IDisposable
    {
        public static readonly byte[] Content = new byte[64 * 1024];

        private HttpListener listener = new HttpListener();

        public string Url { get; }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        static Server()
        {
            // The fixed seed makes the 64 KB Content the same in every run, so tests can compare
            // downloaded bytes with it.
            new Random(1).NextBytes(Content);
        }

        public Server()
        {
            // Port 0 lets the system choose a free port; the probe is stopped so that the listener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            this.listener.Prefixes.Add(this.Url);
            this.listener.Start();
            Task.Run(() => this.Serve());
        }

        private async Task Serve()
        {
            while (this.listener.IsListening)
            {
                var context = await this.listener.GetContextAsync();
                var ignored = Task.Run(() =>
                {
                    try
                    {
                        string path = context.Request.Url.AbsolutePath;
                        context.Response.StatusCode = path == "/missing" ? 404 : 200;
                        context.Response.ContentLength64 = path == "/missing" ? 0 : Content.Length;
                        // The step of 1024 divides 65536 evenly, so every write is a full 1024
                        // bytes. Under /slow/ the 64 writes take at least about 1.3 s.
                        for (int i = 0; path != "/missing" && i < Content.Length; i += 1024)
                        {
                            context.Response.OutputStream.Write(Content, i, 1024);
                            Thread.Sleep(path.StartsWith("/slow/") ? 20 : 0);
                        }
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // The client went away
                    }
                });
            }
        }

        public static async Task Until(Func<bool> condition)
        {
            // Polls up to 200 times at 50 ms, about 10 s in all, then asserts once more, so a
            // condition that never holds fails the test.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            this.listener.Close();
            if (Directory.Exists(this.Folder))
            {
                Directory.Delete(this.Folder, true);
            }
        }
    }
}
