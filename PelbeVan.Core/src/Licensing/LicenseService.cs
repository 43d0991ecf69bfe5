using System.Text.Json.Nodes;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Licensing;

/// <summary>
/// Orchestrates Keygen activation and validation. Fails open: a server we cannot reach for a reason that is not
/// about the licence (outage, 5xx) leaves a previously verified licence usable for the grace period; refusals
/// (expired, signed out, wrong machine) stop immediately.
/// </summary>
public sealed class LicenseService : IOptimizationGate
{
    /// <summary>
    /// Used in both directions: for a clock set back against LastSeenUtc and for a proof dated
    /// ahead of the local clock.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    private readonly KeygenClient _client;
    private readonly LicenseStore _store;
    private readonly IHardwareProbe _probe;
    private readonly LicensingConfig _cfg;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public LicenseStatus Status { get; private set; } = LicenseStatus.SignedOut();
    public event EventHandler? StatusChanged;

    public LicenseService(KeygenClient client, LicenseStore store, IHardwareProbe probe, LicensingConfig cfg,
        Func<DateTimeOffset>? clock = null)
    {
        _client = client;
        _store = store;
        _probe = probe;
        _cfg = cfg;
        _now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public string? RememberedEmail => _store.Load()?.Email is { Length: > 0 } e ? e : null;

    /// <summary>
    /// True when this machine has activated the licence at some point, whether or not the activation is still
    /// valid.
    /// </summary>
    public bool HasLocalActivation
    {
        get
        {
            var d = _store.Load();
            // Needs both a fingerprint and a key, so a machine kept after sign-out does not count.
            return d is { MachineFingerprint.Length: > 0, LicenseKey.Length: > 0 };
        }
    }

    public Text? BlockReason => Status.AllowsOptimizations ? null : Text.Of("Lic.Locked", Status.Message);

    /// <param name="licenseKey">Key to activate. Empty signs in with the account's own licence: the first key on
    /// the account (or the one already active here) is used, and if there are several the free one is taken.</param>
    public async Task<SignInResult> SignInAsync(string email, string password, string? otp,
        string licenseKey = "", CancellationToken ct = default)
    {
        // Null is tolerated here although the parameters are non-nullable. Both fields are trimmed
        // before the emptiness checks.
        email = (email ?? "").Trim();
        licenseKey = (licenseKey ?? "").Trim();
        if (email.Length == 0 || string.IsNullOrEmpty(password))
            return Fail(Text.Of("Lic.MissingFields"));

        // One lock serialises sign-in, refresh and sign-out, so load-modify-save of the store
        // never interleaves.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            KeygenToken token;
            KeygenUser user;
            try
            {
                token = await _client.CreateUserTokenAsync(email, password, otp, ct).ConfigureAwait(false);
                user = await _client.GetMeAsync(token.Token, ct).ConfigureAwait(false);
            }
            catch (KeygenException ex) when (ex.Kind == KeygenErrorKind.OtpRequired)
            {
                // Status stays unchanged. The caller asks for the one-time code and calls again.
                return new SignInResult(false, ex.Text!, OtpRequired: true, Status);
            }
            catch (KeygenException ex) when (ex.Kind is KeygenErrorKind.InvalidCredentials
                or KeygenErrorKind.LoginDisabled or KeygenErrorKind.LockedOut)
            {
                // Wrong credentials, disabled login and lockout all show the same message.
                return Fail(Text.Of("Keygen.InvalidCredentials"));
            }
            catch (KeygenException ex)
            {
                return Fail(ex.Text!);
            }

            var snap = await _probe.ReadAsync(ct).ConfigureAwait(false);
            var current = HardwareFingerprint.Components(snap);

            var existing = _store.Load();
            var rememberedMachine = existing is { MachineFingerprint.Length: > 0 };
            // Reuse the machine this installation already registered, if any.
            var fingerprint = rememberedMachine ? existing!.MachineFingerprint : HardwareFingerprint.MachineFingerprint(current);
            // Reusing the stored components keeps the reference set from the first activation. It
            // is replaced only when a new activation succeeds.
            var reference = rememberedMachine ? existing!.Components : current.ToList();
            string? machineId = rememberedMachine ? existing!.MachineId : null;

            try
            {
                if (licenseKey.Length == 0)
                {
                    var (key, failure) = await FindAccountKeyAsync(token.Token, fingerprint, current, user.Id, ct)
                        .ConfigureAwait(false);
                    if (key is null)
                        return Fail(failure!);
                    licenseKey = key;
                }

                var v = await _client.ValidateKeyAsync(licenseKey, fingerprint, current, user.Id, ct).ConfigureAwait(false);
                // Activates only for codes NeedsActivation accepts. Other refusals fall through to
                // the !v.Valid branch below.
                if (!v.Valid && NeedsActivation(v.Code))
                {
                    if (v.LicenseId is null) return Fail(Text.Of("Lic.InvalidKey"));
                    try
                    {
                        var machine = await _client.ActivateAsync(licenseKey, v.LicenseId, fingerprint, current, ct)
                            .ConfigureAwait(false);
                        machineId = machine.Id;
                        reference = current.ToList();
                    }
                    catch (KeygenException ex) when (ex.Kind == KeygenErrorKind.MachineLimit)
                    {
                        var other = await OtherMachineAsync(false, licenseKey, v.LicenseId, user.LastHwidResetUtc, user.Email, null, ct)
                            .ConfigureAwait(false);
                        return Fail(other);
                    }
                    catch (KeygenException ex) when (ex.Kind == KeygenErrorKind.FingerprintTaken)
                    {
                        // Lost a registration race with ourselves; the machine exists now. Re-validate.
                    }
                    // Validates again after activation, or after FingerprintTaken, so the stored
                    // proof and nonce come from a successful validation.
                    v = await _client.ValidateKeyAsync(licenseKey, fingerprint, current, user.Id, ct).ConfigureAwait(false);
                }

                if (!v.Valid)
                {
                    var failed = StatusFromCode(v.Code, user.Email, expiry: v.LicenseExpiry, test: IsTestKind(v.Kind));
                    // Replaces the plain other-machine status with one that says when the licence
                    // may next change machine.
                    if (failed.State == LicenseState.OtherMachine)
                        failed = await OtherMachineAsync(v.Code == "COMPONENTS_SCOPE_MISMATCH", licenseKey,
                            v.LicenseId, user.LastHwidResetUtc, user.Email, null, ct).ConfigureAwait(false);
                    return Fail(failed);
                }
                // A valid answer can still carry an expiry in the past, so expiry is checked
                // against the local clock as well.
                if (IsPast(v.LicenseExpiry))
                    return Fail(ExpiredStatus(v.LicenseExpiry, IsTestKind(v.Kind), user.Email));

                var data = new StoredLicense
                {
                    Email = string.IsNullOrEmpty(user.Email) ? email : user.Email,
                    UserId = user.Id,
                    UserToken = token.Token,
                    UserTokenId = token.Id,
                    UserTokenExpiry = token.Expiry,
                    LicenseKey = licenseKey,
                    LicenseId = v.LicenseId ?? "",
                    LicenseExpiry = v.LicenseExpiry,
                    LicenseKind = v.Kind ?? "",
                    MachineId = machineId,
                    MachineFingerprint = fingerprint,
                    Components = reference,
                };
                RecordValidation(data, v);
                // Nothing is written until every check has passed. Failed sign-ins leave the
                // stored licence as it was.
                _store.Save(data);

                var status = Online(data);
                SetStatus(status);
                return new SignInResult(true, Text.Of("Lic.Activated"), false, status);
            }
            catch (KeygenException ex)
            {
                return Fail(ex.Text!);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>The server has no record of this hardware and nothing was refused for a reason activation fixes,
    /// so activating is safe and one round trip cheaper than letting validation fail first. NOT_FOUND is left out
    /// deliberately: it means the key or account is wrong, which activation repeats without changing.</summary>
    private static bool NeedsActivation(string? code) => code is "NO_MACHINE" or "NO_MACHINES"
        or "FINGERPRINT_SCOPE_MISMATCH";

    /// <summary>
    /// Re-validates the stored licence with the server. When the server cannot be used, the signed proof from the
    /// last successful validation decides whether the licence stays usable offline.
    /// </summary>
    public async Task<LicenseStatus> RefreshAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var data = _store.Load();
            if (data is null || data.LicenseKey.Length == 0 || data.MachineFingerprint.Length == 0)
                return SetStatus(LicenseStatus.SignedOut());

            var snap = await _probe.ReadAsync(ct).ConfigureAwait(false);
            var current = HardwareFingerprint.Components(snap);

            ValidationResult v;
            try
            {
                v = await _client.ValidateKeyAsync(data.LicenseKey, data.MachineFingerprint, current, data.UserId, ct).ConfigureAwait(false);
            }
            catch (KeygenException ex) when (ex.Kind == KeygenErrorKind.ClockSkew)
            {
                // The server rejected our timestamp: keep working offline if the proof allows it, otherwise ask
                // for the clock to be fixed.
                var sceptical = Offline(data, current, ex);
                // The offline proof is still honoured. Without it, the message asks for the clock
                // to be fixed instead of reporting an outage.
                return SetStatus(sceptical.AllowsOptimizations ? sceptical : new LicenseStatus(LicenseState.Invalid,
                    Text.Of("Keygen.ClockSkew"), data.Email, data.LastValidatedUtc, data.LicenseExpiry));
            }
            catch (KeygenException ex) when (ex.IsTransient)
            {
                var offline = Offline(data, current, ex);
                // Offline has already checked for a clock rollback against the old LastSeenUtc.
                // Touch only advances it afterwards.
                Touch(data);
                return SetStatus(offline);
            }
            catch (KeygenException ex) when (ex.Kind == KeygenErrorKind.NotFound)
            {
                // The proof is dropped and saved, so a key the server no longer knows cannot run
                // offline.
                return SetStatus(Forget(data, Revoked(data)));
            }
            catch (KeygenException ex)
            {
                // Any other server failure also falls back to the offline proof. Only NotFound and
                // explicit refusal codes stop use at once.
                var offline = Offline(data, current, ex);
                Touch(data);
                return SetStatus(offline);
            }

            if (v.Valid && IsPast(v.LicenseExpiry))
            {
                data.LicenseExpiry = v.LicenseExpiry;
                data.LicenseKind = v.Kind ?? data.LicenseKind;
                // The server can call the licence valid while its expiry is already past. The
                // proof is dropped so the offline path cannot revive it.
                data.LastValidation = null;
                _store.Save(data);
                return SetStatus(ExpiredStatus(v.LicenseExpiry, IsTestKind(data.LicenseKind), data.Email, data.LastValidatedUtc));
            }

            if (v.Valid)
            {
                data.LicenseExpiry = v.LicenseExpiry;
                data.LicenseKind = v.Kind ?? "";
                data.LastSeenUtc = _now();
                RecordValidation(data, v);
                _store.Save(data);
                return SetStatus(Online(data));
            }

            // Any refusal drops the signed proof, so a later outage cannot carry a refused licence
            // through the offline grace period.
            data.LastValidation = null;

            // The server no longer regards this hardware as activated.
            if (v.Code is "NO_MACHINE" or "NO_MACHINES")
            {
                _store.Save(data);
                return SetStatus(new LicenseStatus(LicenseState.Invalid, Text.Of("Lic.NoLongerActivated"), data.Email,
                    null, null));
            }

            if (v.Code == "NOT_FOUND")
            {
                _store.Save(data);
                return SetStatus(Revoked(data));
            }

            // Keeps the stored expiry when the refusal carries none.
            if (v.LicenseExpiry is not null) data.LicenseExpiry = v.LicenseExpiry;
            data.LicenseKind = v.Kind ?? data.LicenseKind;
            _store.Save(data);
            var status = StatusFromCode(v.Code, data.Email, data.LastValidatedUtc, data.LicenseExpiry, IsTestKind(data.LicenseKind));
            if (status.State == LicenseState.OtherMachine)
            {
                // Ask the account when the licence may next change machine, so the message can say so.
                DateTimeOffset? lastReset = null;
                // A failed account lookup leaves lastReset null. NextResetAsync then falls back to
                // the machines' creation dates.
                if (data.UserToken is { Length: > 0 })
                {
                    try { lastReset = (await _client.GetMeAsync(data.UserToken, ct).ConfigureAwait(false)).LastHwidResetUtc; }
                    catch (KeygenException) { }
                }

                // The stored licence id is preferred. The server's id is used only when none was
                // stored.
                status = await OtherMachineAsync(v.Code == "COMPONENTS_SCOPE_MISMATCH", data.LicenseKey,
                    data.LicenseId.Length > 0 ? data.LicenseId : v.LicenseId, lastReset, data.Email, data.LastValidatedUtc, ct)
                    .ConfigureAwait(false);
            }
            return SetStatus(status);
        }
        finally
        {
            _lock.Release();
        }
    }

    // ---- fail-open logic -----------------------------------------------------------------

    /// <summary><paramref name="cause"/> is the failure the server call just produced; its message is shown with
    /// the offline state so an outage looks like an outage rather than like a fault in this installation.</summary>
    private LicenseStatus Offline(StoredLicense data, IReadOnlyList<HardwareComponent> current, KeygenException cause)
    {
        var now = _now();

        // LastSeenUtc only ever moves forward, so a clock now more than ClockTolerance (10
        // minutes) behind it means the clock was set back. This must run before Touch advances
        // LastSeenUtc, or the check would compare against the current time.
        if (now < data.LastSeenUtc - ClockTolerance)
            return new LicenseStatus(LicenseState.ClockRolledBack, Text.Of("Lic.ClockBack"), data.Email, data.LastValidatedUtc);

        var proof = data.LastValidation;
        // The signature is checked before the body is parsed, so unsigned or altered proof never
        // reaches the field checks.
        if (proof is null || !_client.VerifySignature(proof))
            return new LicenseStatus(LicenseState.ProofInvalid, Text.Of("Lic.OfflineNoProof", cause.Text), data.Email, data.LastValidatedUtc);

        JsonNode? root;
        // A body that does not parse leaves root null, which fails the checks below as
        // inconsistent data.
        try { root = JsonNode.Parse(proof.Body); }
        catch { root = null; }

        var meta = root?["meta"];
        var serverDate = KeygenClient.ParseHttpDate(proof.Date);
        var nonce = meta?["nonce"]?.GetValue<long>();
        // The proof must say valid, name this machine's fingerprint and this licence, and match
        // the stored nonce. A proof without a nonce skips only the nonce check.
        if (meta?["valid"]?.GetValue<bool>() is not true
            || meta?["scope"]?["fingerprint"]?.GetValue<string>() != data.MachineFingerprint
            || root?["data"]?["id"]?.GetValue<string>() != data.LicenseId
            || nonce is not null && nonce != data.LastValidationNonce
            || serverDate is null)
        {
            return new LicenseStatus(LicenseState.ProofInvalid, Text.Of("Lic.LocalDataInconsistent"), data.Email,
                data.LastValidatedUtc);
        }

        // A signed date more than the tolerance ahead of the local clock means the local clock is
        // behind. Grace cannot be measured then.
        if (serverDate > now + ClockTolerance)
            return new LicenseStatus(LicenseState.ProofInvalid, Text.Of("Lic.ClockWrong"), data.Email, data.LastValidatedUtc);

        // The grace period counts from the server's signed Date header, not from the locally
        // stored LastValidatedUtc. Example: a 7-day grace with the proof dated 2.5 days ago leaves
        // 4.5 days.
        var offlineFor = now - serverDate.Value;
        if (offlineFor > _cfg.OfflineGrace)
            return new LicenseStatus(LicenseState.OfflineGraceExpired,
                Text.Of("Lic.GraceExpired", (int)Math.Round(_cfg.OfflineGrace.TotalDays)),
                data.Email, data.LastValidatedUtc, data.LicenseExpiry);

        if (data.LicenseExpiry is { } exp && exp < now)
            return ExpiredStatus(exp, IsTestKind(data.LicenseKind), data.Email, data.LastValidatedUtc);

        // Compared with the components stored at activation, not with the fingerprint. The
        // fingerprint stays the one first registered.
        if (!HardwareFingerprint.MatchMost(current.ToList(), data.Components))
        {
            return new LicenseStatus(LicenseState.Invalid, Text.Of("Lic.HardwareMismatch"),
                data.Email, data.LastValidatedUtc);
        }

        var remaining = _cfg.OfflineGrace - offlineFor;
        // Rounds down and is clamped at zero. In the 4.5-day example the message says 4 days.
        var days = Math.Max(0, (int)Math.Floor(remaining.TotalDays));
        var until = serverDate.Value + _cfg.OfflineGrace;
        // Switches to the message with the end date once what remains is within OfflineWarning.
        var ending = remaining <= _cfg.OfflineWarning;
        var message = !ending
            ? Text.Of(days == 1 ? "Lic.OfflineOne" : "Lic.OfflineMany", cause.Text, days)
            : Text.Of("Lic.OfflineEndingSoon", cause.Text, until.ToLocalTime().DateTime);

        return new LicenseStatus(LicenseState.ValidOffline, message, data.Email, data.LastValidatedUtc,
            data.LicenseExpiry, IsTestKind(data.LicenseKind))
        {
            OfflineEndsUtc = until,
            GraceEndingSoon = ending,
        };
    }

    public async Task<OperationResult> SignOutAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var data = _store.Load();
            if (data is null || data.LicenseKey.Length == 0)
            {
                SetStatus(LicenseStatus.SignedOut());
                return OperationResult.Fail(Text.Of("Lic.NoSession"));
            }

            // Revoke the account token so it cannot keep a signed-out machine valid; failures are ignored.
            if (data.UserToken is { Length: > 0 } t && data.UserTokenId is { Length: > 0 } id)
            {
                try { await _client.RevokeTokenAsync(t, id, ct).ConfigureAwait(false); }
                catch { }
            }

            // Forget the session and the key, but keep this machine's registration so signing in again does
            // not count as a new one.
            _store.Save(new StoredLicense
            {
                MachineFingerprint = data.MachineFingerprint,
                Components = data.Components,
                MachineId = data.MachineId,
                LastSeenUtc = data.LastSeenUtc,
            });
            SetStatus(LicenseStatus.SignedOut(Text.Of("Lic.SignedOutStatus")));
            return OperationResult.Ok(Text.Of("Lic.SignedOut"));
        }
        finally
        {
            _lock.Release();
        }
    }

    // ---- helpers -------------------------------------------------------------------------

    /// <summary>
    /// The key to sign in with when the user did not name one: the only key on the account, otherwise the first
    /// that validates on this machine, then the first not yet activated here, then the first one on the account.
    /// </summary>
    private async Task<(string? Key, Text? Failure)> FindAccountKeyAsync(string userToken, string fingerprint,
        IReadOnlyList<HardwareComponent> current, string? userId, CancellationToken ct)
    {
        IReadOnlyList<KeygenLicense> licenses;
        try
        {
            licenses = await _client.GetMyLicensesAsync(userToken, ct).ConfigureAwait(false);
        }
        catch (KeygenException ex) when (ex.IsTransient)
        {
            return (null, ex.Text);
        }
        catch (KeygenException)
        {
            return (null, Text.Of("Lic.LicenseLookupFailed"));
        }

        // Empty keys are dropped and duplicates removed with ordinal comparison before counting.
        var keys = licenses.Where(l => l.Key.Length > 0).Select(l => l.Key).Distinct(StringComparer.Ordinal).ToList();
        // Licences that exist but carry no key are a lookup failure, not an empty account.
        if (keys.Count == 0)
            return (null, Text.Of(licenses.Count == 0 ? "Lic.NoLicenseOnAccount" : "Lic.LicenseLookupFailed"));
        if (keys.Count == 1)
            return (keys[0], null);

        string? free = null;
        // At most five keys are validated, which bounds the round trips for accounts with many
        // licences.
        foreach (var key in keys.Take(5))
        {
            var v = await _client.ValidateKeyAsync(key, fingerprint, current, userId, ct).ConfigureAwait(false);
            if (v.Valid) return (key, null);
            // Remembers the first key not yet activated anywhere, which is used when none
            // validates here.
            if (free is null && v.Code is "NO_MACHINE" or "NO_MACHINES") free = key;
        }
        // Without a valid or free key, the first key is returned and its own validation reports
        // the refusal.
        return (free ?? keys[0], null);
    }

    /// <summary>
    /// The status shown when this licence is already active on another machine. Carries when the licence may
    /// next change machine, where known.
    /// </summary>
    private async Task<LicenseStatus> OtherMachineAsync(bool hardwareChanged, string licenseKey, string? licenseId,
        DateTimeOffset? lastReset, string? email, DateTimeOffset? lastValidated, CancellationToken ct)
    {
        var next = await NextResetAsync(licenseKey, licenseId, lastReset, ct).ConfigureAwait(false);
        var key = hardwareChanged ? "Lic.HardwareChanged" : "Lic.OtherPc";
        var message = next is { } at
            ? at > _now()
                ? Text.Of(key + "ResetOn", at.ToLocalTime().DateTime)
                : Text.Of(key + "ResetNow")
            : Text.Of(key);
        return new LicenseStatus(LicenseState.OtherMachine, message, email, lastValidated)
        {
            NextResetUtc = next,
        };
    }

    /// <summary>
    /// The first instant this licence may change machine, where known. <paramref name="lastReset"/> comes from
    /// the account; without it the oldest of the registered machines stands in for it. Null when it cannot be
    /// learned, and the message then simply omits the date.
    /// </summary>
    private async Task<DateTimeOffset?> NextResetAsync(string licenseKey, string? licenseId, DateTimeOffset? lastReset,
        CancellationToken ct)
    {
        // The account's last reset wins over the machines list and needs no extra request.
        if (lastReset is { } at)
            return at + _cfg.HwidResetCooldown;

        if (string.IsNullOrEmpty(licenseId) || licenseKey.Length == 0)
            return null;

        try
        {
            var machines = await _client.GetMachinesAsync(licenseKey, licenseId, ct).ConfigureAwait(false);
            // DefaultIfEmpty makes Min safe on an empty list. The default value then marks "no
            // dates" for the check below.
            var oldest = machines.Where(m => m.Created is not null).Select(m => m.Created!.Value).DefaultIfEmpty().Min();
            return oldest == default ? (DateTimeOffset?)null : oldest + _cfg.HwidResetCooldown;
        }
        catch (KeygenException) { return null; }
    }

    /// <summary>Records a successful validation and its signed proof on the stored licence.</summary>
    private void RecordValidation(StoredLicense data, ValidationResult v)
    {
        var now = _now();
        data.LastValidatedUtc = now;
        data.LastValidation = v.Signed;
        data.LastValidationNonce = v.Nonce;
        // LastSeenUtc only moves forward, so a validation under a slow clock cannot lower the
        // rollback mark.
        if (now > data.LastSeenUtc)
            data.LastSeenUtc = now;
    }

    private void Touch(StoredLicense data)
    {
        var now = _now();
        // Saves only when the mark moves forward, so repeated offline refreshes do not rewrite the
        // store needlessly.
        if (now <= data.LastSeenUtc)
            return;
        data.LastSeenUtc = now;
        // A failed save only loses the newer mark. The offline status is still returned.
        try { _store.Save(data); } catch { /* best effort; the status is what matters */ }
    }

    private LicenseStatus Forget(StoredLicense data, LicenseStatus status)
    {
        data.LastValidation = null;
        _store.Save(data);
        return status;
    }

    private static LicenseStatus Online(StoredLicense d)
    {
        var test = IsTestKind(d.LicenseKind);
        var msg = d.LicenseExpiry is { } exp
            ? Text.Of(test ? "Lic.TestValidUntil" : "Lic.ValidUntil", exp.ToLocalTime().DateTime)
            : Text.Of("Lic.Valid");
        return new LicenseStatus(LicenseState.ValidOnline, msg, d.Email, d.LastValidatedUtc, d.LicenseExpiry, test);
    }

    internal static bool IsTestKind(string? kind) => string.Equals(kind?.Trim(), "test", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null expiry never counts as past.
    /// </summary>
    private bool IsPast(DateTimeOffset? expiry) => expiry is { } e && e < _now();

    private static LicenseStatus ExpiredStatus(DateTimeOffset? expiry, bool test, string? email, DateTimeOffset? last = null)
    {
        var msg = expiry is { } exp
            ? Text.Of(test ? "Lic.TestExpiredOn" : "Lic.ExpiredOn", exp.ToLocalTime().DateTime)
            : Text.Of("Lic.Expired");
        return new LicenseStatus(LicenseState.Expired, msg, email, last, expiry, test);
    }

    private static LicenseStatus Revoked(StoredLicense d)
        => new(LicenseState.Revoked, Text.Of("Lic.Revoked"), d.Email, d.LastValidatedUtc, d.LicenseExpiry,
            IsTestKind(d.LicenseKind));

    private static LicenseStatus StatusFromCode(string? code, string? email, DateTimeOffset? last = null, DateTimeOffset? expiry = null, bool test = false) => code switch
    {
        "EXPIRED" => ExpiredStatus(expiry, test, email, last),
        "FINGERPRINT_SCOPE_MISMATCH" or "TOO_MANY_MACHINES" =>
            new LicenseStatus(LicenseState.OtherMachine, Text.Of("Lic.OtherPc"), email, last),
        // Same machine, different hardware: a component changed.
        "COMPONENTS_SCOPE_MISMATCH" => new LicenseStatus(LicenseState.OtherMachine, Text.Of("Lic.HardwareChanged"), email, last),
        "USER_SCOPE_MISMATCH" or "USER_SCOPE_REQUIRED" =>
            new LicenseStatus(LicenseState.Invalid, Text.Of("Lic.WrongAccount"), email, last),
        "SUSPENDED" => new LicenseStatus(LicenseState.Suspended, Text.Of("Lic.Suspended"), email, last, expiry, test),
        "BANNED" => new LicenseStatus(LicenseState.Revoked, Text.Of("Lic.Banned"), email, last, expiry, test),
        "NOT_FOUND" => new LicenseStatus(LicenseState.Invalid, Text.Of("Lic.InvalidKey"), email, last),
        "TOO_MANY_USERS" => new LicenseStatus(LicenseState.Invalid, Text.Of("Lic.TooManyUsers"), email, last),
        _ => new LicenseStatus(LicenseState.Invalid, Text.Of("Lic.Refused", code), email, last),
    };

    /// <summary>Test-only: shows a status without touching the server.</summary>
    internal void ShowStatusForTests(LicenseStatus s) => SetStatus(s);

    private LicenseStatus SetStatus(LicenseStatus s)
    {
        Status = s;
        // Raised on every assignment, even when the status is unchanged, and on the calling thread
        // while the lock is held.
        StatusChanged?.Invoke(this, EventArgs.Empty);
        return s;
    }

    private SignInResult Fail(LicenseStatus status)
    {
        SetStatus(status);
        return new SignInResult(false, status.Message, false, status);
    }

    private SignInResult Fail(Text? reason)
    {
        // Leaves Status as it was. Only the LicenseStatus overload changes it.
        return new SignInResult(false, reason!, false, Status);
    }
}
