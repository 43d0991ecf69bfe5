using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Diagnostics;

public sealed record SpeedResult(double Mbps, string Server);

/// <summary>
/// Live progress for the UI: the throughput of the samples observed in the
/// last interval, in Mbps.
/// </summary>
public sealed record SpeedSample(string Server, double? Mbps);

public sealed class SpeedTestService : ISpeedTestProvider, IDisposable
{
    private readonly HttpClient _http;
    private readonly IReadOnlyList<SpeedTestServer> _servers;
    private readonly TimeSpan _responseTimeout;
    private int _preferred;

    /// <summary>
    /// This is always the first server's name, not the preferred one.
    /// </summary>
    public string Name => _servers[0].Name;
    public bool PublishesResults => false;
    public int? FixedSeconds => null;

    public SpeedTestService(
        IReadOnlyList<SpeedTestServer>? servers = null,
        HttpClient? http = null,
        string? userAgent = null,
        TimeSpan? responseTimeout = null)
    {
        // A null or empty list falls back to the defaults.
        _servers = servers is { Count: > 0 } ? servers : SpeedTestServer.Defaults;
        _responseTimeout = responseTimeout ?? TimeSpan.FromSeconds(8);

        // No client-wide timeout: it would cap the whole measurement. Each
        // request is bounded by the measurement's own cancellation instead.
        _http = http ?? new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(8),
        })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        // A client passed in with its own User-Agent keeps it.
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
        {
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent ?? DefaultUserAgent);
        }
    }

    /// <summary>
    /// User-Agent for the speed test requests: the product name and version.
    /// </summary>
    public static string DefaultUserAgent => "PelbeVan/" +
        (typeof(SpeedTestService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    /// <summary>The test servers in failover order.</summary>
    public IReadOnlyList<SpeedTestServer> Servers => _servers;

    /// <summary>
    /// The longest a measurement can take when every server is tried in turn,
    /// each with its window plus a small grace.
    /// </summary>
    public TimeSpan MaxDuration(int seconds) =>
        TimeSpan.FromSeconds(_servers.Count * (seconds + 2));

    public Task<SpeedResult> MeasureDownloadAsync(int seconds, int streams,
        IProgress<SpeedSample>? live, CancellationToken ct) =>
        WithFallbackAsync(
            s => MeasureDownloadOnAsync(s, seconds, streams, live, ct),
            live, ct);

    public Task<SpeedResult> MeasureUploadAsync(int seconds, int streams,
        IProgress<SpeedSample>? live, CancellationToken ct) =>
        WithFallbackAsync(
            s => MeasureUploadOnAsync(s, seconds, streams, live, ct),
            live, ct);

    /// <summary>
    /// Runs the measurement against each server in order, starting from the
    /// last one that worked. A failure moves on to the next server; if none
    /// works, the first failure is thrown.
    /// </summary>
    private async Task<SpeedResult> WithFallbackAsync(
        Func<SpeedTestServer, Task<double>> measure,
        IProgress<SpeedSample>? live, CancellationToken ct)
    {
        LocalizedException? first = null;
        var start = Volatile.Read(ref _preferred);
        for (var k = 0; k < _servers.Count; k++)
        {
            // The order wraps from the preferred server. Example: with 3 servers and preferred 2,
            // the order is 2, 0, 1.
            var i = (start + k) % _servers.Count;
            var server = _servers[i];

            // Clears the previous figure before this server is tried.
            live?.Report(new SpeedSample(server.Name, null));

            try
            {
                var mbps = await measure(server).ConfigureAwait(false);
                // Concurrent measurements may race here, and the last success wins.
                Volatile.Write(ref _preferred, i);
                return new SpeedResult(mbps, server.Name);
            }
            catch (LocalizedException e) when (!ct.IsCancellationRequested)
            {
                // Only the first failure is kept. Under the caller's cancellation the exception is
                // not caught here. Other exception types skip the fallback entirely.
                first ??= e;
            }
        }

        throw first!;
    }

    private async Task<double> MeasureDownloadOnAsync(
        SpeedTestServer server, int seconds, int streams,
        IProgress<SpeedSample>? live, CancellationToken ct)
    {
        long total = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The window starts before the streams start, so connection setup is inside it.
        stop.CancelAfter(TimeSpan.FromSeconds(seconds));

        var url = string.Format(CultureInfo.InvariantCulture, server.DownloadUrlFormat,
            server.ChunkBytes, Math.Max(1L, server.ChunkBytes / 1_000_000));
        var errors = new ErrorBag();

        return await RunAsync(server, streams, () => Loop(async () =>
        {
            var buffer = new byte[64 * 1024];
            using var resp = await SendWithResponseTimeoutAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url), stop.Token, errors)
                .ConfigureAwait(false);
            // This is set once headers arrive, whatever the status. Failure uses it to tell an
            // interrupted transfer from an unreachable server.
            Interlocked.Exchange(ref errors.Responded, 1);
            if (!resp.IsSuccessStatusCode)
            {
                // The status is carried on the exception so Loop and Failure can tell 4xx, 429 and
                // 5xx apart.
                throw new HttpRequestException(null, null, resp.StatusCode);
            }

            await using var s = await resp.Content.ReadAsStreamAsync(stop.Token).ConfigureAwait(false);
            while (await s.ReadAsync(buffer, stop.Token).ConfigureAwait(false) is > 0 and var n)
            {
                Interlocked.Add(ref total, n);
            }
        }, stop.Token, errors),
            () => Interlocked.Read(ref total), seconds, live, ct, stop, errors).ConfigureAwait(false);
    }

    private async Task<double> MeasureUploadOnAsync(
        SpeedTestServer server, int seconds, int streams,
        IProgress<SpeedSample>? live, CancellationToken ct)
    {
        long total = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stop.CancelAfter(TimeSpan.FromSeconds(seconds));

        var errors = new ErrorBag();

        return await RunAsync(server, streams, () => Loop(async () =>
        {
            // Counted as it is written, so the live rate follows the transfer
            // while the request is still in flight.
            long mine = 0;
            try
            {
                using var resp = await SendWithResponseTimeoutAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, server.UploadUrl)
                    {
                        Content = new GeneratedContent(server.ChunkBytes,
                            n =>
                            {
                                Interlocked.Add(ref total, n);
                                // This request's own count, so a rollback removes only what this
                                // request added, not what other streams added.
                                mine += n;
                            }, stop.Token),
                    },
                    stop.Token, errors).ConfigureAwait(false);
                Interlocked.Exchange(ref errors.Responded, 1);
                if (!resp.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(null, null, resp.StatusCode);
                }

                // A success status with no body bytes written counts as a failure, so it is
                // retried and not taken as a result.
                if (mine == 0)
                {
                    throw new IOException("Upload body was not sent.");
                }
            }
            catch when (!stop.IsCancellationRequested)
            {
                // A failed or timed-out request must not count as uploaded data.
                Interlocked.Add(ref total, -mine);
                throw;
            }
        }, stop.Token, errors),
            () => Interlocked.Read(ref total), seconds, live, ct, stop, errors).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the request with a timeout that covers only the wait for the
    /// response headers.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithResponseTimeoutAsync(
        Func<HttpRequestMessage> make, CancellationToken stop, ErrorBag errors)
    {
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(stop);
        headers.CancelAfter(_responseTimeout);
        using var req = make();
        try
        {
            // Headers-read completion lets the body be streamed and counted as it arrives. The
            // header timeout does not apply to the body read, which is bound only by the stop.
            return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, headers.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            Interlocked.Exchange(ref errors.Silent, 1);
            throw new TimeoutException("No response from the speed test server.");
        }
    }

    /// <summary>
    /// Runs the streams until the stop fires or all of them end, reporting the
    /// live rate every 250 ms. The rate is measured between the warm-up and
    /// the end of the run, not over the whole run.
    /// </summary>
    private static async Task<double> RunAsync(
        SpeedTestServer server, int streams,
        Func<Task> worker, Func<long> readBytes,
        int seconds, IProgress<SpeedSample>? live, CancellationToken userCt,
        CancellationTokenSource stop, ErrorBag errors)
    {
        // At least one stream runs even when streams is zero or negative.
        var tasks = Enumerable.Range(0, Math.Max(1, streams)).Select(_ => Task.Run(worker)).ToArray();
        var sw = Stopwatch.StartNew();
        // The warm-up is a third of the window, capped at 1.5 s. Example: 10 s gives 1.5 s, and 3
        // s gives 1 s.
        var warmup = TimeSpan.FromSeconds(Math.Min(1.5, seconds / 3.0));
        long bytesAtWarmup = -1;
        TimeSpan timeAtWarmup = TimeSpan.Zero;
        long lastBytes = 0;
        TimeSpan lastT = TimeSpan.Zero;

        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(250, stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            var t = sw.Elapsed;
            var now = readBytes();

            var dt = (t - lastT).TotalSeconds;
            if (dt > 0 && now > 0 && t >= TimeSpan.FromSeconds(0.5))
            {
                // Upload failures subtract their bytes again, so the total can drop between ticks.
                // The floor keeps the live rate from going negative. Example: 2,500,000 bytes in
                // 0.25 s reads as 2.5e6 * 8 / 0.25 / 1e6 = 80 Mbps.
                live?.Report(new SpeedSample(server.Name, Math.Max(0, (now - lastBytes) * 8.0 / dt / 1e6)));
            }
            lastBytes = now;
            lastT = t;

            // The baseline is taken at the first tick at or after the warm-up, so it can trail it
            // by up to one 250 ms tick.
            if (bytesAtWarmup < 0 && t >= warmup)
            {
                bytesAtWarmup = now;
                timeAtWarmup = t;
            }

            if (tasks.All(x => x.IsCompleted))
            {
                break;
            }
        }

        // Cancelling here ends the workers when the loop exits because every task completed. It
        // has no effect if the stop had already fired.
        stop.Cancel();

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed stream must not fail the rate; it is
            // read back from the bytes below.
        }

        // Only the caller's cancellation wins; the stop the rate itself asks
        // for must not read as a cancelled test.
        userCt.ThrowIfCancellationRequested();

        // This is read after every worker has finished, so rollbacks of failed uploads are already
        // applied.
        var finalBytes = readBytes();
        // The end time includes the wait for the streams to wind down after the stop.
        var end = sw.Elapsed;
        // No bytes at all is a failure, even when no error was recorded.
        if (finalBytes <= 0)
        {
            throw Failure(server, errors);
        }

        // Without a usable warm-up baseline the whole run is measured.
        if (bytesAtWarmup < 0 || bytesAtWarmup >= finalBytes)
        {
            bytesAtWarmup = 0;
            timeAtWarmup = TimeSpan.Zero;
        }
        var dtTotal = (end - timeAtWarmup).TotalSeconds;
        var dBytes = finalBytes - bytesAtWarmup;
        // The rate covers only the span after the baseline. Example: 15,000,000 bytes at 1.5 s and
        // 100,000,000 at 10 s give 85e6 * 8 / 8.5 / 1e6 = 80 Mbps. A zero span yields 0 rather
        // than a division by zero.
        return dtTotal <= 0 ? 0 : (dBytes * 8.0 / dtTotal / 1e6);
    }

    /// <summary>
    /// Maps how a stream ended to the failure a UI should show. NoResponse
    /// means the stream never got HTTP response headers back -- distinct
    /// from a server that answered and then refused.
    /// </summary>
    private static LocalizedException Failure(SpeedTestServer server, ErrorBag errors)
    {
        var cause = errors.Last;
        if (cause is HttpRequestException { StatusCode: { } code })
        {
            return StatusFailure(server.Name, code, cause);
        }

        // No recorded error and no response covers streams that were stopped before any headers
        // came back.
        if (cause is TimeoutException ||
            (cause is null && Volatile.Read(ref errors.Silent) == 0 && Volatile.Read(ref errors.Responded) == 0))
        {
            return new LocalizedException(Text.Of("Speed.NoResponse", server.Name), cause);
        }

        // An IOException counts as connected, including an upload body that was not sent.
        var responded = Volatile.Read(ref errors.Responded) == 1 || cause is IOException;

        // An I/O error under the request means the connection was made,
        // unless the connect itself was refused.
        if (!responded)
        {
            responded = cause?.InnerException is IOException io &&
                io.InnerException is not SocketException { SocketErrorCode: SocketError.ConnectionRefused };
        }

        return new LocalizedException(responded
            ? Text.Of("Speed.Interrupted", server.Name)
            : Text.Of("Speed.Unreachable", server.Name), cause);
    }

    /// <summary>The failure for a server that answered with a non-success status; the ndt7 test maps its
    /// statuses the same way.</summary>
    internal static LocalizedException StatusFailure(string server, HttpStatusCode code, Exception? cause)
    {
        if (code == HttpStatusCode.TooManyRequests)
        {
            return new LocalizedException(Text.Of("Speed.RateLimited", server), cause);
        }
        if (code >= HttpStatusCode.InternalServerError)
        {
            return new LocalizedException(Text.Of("Speed.ServerError", server, (int)code), cause);
        }
        // This covers every other non-success code, including 4xx codes other than 429.
        return new LocalizedException(Text.Of("Speed.Refused", server, (int)code), cause);
    }

    /// <summary>
    /// Runs the stream's worker again until the stop fires. The last error is
    /// kept to classify the outcome; a client error or three failures in a
    /// row end the stream.
    /// </summary>
    private static async Task Loop(Func<Task> once, CancellationToken stop, ErrorBag bag)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await once().ConfigureAwait(false);
                Volatile.Write(ref bag.Consecutive, 0);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception cause)
            {
                bag.Last = cause;
                // Client errors are not retried: they will not clear by
                // asking again.
                if (cause is HttpRequestException { StatusCode: { } code } && (int)code is >= 400 and < 500)
                {
                    // A 4xx ends only this stream. The others stop when they hit it themselves.
                    break;
                }
                // The bag is shared by every stream of a measurement, so any success resets the
                // count. The stream that sees the third failure in a row ends.
                if (Interlocked.Increment(ref bag.Consecutive) >= 3)
                {
                    break;
                }
                try
                {
                    await Task.Delay(300, stop).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The client is disposed even when it was passed in.
    /// </summary>
    public void Dispose() => _http.Dispose();

    private sealed class ErrorBag
    {
        /// <summary>
        /// These fields are shared by all streams of one measurement. The ints are used as counters
        /// and flags through Interlocked and Volatile. Last is written without synchronisation, so
        /// the last writer wins.
        /// </summary>
        public int Consecutive;
        public int Responded;
        public int Silent;
        public Exception? Last;
    }

    /// <summary>
    /// HttpContent that generates the given number of body bytes from one
    /// shared buffer instead of holding the whole body in memory. Reports the
    /// bytes as each write completes.
    /// </summary>
    private sealed class GeneratedContent : HttpContent
    {
        // One chunk for every request: a body can reach several hundred
        // megabytes per connection, and there is nothing to be gained from
        // allocating an equal one per request.
        private static readonly byte[] Chunk = CreateChunk();
        private static byte[] CreateChunk()
        {
            var b = new byte[64 * 1024];
            // The fixed seed gives the same bytes on every run.
            new Random(1234).NextBytes(b);
            return b;
        }

        private readonly long _length;
        private readonly Action<int> _onBytes;
        private readonly CancellationToken _ct;

        public GeneratedContent(long length, Action<int> onBytes, CancellationToken ct)
        {
            _length = length;
            _onBytes = onBytes;
            _ct = ct;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var left = _length;
            // A cancelled body ends shorter than its announced length.
            while (left > 0 && !_ct.IsCancellationRequested)
            {
                // The last write may be short. Example: 100,000 bytes are sent as 65,536 and then
                // 34,464.
                var n = (int)Math.Min(Chunk.Length, left);
                await stream.WriteAsync(Chunk.AsMemory(0, n), _ct).ConfigureAwait(false);
                // Bytes are reported only after the write completes.
                _onBytes(n);
                left -= n;
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // The length is known up front, so the body is sent with a Content-Length header.
            length = _length;
            return true;
        }
    }
}
