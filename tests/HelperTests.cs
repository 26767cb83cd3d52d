/*
 * Exercises APIHelper.Helper against local listeners. Each call returns a job id at once, and the
 * tests poll GetApiResult until text appears. The cases cover query building and signed POSTs in
 * CallAPI, its TIMEOUT and ERROR results, CheckConnection's status rule, the port-80 probe of
 * CheckConnection2, DownloadFile's redirects and cleanup, UrlGetFileSize's reading of
 * Content-Length, and ClearApiResult. TestServer takes a handler for each request context and
 * exposes its base Url.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using APIHelper;

namespace Tests;

public class HelperTests
{
    /// <summary>
    /// Polls a job until its result is no longer empty, as a host of the library does.
    /// </summary>
    private static string Result(int id)
    {
        // The 30-second cap turns a job that never finishes into an empty result and a failed
        // assertion instead of a hang.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        string result;
        while ((result = Helper.GetApiResult(id)) == "" && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
        return result;
    }

    private static void Reply(HttpListenerContext ctx, string text) =>
        ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void CallApiGet_SendsNameValuePairsAsEscapedQuery()
    {
        using var server = new TestServer(ctx => Reply(ctx, ctx.Request.Url!.Query));

        // Pairs split on '|' and on the first '#', so b's value "x#y" is escaped to x%23y, and "c"
        // with no '#' is left out.
        Assert.Equal("?a=1&b=x%23y", Result(Helper.CallAPI(server.Url, "a#1|b#x#y|c", "", "Get")));
    }

    [Fact]
    public void CallApiPost_WithAuthorization_SignsRequestAndPostsToken()
    {
        using var server = new TestServer(ctx =>
        {
            var h = ctx.Request.Headers;
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            // The server echoes the three headers and the body on separate lines so the test can
            // split them.
            Reply(ctx, string.Join("\n", h["Authorization"], h["DynamicData"], h["Identity"], body));
        });

        var lines = Result(Helper.CallAPI(server.Url, "Authorization#tok|user#me", "k3y", "POST")).Split('\n');

        Assert.Equal("Bearer tok", lines[0]);
        // DynamicData is a fresh GUID the test cannot predict, so Identity is checked by
        // recomputing it below.
        Assert.True(Guid.TryParse(lines[1], out _));
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("k3y"));
        // Identity is the lowercase hex HMAC-SHA256, keyed by the third argument, over the token
        // followed by the DynamicData value.
        Assert.Equal(Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes("tok" + lines[1]))), lines[2]);
        Assert.Equal("Authorization=tok&user=me", lines[3]);
    }

    [Fact]
    public void CallApi_GivesTimeoutForSlowServerAndErrorForClosedPort()
    {
        // The test expects TIMEOUT, so the call's time limit has to be shorter than this 6-second
        // sleep.
        using var slow = new TestServer(_ => Thread.Sleep(6000));
        // The slow job starts first so that its wait overlaps the closed-port call.
        var timeoutId = Helper.CallAPI(slow.Url, "", "", "Get");
        var closed = new TestServer(_ => { });
        // Disposing at once leaves a URL with no listener behind it, which must give ERROR.
        closed.Dispose();

        Assert.Equal("ERROR", Result(Helper.CallAPI(closed.Url, "", "", "Get")));
        Assert.Equal("TIMEOUT", Result(timeoutId));
    }

    [Fact]
    public void CheckConnection_GivesOneUnless408()
    {
        // Only 408 counts as no connection; the 404 on other paths still gives "1".
        using var server = new TestServer(ctx => ctx.Response.StatusCode = ctx.Request.Url!.AbsolutePath == "/busy" ? 408 : 404);

        Assert.Equal("1", Result(Helper.CheckConnection(server.Url + "any")));
        Assert.Equal("0", Result(Helper.CheckConnection(server.Url + "busy")));
    }

    [Fact]
    public void CheckConnection2_AsksPort80()
    {
        // Binding port 80 needs that port free and, on Unix-like systems, the right to bind a low
        // port.
        var listener = new TcpListener(IPAddress.Loopback, 80);
        listener.Start();
        try
        {
            Assert.Equal("1", Helper.CheckConnection2("127.0.0.1"));
        }
        finally
        {
            listener.Stop();
        }
        // After Stop nothing listens on port 80, so the same probe must give "0".
        Assert.Equal("0", Helper.CheckConnection2("127.0.0.1"));
    }

    [Fact]
    public void DownloadFile_FollowsRelativeRedirect_AndLeavesNothingOn404()
    {
        using var server = new TestServer(ctx =>
        {
            switch (ctx.Request.Url!.AbsolutePath)
            {
                case "/old/file.bin":
                    ctx.Response.StatusCode = 302;
                    // From /old/file.bin the relative "../new/file.bin" resolves to /new/file.bin,
                    // so the download has to resolve Location against the redirecting URL.
                    ctx.Response.AddHeader("Location", "../new/file.bin");
                    break;
                case "/new/file.bin":
                    Reply(ctx, "payload");
                    break;
                default:
                    ctx.Response.StatusCode = 404;
                    break;
            }
        });
        var dir = Directory.CreateTempSubdirectory().FullName;
        var target = Path.Combine(dir, "file.bin");
        var missing = Path.Combine(dir, "missing.bin");

        Assert.Equal("0", Result(Helper.DownloadFile(server.Url + "old/file.bin", target)));
        Assert.Equal("payload", File.ReadAllText(target));
        // A 404 gives "-1" and must leave neither the target nor its .tmp file behind.
        Assert.Equal("-1", Result(Helper.DownloadFile(server.Url + "missing.bin", missing)));
        Assert.False(File.Exists(missing));
        Assert.False(File.Exists(missing + ".tmp"));
    }

    [Fact]
    public void UrlGetFileSize_GivesContentLengthOrMinusOne()
    {
        using var server = new TestServer(ctx =>
        {
            switch (ctx.Request.Url!.AbsolutePath)
            {
                case "/sized":
                    ctx.Response.ContentLength64 = 5;
                    Reply(ctx, "12345");
                    break;
                case "/big":
                    // The 3 GiB length is beyond the int range, so a 64-bit size must be read from
                    // the headers; the body is aborted after one byte.
                    ctx.Response.ContentLength64 = 3L << 30;
                    Reply(ctx, "1");
                    ctx.Response.Abort();
                    break;
                case "/chunked":
                    ctx.Response.SendChunked = true;
                    Reply(ctx, "12345");
                    break;
                default:
                    ctx.Response.StatusCode = 404;
                    break;
            }
        });

        Assert.Equal("5", Result(Helper.UrlGetFileSize(server.Url + "sized")));
        Assert.Equal((3L << 30).ToString(), Result(Helper.UrlGetFileSize(server.Url + "big")));
        // A chunked response carries no Content-Length, so it gives -1, the same as a missing
        // file.
        Assert.Equal("-1", Result(Helper.UrlGetFileSize(server.Url + "chunked")));
        Assert.Equal("-1", Result(Helper.UrlGetFileSize(server.Url + "gone")));
    }

    [Fact]
    public void ClearApiResult_LeavesResultEmpty()
    {
        using var server = new TestServer(ctx => Reply(ctx, "done"));
        var id = Helper.CallAPI(server.Url, "", "", "Get");
        Assert.Equal("done", Result(id));

        // After clearing, the result reads "", the same as a job still pending.
        Helper.ClearApiResult(id);

        Assert.Equal("", Helper.GetApiResult(id));
    }
}
