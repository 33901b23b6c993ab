/*
 * Runs a throwaway HTTP endpoint for a test. The constructor finds a free port by briefly opening
 * a TcpListener on port 0, starts the HttpListener there, and runs ServeAsync on a background
 * task. Cancelling _lifetime, by Dispose or after 60 seconds, stops the listener. The pending
 * GetContextAsync then throws, and the serving loop returns.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Suite.Tests.OverlayApp;

/// <summary>
/// A small HTTP server on 127.0.0.1 (a free port) for one test. It answers each request with the
/// handler's (status, body) and records method, path and body. It stops when disposed, and at the
/// latest after 60 seconds.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _lifetime = new(TimeSpan.FromSeconds(60));
    /// <summary>
    /// Gets method and path; the body is only recorded, not passed to the handler.
    /// </summary>
    private readonly Func<string, string, (int Status, byte[] Body)> _handler;

    public string BaseUrl { get; }
    public ConcurrentQueue<(string Method, string Path, string Body)> Requests { get; } = new();

    public LocalHttpServer(Func<string, string, (int Status, byte[] Body)> handler)
    {
        _handler = handler;
        // Port 0 lets the OS pick a free port. The probe is stopped so that HttpListener can take
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Stop is wrapped because the listener may already be disposed when the timeout fires.
        _lifetime.Token.Register(() => { try { _listener.Stop(); } catch { } });
        // Fire and forget: errors end the loop without failing the test.
        _ = Task.Run(ServeAsync);
    }

    public static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    private async Task ServeAsync()
    {
        while (!_lifetime.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }

            string body;
            // The body is read in full before the request is recorded or answered.
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            string path = ctx.Request.Url!.AbsolutePath;
            // The request is recorded before the reply, so a client holding a response always
            // finds its request in Requests.
            Requests.Enqueue((ctx.Request.HttpMethod, path, body));

            var (status, reply) = _handler(ctx.Request.HttpMethod, path);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            // The length is set before writing, so the response is sent with a fixed length.
            ctx.Response.ContentLength64 = reply.Length;
            try
            {
                await ctx.Response.OutputStream.WriteAsync(reply);
                ctx.Response.Close();
            }
            catch { }
        }
    }

    public void Dispose()
    {
        // Cancel runs the registered Stop first, then the token source and the listener are
        // disposed.
        _lifetime.Cancel();
        _lifetime.Dispose();
        ((IDisposable)_listener).Dispose();
    }
}
