// Stand-in for the licence server, for tests only. It listens on 127.0.0.1 and refuses every request
// with a JSON:API error document, unsigned, as KeygenClient reads refusals: it knows no user, no token,
// no licence and no machine. It never answers with success, so nothing can be activated through it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PelbeVan.Stubs.LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    /// <summary>Base address to put in <c>LicensingConfig.BaseUrl</c>.</summary>
    public Uri BaseUrl { get; }

    /// <summary>Method and path of every request answered, in order.</summary>
    public List<string> Requests { get; } = new();

    public RefusingLicenseServer()
    {
        BaseUrl = new Uri($"http://127.0.0.1:{FreePort()}/");
        _listener.Prefixes.Add(BaseUrl.ToString());
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            try { await RefuseAsync(ctx).ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or IOException) { }
        }
    }

    private async Task RefuseAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        // The body is read whole so the client never sees a reset connection.
        using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            await reader.ReadToEndAsync().ConfigureAwait(false);
        var path = req.Url!.AbsolutePath;
        lock (Requests) Requests.Add(req.HttpMethod + " " + path);

        // An unknown key is a 404; every credential (password, user token, licence key) is refused with 401.
        var (status, code, detail) =
            path.EndsWith("/licenses/actions/validate-key", StringComparison.Ordinal)
                ? (HttpStatusCode.NotFound, "NOT_FOUND", "The requested license key does not exist.")
            : req.HttpMethod == "POST" && path.EndsWith("/tokens", StringComparison.Ordinal)
                ? (HttpStatusCode.Unauthorized, "CREDENTIALS_INVALID", "The email or password is incorrect.")
            : (HttpStatusCode.Unauthorized, "TOKEN_INVALID", "The credentials sent are not valid.");

        var body = new JsonObject
        {
            ["errors"] = new JsonArray(new JsonObject
            {
                ["title"] = status == HttpStatusCode.NotFound ? "Not found" : "Unauthorized",
                ["detail"] = detail,
                ["code"] = code,
            }),
        };
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        var resp = ctx.Response;
        resp.StatusCode = (int)status;
        resp.ContentType = "application/vnd.api+json";
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        resp.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
