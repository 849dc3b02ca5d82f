using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The code under test shares static state (the API root, the feed cache, the exe's folder).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForeverLauncher.Tests
{
    /// <summary>A web server on a loopback port: answers each path with the text the handler gives,
    /// or 500 when it gives null, and counts the requests.</summary>
    sealed class Loopback : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Root;
        public Func<string, string> Handler;
        public int Requests;

        public Loopback(Func<string, string> handler)
        {
            Handler = handler;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Root + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                Interlocked.Increment(ref Requests);
                string body = Handler(ctx.Request.Url.PathAndQuery);
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "error");
                ctx.Response.StatusCode = body == null ? 500 : 200;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
