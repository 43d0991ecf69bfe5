// Stand-in for the release-feed host that the settings' UpdateFeedUrl names: an HTTP server on 127.0.0.1
// that serves the files of one folder, the releases file and the installer. Tests start it. The update code
// accepts https only, so Forwarder() gives the HttpMessageHandler that UpdateService takes: it sends every
// request, whatever its host, to this server over plain http on the loopback.
using System.Net;
using System.Net.Sockets;

namespace PelbeVan.Stubs.UpdateFeed;

public sealed class UpdateFeedServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public Uri BaseUri { get; }

    /// <param name="root">The folder whose files are served, by their path under it.</param>
    public UpdateFeedServer(string root)
    {
        _root = Path.GetFullPath(root);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }   // stopped
            try
            {
                using var resp = ctx.Response;
                var file = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath).TrimStart('/')));
                if (!file.StartsWith(_root + Path.DirectorySeparatorChar) || !File.Exists(file))
                {
                    resp.StatusCode = 404;
                    continue;
                }
                var bytes = await File.ReadAllBytesAsync(file);
                resp.ContentLength64 = bytes.Length;
                await resp.OutputStream.WriteAsync(bytes);
            }
            catch (Exception) { /* the client went away */ }
        }
    }

    /// <summary>A handler that sends each request to this server, keeping its path and query.</summary>
    public HttpMessageHandler Forwarder() => new Forward(BaseUri);

    private sealed class Forward(Uri target) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(target, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    public void Dispose() => _listener.Close();
}
