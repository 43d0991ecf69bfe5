/*
 * Talks to Keygen's licensing API over HttpClient: password login with an optional one-time code,
 * user and licence lookups, token revocation, key validation scoped to a hardware fingerprint, and
 * machine activation. Each API method builds a JSON:API request and sends it through SendAsync.
 * SendAsync adds auth and asks for Ed25519 signatures, maps transport failures and 429 replies to
 * KeygenException, and checks the signature and Date freshness of successful or signed responses
 * before parsing the body. Each caller then checks Reply.Success and turns known error codes into
 * specific KeygenErrorKind values, falling back to Reply.ToException. Bodies are read inside Read,
 * so malformed JSON becomes a KeygenException. The injected clock is shared by the freshness check
 * and by Retry-After handling.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Licensing;

/// <summary>
/// HTTP client for the Keygen endpoints PelbeVan uses.  Signed responses are verified
/// before they are trusted.
/// </summary>
/// <remarks>
/// <para>API note: login uses <c>POST /tokens</c> with Basic auth and a <c>meta.otp</c>
/// second factor.</para>
/// </remarks>
public sealed class KeygenClient
{
    /// <summary>
    /// Media type sent both as the Accept header and as the request body's Content-Type.
    /// </summary>
    private const string JsonApi = "application/vnd.api+json";

    /// <summary>
    /// Pulls name="value" pairs out of the Keygen-Signature header; a value cannot contain a double
    /// quote, and text between pairs (commas, spaces) is ignored.
    /// </summary>
    private static readonly Regex SigParam = new(
        "(\\w+)=\"([^\"]*)\"", RegexOptions.Compiled);

    private readonly HttpClient _http;
    private readonly LicensingConfig _cfg;
    private readonly Ed25519Verifier _verifier;
    /// <summary>
    /// Source of the current time for the Date freshness check and for turning a Retry-After date
    /// into a delay; the constructor defaults it to DateTimeOffset.UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    public KeygenClient(HttpClient http, LicensingConfig cfg, Func<DateTimeOffset>? clock = null)
    {
        _http = http;
        _cfg = cfg;
        // Parsed once here, so every response verification reuses the same key.
        _verifier = Ed25519Verifier.FromHex(cfg.PublicKeyHex);
        _now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Prefix for every endpoint. SendAsync resolves it with new Uri(BaseUrl, path); because it
    /// starts with '/', any path already in BaseUrl is replaced and only scheme, host and port are
    /// kept.
    /// </summary>
    private string AccountPath => $"/v1/accounts/{_cfg.AccountId}";

    // ── User authentication ──────────────────────────────────────────────

    /// <summary>
    /// Password login (HTTP Basic on <c>POST /tokens</c>) with the 2FA code in
    /// <c>meta.otp</c> when <paramref name="otp"/> is non-blank.  A missing code is reported
    /// as <see cref="KeygenErrorKind.OtpRequired"/>, distinct from a wrong password.
    /// </summary>
    public async Task<KeygenToken> CreateUserTokenAsync(
        string email, string password, string? otp, CancellationToken ct = default)
    {
        string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{email}:{password}"));
        JsonObject? body = null;
        // The body is sent only when a code is given, otherwise the request has no content; a
        // blank or whitespace-only code counts as absent.
        if (!string.IsNullOrWhiteSpace(otp))
            body = new JsonObject { ["meta"] = new JsonObject { ["otp"] = otp!.Trim() } };

        Reply r = await SendAsync(HttpMethod.Post, AccountPath + "/tokens", body,
            new AuthenticationHeaderValue("Basic", credentials), ct).ConfigureAwait(false);

        if (!r.Success)
        {
            // The OTP codes are tested before the status, whatever the status is, so a reply
            // carrying OTP_REQUIRED or OTP_INVALID is not reported as a wrong password.
            string? code = r.ErrorCode;
            if (code == "OTP_REQUIRED")
                throw new KeygenException(KeygenErrorKind.OtpRequired,
                    Text.Of("Keygen.OtpRequired"), code);
            if (code == "OTP_INVALID")
                throw new KeygenException(KeygenErrorKind.OtpInvalid,
                    Text.Of("Keygen.OtpInvalid"), code);
            // 422 is grouped with 401, 403 and 404 as bad credentials; any other failure, such as
            // 402 or a 5xx, goes through the generic mapping in Reply.ToException.
            if (r.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                or HttpStatusCode.NotFound or HttpStatusCode.UnprocessableEntity)
                throw new KeygenException(KeygenErrorKind.InvalidCredentials,
                    Text.Of("Keygen.InvalidCredentials"), code);
            throw r.ToException();
        }

        return Read(() =>
        {
            // Both the token id and the secret are required: the id is what RevokeTokenAsync
            // deletes, and the secret is the Bearer value for the user calls. Expiry is optional
            // and null when missing or unparseable.
            JsonNode? data = r.Json?["data"];
            string? token = data?["attributes"]?["token"]?.GetValue<string>();
            string? tokenId = data?["id"]?.GetValue<string>();
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(tokenId))
                throw new KeygenException(KeygenErrorKind.Other, Text.Of("Keygen.UnexpectedLogin"));
            return new KeygenToken(tokenId, token, ParseDate(data?["attributes"]?["expiry"]));
        });
    }

    /// <summary>Run a body-reading step, converting a malformed 2xx body into a clean error
    /// instead of an unhandled <see cref="InvalidOperationException"/> on the worker thread.</summary>
    private static T Read<T>(Func<T> read)
    {
        // The filter parses as (InvalidOperationException and not KeygenException) or
        // FormatException. KeygenExceptions thrown inside the lambda therefore pass through
        // untouched, while GetValue type mismatches on a 2xx body become one generic Unreadable
        // error.
        try { return read(); }
        catch (Exception ex) when (ex is InvalidOperationException and not KeygenException or FormatException)
        {
            throw new KeygenException(KeygenErrorKind.Other, Text.Of("Keygen.Unreadable"));
        }
    }

    /// <summary>The signed-in user — their email field and the <c>lastHwidResetAt</c>
    /// metadata attribute.</summary>
    public async Task<KeygenUser> GetMeAsync(string userToken, CancellationToken ct = default)
    {
        Reply r = await SendAsync(HttpMethod.Get, AccountPath + "/me", null, Bearer(userToken), ct)
            .ConfigureAwait(false);
        if (!r.Success)
            throw r.ToException();

        return Read(() =>
        {
            JsonNode? data = r.Json?["data"];
            string? type = data?["type"]?.GetValue<string>();
            string? id = data?["id"]?.GetValue<string>();
            string? email = data?["attributes"]?["email"]?.GetValue<string>();
            // A successful reply whose data is not a users resource is treated as bad credentials,
            // not as an unreadable body.
            if (type != "users" || string.IsNullOrEmpty(id))
                throw new KeygenException(KeygenErrorKind.InvalidCredentials, Text.Of("Keygen.InvalidCredentials"));
            DateTimeOffset? lastReset = null;
            // The reset time is optional metadata: a non-string or unparseable value yields null,
            // and a value without an offset is taken as UTC before it is normalised.
            JsonNode? raw = data?["attributes"]?["metadata"]?["lastHwidResetAt"];
            if (raw is JsonValue v && v.TryGetValue<string>(out string? s)
                && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset dt))
                lastReset = dt.ToUniversalTime();
            // A missing email becomes an empty string; id is known to be non-empty from the check
            // above.
            return new KeygenUser(id!, email ?? "", lastReset);
        });
    }

    /// <summary>The signed-in user's licences, from a single request with a 10-row page.</summary>
    public async Task<IReadOnlyList<KeygenLicense>> GetMyLicensesAsync(
        string userToken, CancellationToken ct = default)
    {
        // Only one page is requested, so at most 10 licences come back.
        Reply r = await SendAsync(HttpMethod.Get, AccountPath + "/licenses?limit=10",
            null, Bearer(userToken), ct).ConfigureAwait(false);
        if (!r.Success)
            throw r.ToException();

        return Read(() =>
        {
            // A missing or non-array data gives an empty list. Entries whose id is absent or not a
            // string are dropped, and a missing key is kept as an empty string.
            JsonArray data = r.Json?["data"] as JsonArray ?? new JsonArray();
            return data.Select(l =>
            {
                string id = (l?["id"] as JsonValue)?.TryGetValue<string>(out string? s) == true ? s : "";
                string key = (l?["attributes"]?["key"] as JsonValue)?.TryGetValue<string>(out string? k) == true ? k : "";
                return new KeygenLicense(id, key);
            }).Where(l => l.Id.Length > 0).ToList();
        });
    }

    /// <summary>The licence's current machines.</summary>
    public async Task<IReadOnlyList<KeygenMachine>> GetMachinesAsync(
        string licenseKey, string licenseId, CancellationToken ct = default)
    {
        // Authenticates with the licence key, not a user token; the id is escaped so it forms a
        // single path segment.
        Reply r = await SendAsync(HttpMethod.Get,
            AccountPath + "/licenses/" + Uri.EscapeDataString(licenseId) + "/machines",
            null, LicenseAuth(licenseKey), ct).ConfigureAwait(false);
        if (!r.Success)
            throw r.ToException();

        return Read(() =>
        {
            // Same filtering as for licences: machines without a string id are dropped, and
            // created is parsed leniently and is null when absent.
            JsonArray data = r.Json?["data"] as JsonArray ?? new JsonArray();
            return data.Select(m =>
            {
                string id = (m?["id"] as JsonValue)?.TryGetValue<string>(out string? s) == true ? s : "";
                string fp = (m?["attributes"]?["fingerprint"] as JsonValue)?.TryGetValue<string>(out string? f) == true ? f : "";
                return new KeygenMachine(id, fp, ParseDate(m?["attributes"]?["created"]));
            }).Where(m => m.Id.Length > 0).ToList();
        });
    }

    /// <summary>Revoke a user token (logout).</summary>
    public async Task RevokeTokenAsync(string userToken, string tokenId, CancellationToken ct = default)
    {
        Reply r = await SendAsync(HttpMethod.Delete, AccountPath + "/tokens/" + Uri.EscapeDataString(tokenId),
            null, Bearer(userToken), ct).ConfigureAwait(false);
        if (!r.Success)
            throw r.ToException();
    }

    // ── License actions ──────────────────────────────────────────────────

    /// <summary>Validate a key scoped to the fingerprint and its HWID components.  The user
    /// id, when present, is added to the scope.</summary>
    public async Task<ValidationResult> ValidateKeyAsync(
        string licenseKey, string fingerprint, IEnumerable<HardwareComponent> components,
        string? userId, CancellationToken ct = default)
    {
        // Fresh nonce per call, which the reply must echo. RandomNonce's first draw is
        // 1..2147483646 and its second 0..999, so 5 and 123 give 5123. The full range is 1000 to
        // 2147483646999, below 2^53.
        long nonce = RandomNonce();
        JsonObject scope = new()
        {
            ["fingerprint"] = fingerprint,
            ["components"] = new JsonArray(components.Select(c => (JsonNode)JsonValue.Create(c.Fingerprint)!).ToArray()),
        };
        // The user scope is added only for a non-empty id; null and "" both leave it out.
        if (!string.IsNullOrEmpty(userId))
            scope["user"] = userId;
        JsonObject body = new()
        {
            ["meta"] = new JsonObject { ["key"] = licenseKey, ["nonce"] = nonce, ["scope"] = scope },
        };

        // No Authorization header: the key in meta.key is the credential for this action.
        Reply r = await SendAsync(HttpMethod.Post, AccountPath + "/licenses/actions/validate-key",
            body, null, ct).ConfigureAwait(false);
        if (!r.Success)
        {
            // A 404 is reported as an unknown key with its own message instead of the generic
            // not-found text.
            if (r.Status == HttpStatusCode.NotFound)
                throw new KeygenException(KeygenErrorKind.NotFound, Text.Of("Keygen.KeyNotFound"), r.ErrorCode);
            throw r.ToException();
        }

        return Read(() =>
        {
            JsonNode? meta = r.Json?["meta"];
            // Only a mismatched nonce fails; a reply without meta.nonce is accepted. A mismatch is
            // reported with the same BadSignature kind as a failed signature check.
            long? echoed = meta?["nonce"]?.GetValue<long>();
            if (echoed.HasValue && echoed != nonce)
                throw new KeygenException(KeygenErrorKind.BadSignature, Text.Of("Keygen.Replayed"));
            JsonNode? data = r.Json?["data"];
            // Missing fields take defaults rather than failing: valid becomes false and code
            // becomes UNKNOWN. Signed carries the response data checked in SendAsync, and Nonce
            // the value that was sent.
            return new ValidationResult(
                Valid: meta?["valid"]?.GetValue<bool>() ?? false,
                Code: meta?["code"]?.GetValue<string>() ?? "UNKNOWN",
                Detail: meta?["detail"]?.GetValue<string>(),
                LicenseId: data?["id"]?.GetValue<string>(),
                LicenseExpiry: ParseDate(data?["attributes"]?["expiry"]),
                Signed: r.Signed,
                Nonce: nonce,
                Kind: (data?["attributes"]?["metadata"]?["kind"] as JsonValue)?.TryGetValue<string>(out string? k) == true ? k : null);
        });
    }

    /// <summary>Activate the device: register one machine carrying its components,
    /// authenticating with the license key.</summary>
    public async Task<KeygenMachine> ActivateAsync(
        string licenseKey, string licenseId, string fingerprint,
        IEnumerable<HardwareComponent> components, CancellationToken ct = default)
    {
        // Each hardware component becomes a JSON:API components resource with its fingerprint and
        // name, sent inline as a relationship of the new machine.
        JsonArray comps = new(components.Select(c => (JsonNode)new JsonObject
        {
            ["type"] = "components",
            ["attributes"] = new JsonObject { ["fingerprint"] = c.Fingerprint, ["name"] = c.Name },
        }).ToArray());

        // Platform and machine name are fixed strings. The machine is linked to the licence by id,
        // while the key in the Authorization header authenticates the request.
        JsonObject body = new()
        {
            ["data"] = new JsonObject
            {
                ["type"] = "machines",
                ["attributes"] = new JsonObject { ["fingerprint"] = fingerprint, ["platform"] = "Windows", ["name"] = "PelbeVan" },
                ["relationships"] = new JsonObject
                {
                    ["license"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "licenses", ["id"] = licenseId } },
                    ["components"] = new JsonObject { ["data"] = comps },
                },
            },
        };

        Reply r = await SendAsync(HttpMethod.Post, AccountPath + "/machines", body,
            LicenseAuth(licenseKey), ct).ConfigureAwait(false);
        if (!r.Success)
        {
            // All error codes are searched, not just the first. Any code containing MACHINE_LIMIT,
            // or exactly TOO_MANY_MACHINES, maps to MachineLimit; any code containing
            // FINGERPRINT_TAKEN maps to FingerprintTaken.
            IReadOnlyList<string> codes = r.ErrorCodes;
            if (codes.Any(c => c.Contains("MACHINE_LIMIT", StringComparison.Ordinal)) || codes.Contains("TOO_MANY_MACHINES"))
                throw new KeygenException(KeygenErrorKind.MachineLimit, Text.Of("Keygen.MachineLimit"), r.ErrorCode);
            if (codes.Any(c => c.Contains("FINGERPRINT_TAKEN", StringComparison.Ordinal)))
                throw new KeygenException(KeygenErrorKind.FingerprintTaken, Text.Of("Keygen.FingerprintTaken"), r.ErrorCode);
            // Only 401 maps to KeyRejected here; 403 and other statuses fall through to
            // ToException.
            if (r.Status == HttpStatusCode.Unauthorized)
                throw new KeygenException(KeygenErrorKind.Forbidden, Text.Of("Keygen.KeyRejected"), r.ErrorCode);
            throw r.ToException();
        }
        return Read(() =>
        {
            JsonNode? data = r.Json?["data"];
            string? id = data?["id"]?.GetValue<string>();
            if (string.IsNullOrEmpty(id))
                throw new KeygenException(KeygenErrorKind.Other, Text.Of("Keygen.UnexpectedActivation"));
            // If the reply omits the fingerprint, the one that was sent is used; the creation time
            // is left null.
            return new KeygenMachine(id!, data?["attributes"]?["fingerprint"]?.GetValue<string>() ?? fingerprint, null);
        });
    }

    // ── Signed-response verification ─────────────────────────────────────

    /// <summary>
    /// Keygen's Ed25519 response scheme: headers <c>Date: &lt;http-date&gt;</c> and
    /// <c>Keygen-Signature: keyid="…", algorithm="ed25519", signature="&lt;base64&gt;",
    /// headers="…"</c>; the signed data is
    /// <c>(request-target): &lt;method&gt; &lt;path&gt;\nhost: &lt;host&gt;\ndate: &lt;date&gt;\ndigest: sha-256=&lt;b64 of body&gt;</c>.
    /// </summary>
    public bool VerifySignature(SignedResponse r)
    {
        // A missing signature header or Date fails at once; nothing is verified without both.
        if (string.IsNullOrEmpty(r.SignatureHeader) || string.IsNullOrEmpty(r.Date))
            return false;
        // Parameter names match case-insensitively. A name repeated in the header is refused.
        ImmutableDictionary<string, string> parts;
        try
        {
            // ToDictionary throws ArgumentException on a duplicate key under the case-insensitive
            // comparer, and the catch turns that into a failed check.
            parts = SigParam.Matches(r.SignatureHeader)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value, StringComparer.OrdinalIgnoreCase)
                .ToImmutableDictionary(StringComparer.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
        // Only algorithm ed25519 is accepted, in any letter case.
        if (!parts.TryGetValue("algorithm", out string? alg) || !string.Equals(alg, "ed25519", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!parts.TryGetValue("signature", out string? sigB64))
            return false;
        // keyid identifies the signing key — guard against a response signed by another
        // account's key.
        if (parts.TryGetValue("keyid", out string? keyid) && !string.Equals(keyid, _cfg.AccountId, StringComparison.OrdinalIgnoreCase))
            return false;
        byte[] sig;
        // Malformed base64 yields a failed verification instead of an exception.
        try { sig = Convert.FromBase64String(sigB64!); }
        catch (FormatException) { return false; }
        // The headers parameter of the signature header is never read; the signed data is always
        // the fixed four-line layout built by SigningData.
        return _verifier.Verify(SigningData(r), sig);
    }

    public static byte[] SigningData(SignedResponse r)
    {
        // The digest hashes the body string re-encoded as UTF-8. The method is lowercased, and the
        // path and query come from the request URI, not from the response.
        string digest = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(r.Body)));
        string data = $"(request-target): {r.Method.ToLowerInvariant()} {r.PathAndQuery}\n" +
                      $"host: {r.Host}\n" +
                      $"date: {r.Date}\n" +
                      $"digest: sha-256={digest}";
        return Encoding.UTF8.GetBytes(data);
    }

    /// <summary>
    /// Only the RFC 1123 form (the "r" pattern) parses; any other form returns null, which
    /// SendAsync reports as clock skew.
    /// </summary>
    public static DateTimeOffset? ParseHttpDate(string value) =>
        DateTimeOffset.TryParseExact(value, "r", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out DateTimeOffset dt) ? dt : null;

    // ── Helpers ────────────────────────────────────────────────────────────

    private static AuthenticationHeaderValue Bearer(string token) => new("Bearer", token);
    /// <summary>
    /// Keygen's licence-key scheme: the key is the credential of an "Authorization: License"
    /// header.
    /// </summary>
    private static AuthenticationHeaderValue LicenseAuth(string key) => new("License", key);

    /// <summary>Random positive nonce, expected back in the validate-key response.</summary>
    private static long RandomNonce() =>
        (long)RandomNumberGenerator.GetInt32(1, int.MaxValue) * 1000 + RandomNumberGenerator.GetInt32(0, 1000);

    private sealed record Reply(
        HttpStatusCode Status, bool Success, JsonNode? Json, SignedResponse Signed)
    {
        /// <summary>
        /// Collects the string code of each entry in the errors array and skips entries without
        /// one; a body that is not JSON or has no errors array gives an empty list.
        /// </summary>
        public IReadOnlyList<string> ErrorCodes =>
            Json?["errors"] is JsonArray errors
                ? errors.Select(e => e?["code"] is JsonValue v && v.TryGetValue<string>(out string? code) ? code : null)
                        .OfType<string>().ToList()
                : Array.Empty<string>();

        /// <summary>
        /// The first code, or null when there is none; it serves both as the exception's code and
        /// in the fallback message.
        /// </summary>
        public string? ErrorCode => ErrorCodes.FirstOrDefault();

        public KeygenException ToException()
        {
            // Mapping order: 402 is a plan limit, 401 and 403 are forbidden, 404 is not found, any
            // 5xx is a network-type outage, and everything else is Other, with the code in the
            // message when present.
            if (Status == HttpStatusCode.PaymentRequired)
                return new KeygenException(KeygenErrorKind.PlanLimit, Text.Of("Keygen.PlanLimit"), ErrorCode);
            if (Status is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                return new KeygenException(KeygenErrorKind.Forbidden, Text.Of("Keygen.Forbidden"), ErrorCode);
            if (Status == HttpStatusCode.NotFound)
                return new KeygenException(KeygenErrorKind.NotFound, Text.Of("Keygen.NotFound"), ErrorCode);
            if ((int)Status >= 500)
                return new KeygenException(KeygenErrorKind.Network, Text.Of("Keygen.Unavailable"), ErrorCode);
            return new KeygenException(KeygenErrorKind.Other,
                ErrorCode is null ? Text.Of("Keygen.Error") : Text.Of("Keygen.ErrorCode", ErrorCode), ErrorCode);
        }
    }

    private async Task<Reply> SendAsync(
        HttpMethod method, string path, JsonNode? body, AuthenticationHeaderValue? auth, CancellationToken ct)
    {
        Uri uri = new(_cfg.BaseUrl, path);
        using HttpRequestMessage req = new(method, uri);
        req.Headers.Accept.ParseAdd(JsonApi);
        // Ask for Ed25519-signed responses.
        req.Headers.TryAddWithoutValidation("Keygen-Accept-Signature", "algorithm=\"ed25519\"");
        if (auth is not null)
            req.Headers.Authorization = auth;
        if (body is not null)
        {
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonApi);
        }

        HttpResponseMessage resp;
        try
        {
            // A cancelled ct is rethrown as is. A TaskCanceledException without cancellation, such
            // as an HttpClient timeout, reaches the second filter and becomes Network. The filter
            // order matters because TaskCanceledException is itself an OperationCanceledException.
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new KeygenException(KeygenErrorKind.Network, Text.Of("Keygen.Unreachable"));
        }

        using (resp)
        {
            // The body is read before any status check because it is needed both for the signature
            // digest and for the error codes.
            string raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // 429: honour the server's own Retry-After (relative or HTTP-date form) so the
            // caller's backoff is the server's, not a guess.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // Delta is used when present. Otherwise an HTTP-date is converted with the
                // injected clock, and with no Retry-After at all the delay is 30 seconds. A date
                // already past gives a negative span, clamped to 1 second. The message rounds
                // seconds up, so 2.3 s shows as 3. This runs before signature checks, so a 429
                // throws whether signed or not.
                TimeSpan? retry = resp.Headers.RetryAfter?.Delta
                    ?? (resp.Headers.RetryAfter?.Date is DateTimeOffset when ? when - _now() : TimeSpan.FromSeconds(30));
                if (retry < TimeSpan.Zero)
                    retry = TimeSpan.FromSeconds(1);
                throw new KeygenException(KeygenErrorKind.RateLimited,
                    Text.Of("Keygen.RateLimited", (int)Math.Ceiling(retry!.Value.TotalSeconds)), "TOO_MANY_REQUESTS", retry);
            }

            // Rebuilds what the server signed from the request side. Host carries the port only
            // when it is non-default (e.g. host:8443), and Date and signature are the raw header
            // text.
            SignedResponse signed = new()
            {
                Method = method.Method,
                PathAndQuery = uri.PathAndQuery,
                Host = uri.IsDefaultPort ? uri.Host : uri.Authority,
                Date = Header(resp, "Date") ?? "",
                SignatureHeader = Header(resp, "Keygen-Signature") ?? "",
                Body = raw,
            };

            // SECURITY: reject a response whose signature is missing (when we expect one — on
            // success it must be signed) or whose Date is outside the freshness window.
            if (resp.IsSuccessStatusCode || signed.SignatureHeader.Length > 0)
            {
                // Runs for every 2xx reply and for any error reply that carries a signature; an
                // unsigned error reply skips both checks. The age check uses the absolute
                // difference, so with a 5-minute MaxResponseAge a Date 6 minutes ahead fails just
                // as one 6 minutes old does.
                if (!VerifySignature(signed))
                    throw new KeygenException(KeygenErrorKind.BadSignature, Text.Of("Keygen.BadSignature"));
                DateTimeOffset? date = ParseHttpDate(signed.Date);
                if (date is null || (_now() - date.Value).Duration() > _cfg.MaxResponseAge)
                    throw new KeygenException(KeygenErrorKind.ClockSkew, Text.Of("Keygen.ClockSkew"));
            }

            // An empty body leaves json null. Unparseable JSON fails only for 2xx; for an error
            // status json stays null and the caller maps by status alone.
            JsonNode? json = null;
            if (raw.Length > 0)
            {
                try { json = JsonNode.Parse(raw); }
                catch (System.Text.Json.JsonException)
                {
                    if (resp.IsSuccessStatusCode)
                        throw new KeygenException(KeygenErrorKind.Other, Text.Of("Keygen.Unreadable"));
                }
            }
            return new Reply(resp.StatusCode, resp.IsSuccessStatusCode, json, signed);
        }
    }

    /// <summary>
    /// Reads through NonValidated so the Date value is kept exactly as sent, as the signing data
    /// must reproduce it.
    /// </summary>
    private static string? Header(HttpResponseMessage resp, string name) =>
        resp.Headers.NonValidated.TryGetValues(name, out var v) ? v.ToString() : null;

    /// <summary>
    /// Lenient date read: a null node, a non-string value (GetValue throws and is caught) or
    /// unparseable text all give null, and a value without an offset is treated as UTC.
    /// </summary>
    private static DateTimeOffset? ParseDate(JsonNode? node)
    {
        if (node is null)
            return null;
        try
        {
            return DateTimeOffset.TryParse(node.GetValue<string>(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTimeOffset dt) ? dt : null;
        }
        catch
        {
            return null;
        }
    }
}
