using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

// The classes share the thread pool, and their waits are timed, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// An HttpListener on 127.0.0.1 and a free port that hands each request to the test's handler
/// and records it as "METHOD /path range".
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener listener = new();
    public string Url { get; }
    public ConcurrentQueue<string> Requests { get; } = new();

    public TestServer(Action<HttpListenerContext> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                Requests.Enqueue($"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath} {ctx.Request.Headers["Range"]}".Trim());
                _ = Task.Run(() =>
                {
                    try { handler(ctx); } catch { }
                    try { ctx.Response.Close(); } catch { }
                });
            }
        });
    }

    /// <summary>
    /// Serves the files of a folder, answering a Range request with 206 and Content-Range, or
    /// with the whole file and 200 when ranges is false.
    /// </summary>
    public static TestServer ServeFolder(string folder, bool ranges = true) => new(ctx => Serve(folder, ctx, ranges));

    public static void Serve(string folder, HttpListenerContext ctx, bool ranges = true)
    {
        var path = Path.Combine(folder, Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/')));
        if (!File.Exists(path))
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        var data = File.ReadAllBytes(path);
        long from = 0, to = data.Length - 1;
        var range = ctx.Request.Headers["Range"];
        if (ranges && range is not null && range.StartsWith("bytes="))
        {
            var parts = range[6..].Split('-');
            from = long.Parse(parts[0]);
            to = Math.Min(long.Parse(parts[1]), to);
            ctx.Response.StatusCode = 206;
            ctx.Response.AddHeader("Content-Range", $"bytes {from}-{to}/{data.Length}");
        }
        ctx.Response.ContentLength64 = to - from + 1;
        if (ctx.Request.HttpMethod != "HEAD")
            ctx.Response.OutputStream.Write(data, (int)from, (int)(to - from + 1));
    }

    public void Dispose() => listener.Close();
}
