using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeVan.App.ViewModels;
using PelbeVan.Core.Licensing;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Phone;

namespace PelbeVan.App.Infrastructure;

/// <summary>
/// The "from a phone" dashboard: an HTTP listener on the LAN port serving one plain page with the
/// live ping, jitter and loss. It runs only while the phone option is on, the licence allows it and
/// the app is elevated (the listener and its firewall rule need it). The link carries a random token
/// that can be renewed, so an old link stops working.
/// </summary>
public sealed class PhoneHost : IDisposable
{
    private readonly AppServices _s;
    private readonly bool _loopbackOnly;
    private readonly int _port;
    private readonly object _lock = new();
    private HttpListener? _listener;
    private Timer? _viewerTimer;
    private string _token = NewToken();
    private DateTime _lastPollUtc = DateTime.MinValue;
    private bool _hadViewer;
    private bool _disposed;

    /// <summary>The running host, for the Games page; null before Start and after Dispose.</summary>
    public static PhoneHost? Instance { get; private set; }

    /// <param name="loopbackOnly">Listen on 127.0.0.1 only (no firewall rule, no admin needed).</param>
    public PhoneHost(AppServices services, bool loopbackOnly, int port)
    {
        _s = services;
        _loopbackOnly = loopbackOnly;
        _port = port;
    }

    public bool Running => _listener is { IsListening: true };

    /// <summary>The link to open on the phone; empty while stopped or when no LAN address is found.</summary>
    public string Url => Running && Address() is { } ip ? $"http://{ip}:{_port}/{_token}/" : "";

    /// <summary>Why the listener could not start; null when it did (or was not asked to).</summary>
    public string? Error { get; private set; }

    /// <summary>A phone read the figures in the last few seconds.</summary>
    public bool HasViewer => DateTime.UtcNow - _lastPollUtc < ViewerWindow;

    /// <summary>Raised on any change of state (start, stop, new link, a viewer coming or going), from any thread.</summary>
    public event Action? Changed;

    private static readonly TimeSpan ViewerWindow = TimeSpan.FromSeconds(10);

    public void Start()
    {
        Instance = this;
        _s.GameSettingsChanged += OnSettingsChanged;
        _s.License.StatusChanged += OnLicenseChanged;
        _viewerTimer = new Timer(_ => CheckViewer(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        Task.Run(EvaluateAsync);
    }

    private void OnSettingsChanged() => Task.Run(EvaluateAsync);
    private void OnLicenseChanged(object? sender, EventArgs e) => Task.Run(EvaluateAsync);

    /// <summary>A new token: the old link stops working at once.</summary>
    public Task NewLinkAsync()
    {
        lock (_lock) _token = NewToken();
        _lastPollUtc = DateTime.MinValue;
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    private bool Wanted =>
        !_disposed
        && _s.GameSettings.PhoneEnabled
        && _s.Features.Allows(Feature.PhonePage)
        && (_loopbackOnly || _s.Facts.IsAdministrator);

    private async Task EvaluateAsync()
    {
        try
        {
            if (Wanted && !Running) await StartListenerAsync();
            else if (!Wanted && Running) await StopListenerAsync(removeRule: !_disposed && !_s.GameSettings.PhoneEnabled);
            else if (!_s.GameSettings.PhoneEnabled) Error = null;
        }
        catch (Exception ex) { App.LogError(ex); Error = ex.Message; }
        Changed?.Invoke();
    }

    private async Task StartListenerAsync()
    {
        if (!_loopbackOnly) await _s.PhoneFirewall.AllowAsync(_port);
        var l = new HttpListener();
        l.Prefixes.Add(_loopbackOnly ? $"http://127.0.0.1:{_port}/" : $"http://+:{_port}/");
        try
        {
            l.Start();
        }
        catch (Exception ex) when (ex is HttpListenerException or InvalidOperationException)
        {
            Error = ex.Message;
            l.Close();
            App.LogError(ex);
            return;
        }
        Error = null;
        lock (_lock) _listener = l;
        _ = Task.Run(() => ServeAsync(l));
    }

    private async Task StopListenerAsync(bool removeRule)
    {
        HttpListener? l;
        lock (_lock) { l = _listener; _listener = null; }
        try { l?.Close(); } catch { }
        if (removeRule && !_loopbackOnly) await _s.PhoneFirewall.RemoveAsync();
    }

    private async Task ServeAsync(HttpListener l)
    {
        while (l.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await l.GetContextAsync(); }
            catch { break; }   // closed
            try { Answer(ctx); }
            catch (Exception ex) { App.LogError(ex); }
            finally { try { ctx.Response.Close(); } catch { } }
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        string token;
        lock (_lock) token = _token;
        var path = ctx.Request.Url?.AbsolutePath ?? "";
        if (path == $"/{token}/" || path == $"/{token}")
            Write(ctx, "text/html; charset=utf-8", Page(Texts()));
        else if (path == $"/{token}/data")
        {
            _lastPollUtc = DateTime.UtcNow;
            CheckViewer();
            Write(ctx, "application/json; charset=utf-8", Data());
        }
        else ctx.Response.StatusCode = 404;
    }

    private static void Write(HttpListenerContext ctx, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.ContentType = type;
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
    }

    private void CheckViewer()
    {
        var now = HasViewer;
        if (now == _hadViewer) return;
        _hadViewer = now;
        Changed?.Invoke();
    }

    /// <summary>The live figures of the last minute, as JSON.</summary>
    private string Data()
    {
        var recent = _s.Monitor.Recent();
        var q = LiveQuality.Evaluate(recent, DateTime.UtcNow);
        var offline = _s.Monitor.State == Core.Live.MonitorState.NoNetwork;
        var answered = q.Stats.Sent - q.Stats.Lost;
        return JsonSerializer.Serialize(new
        {
            offline,
            key = q.Key,
            quality = Loc.T(q.TextKey),
            ping = answered > 0 ? Math.Round(q.Stats.AvgMs) : (double?)null,
            jitter = answered > 1 ? Math.Round(q.Stats.JitterMs, 1) : (double?)null,
            loss = q.Stats.Sent > 0 ? Math.Round(q.Stats.LossPercent, 1) : (double?)null,
        });
    }

    private static PhoneTexts Texts() => new(Loc.Language, "PelbeVan", Loc.T("Stat.Ping"), Loc.T("Stat.Jitter"),
        Loc.T("Stat.Loss"), Loc.T("Quality.Offline"), Loc.T("Phone.PageFooter"));

    private static string Page(PhoneTexts t)
    {
        static string H(string s) => WebUtility.HtmlEncode(s);
        return $$"""
<!doctype html>
<html lang="{{H(t.Lang)}}"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>{{H(t.Title)}}</title>
<style>body{font-family:system-ui,sans-serif;background:#111318;color:#eee;margin:0;padding:24px}
h1{font-size:20px;color:#FFD447}.v{font-size:40px;font-weight:600}.l{color:#999;font-size:14px}
.row{margin:16px 0}#q{font-size:18px}footer{color:#777;font-size:12px;margin-top:32px}</style></head>
<body><h1>{{H(t.Title)}}</h1><div id="q"></div>
<div class="row"><div class="l">{{H(t.Ping)}}</div><div class="v" id="p">—</div></div>
<div class="row"><div class="l">{{H(t.Jitter)}}</div><div class="v" id="j">—</div></div>
<div class="row"><div class="l">{{H(t.Loss)}}</div><div class="v" id="s">—</div></div>
<footer>{{H(t.Footer)}}</footer>
<script>
const off={{JsonSerializer.Serialize(t.Offline)}};
function f(v,u){return v===null||v===undefined?'—':v+u}
async function tick(){try{const r=await fetch('data',{cache:'no-store'});const d=await r.json();
document.getElementById('q').textContent=d.offline?off:d.quality;
document.getElementById('p').textContent=f(d.ping,' ms');document.getElementById('j').textContent=f(d.jitter,' ms');
document.getElementById('s').textContent=f(d.loss,' %');}catch(e){document.getElementById('q').textContent=off}
}
tick();setInterval(tick,2000);
</script></body></html>
""";
    }

    /// <summary>The IPv4 address of the first adapter (up, not loopback) that has an IPv4 gateway.</summary>
    private string? Address()
    {
        if (_loopbackOnly) return "127.0.0.1";
        try { return _s.Facts.GetAdapters().FirstOrDefault(a => a.IsDefaultRoute && a.IPv4.Length > 0)?.IPv4; }
        catch { return null; }
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _s.GameSettingsChanged -= OnSettingsChanged;
        _s.License.StatusChanged -= OnLicenseChanged;
        _viewerTimer?.Dispose();
        // The firewall rule stays while the option is on; it is journaled and removed when turned off.
        HttpListener? l;
        lock (_lock) { l = _listener; _listener = null; }
        try { l?.Close(); } catch { }
        if (Instance == this) Instance = null;
    }
}
