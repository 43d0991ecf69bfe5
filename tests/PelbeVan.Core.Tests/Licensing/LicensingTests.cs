using System.Net;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Licensing;
using PelbeVan.Core.Models;
using PelbeVan.Core.Services;
using PelbeVan.Core.Tests.Fakes;
using PelbeVan.Stubs.LicenseServer;

namespace PelbeVan.Core.Tests.Licensing;

public class LicensingTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    private const string CimJson = "{\"b\":\"BOARD-1\",\"s\":\"BIOS-1\",\"u\":\"UUID-1\",\"d\":\"DISK-1\"}";

    /// <summary>DPAPI exists only on Windows; this scrambles the bytes reversibly.</summary>
    private sealed class FakeProtector : ISecretProtector
    {
        public byte[] Protect(byte[] data) => data.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] data) => Protect(data);
    }

    /// <summary>The licence service as AppServices builds it, with the base URL pointed at 127.0.0.1 and a clock.</summary>
    private sealed class Rig : IDisposable
    {
        public DateTimeOffset Now = T0;
        public readonly FakeRegistry Registry = new();
        public readonly FakeShell Shell = new();
        public readonly TempDir Dir = new();
        public readonly LicensingConfig Cfg;
        public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        public readonly LicenseService License;
        public readonly FeatureGate Features;

        public Rig(Uri baseUrl, HttpMessageHandler? handler = null)
        {
            if (handler != null) Http = new HttpClient(handler);
            Cfg = LicensingConfig.Default with { BaseUrl = baseUrl };
            License = new LicenseService(new KeygenClient(Http, Cfg), Store, new WindowsHardwareProbe(Registry, Shell),
                Cfg, () => Now);
            Features = new FeatureGate(() => License.Status);
            Registry.Set(RegHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid", RegValue.Str("guid-1"));
            Registry.Set(RegHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", RegValue.Str("CPU-1"));
            Registry.Set(RegHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct", RegValue.Str("B550"));
            Shell.Respond = (_, _) => new ShellResult(0, CimJson, "");
        }

        public LicenseStore Store => new(Dir.File("license.dat"), new FakeProtector());

        public IReadOnlyList<HardwareComponent> Components() =>
            HardwareFingerprint.Components(new WindowsHardwareProbe(Registry, Shell).ReadAsync().Result);

        /// <summary>A licence as a former activation left it, with a proof nobody signed.</summary>
        public StoredLicense SaveActivation(DateTimeOffset lastSeen)
        {
            var comps = Components();
            var fp = HardwareFingerprint.MachineFingerprint(comps);
            var date = (T0 - TimeSpan.FromDays(1)).ToString("r");
            var data = new StoredLicense
            {
                Email = "someone@example.com", UserId = "u1", LicenseKey = "KEY-1", LicenseId = "lic-1",
                MachineFingerprint = fp, Components = comps.ToList(), LastValidationNonce = 42, LastSeenUtc = lastSeen,
                LastValidatedUtc = T0 - TimeSpan.FromDays(1),
                LastValidation = new SignedResponse
                {
                    Method = "POST", PathAndQuery = $"/v1/accounts/{Cfg.AccountId}/licenses/actions/validate-key",
                    Host = "api.keygen.sh", Date = date,
                    SignatureHeader = $"keyid=\"{Cfg.AccountId}\", algorithm=\"ed25519\", signature=\"{Convert.ToBase64String(new byte[64])}\"",
                    Body = $"{{\"data\":{{\"id\":\"lic-1\"}},\"meta\":{{\"valid\":true,\"nonce\":42,\"scope\":{{\"fingerprint\":\"{fp}\"}}}}}}",
                },
            };
            Store.Save(data);
            return data;
        }

        public void Dispose() { Http.Dispose(); Dir.Dispose(); }
    }

    private static void AssertLocked(Rig rig)
    {
        Assert.False(rig.License.Status.AllowsOptimizations);
        Assert.False(rig.Features.Allows(Feature.Optimizations));
        Assert.Equal("Lic.Locked", rig.Features.BlockReason!.Key);
        Assert.Same(rig.License.Status.Message, rig.Features.BlockReason.Args[0]);
    }

    [Fact]
    public async Task Sign_in_against_the_refusing_server_is_refused_and_the_features_stay_locked()
    {
        using var server = new RefusingLicenseServer();
        using var rig = new Rig(server.BaseUrl);

        var result = await rig.License.SignInAsync("someone@example.com", "secret", null);

        Assert.False(result.Success);
        Assert.Equal("Keygen.InvalidCredentials", result.Message.Key);
        Assert.Equal(LicenseState.NotSignedIn, rig.License.Status.State);
        Assert.Equal([$"POST /v1/accounts/{rig.Cfg.AccountId}/tokens"], server.Requests);
        Assert.False(File.Exists(rig.Dir.File("license.dat")));
        AssertLocked(rig);
        Assert.True(rig.Features.Allows(Feature.SpeedTest));
        Assert.True(rig.Features.Allows(Feature.RestoreAll));
        Assert.False(rig.Features.Allows(Feature.LiveMonitoring));

        // The gate as the tweak service takes it: the change is refused and nothing is written.
        var tweaks = new TweakService(rig.Registry, rig.Shell, new FakeSystemFacts(),
            new ChangeJournal(rig.Dir.File("journal.json"))) { Gate = rig.Features, SystemConsent = true };
        var applied = await tweaks.ApplyAsync(["net.throttle"]);
        Assert.False(applied.Success);
        Assert.Equal("Lic.Locked", applied.Messages[0].Key);
        Assert.Null(rig.Registry.Get(RegHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex"));
    }

    [Fact]
    public async Task A_stored_licence_the_server_does_not_know_is_revoked_and_loses_its_offline_proof()
    {
        using var server = new RefusingLicenseServer();
        using var rig = new Rig(server.BaseUrl);
        rig.SaveActivation(lastSeen: T0 - TimeSpan.FromHours(1));

        var status = await rig.License.RefreshAsync();

        Assert.Equal(LicenseState.Revoked, status.State);
        Assert.Null(rig.Store.Load()!.LastValidation);
        Assert.Contains(server.Requests, r => r.EndsWith("/licenses/actions/validate-key"));
        AssertLocked(rig);
    }

    [Fact]
    public async Task Offline_an_unsigned_proof_gives_no_grace_and_a_clock_set_back_is_caught()
    {
        Uri closed;
        using (var gone = new RefusingLicenseServer()) closed = gone.BaseUrl;
        using var rig = new Rig(closed);
        rig.SaveActivation(lastSeen: T0 - TimeSpan.FromHours(1));

        var status = await rig.License.RefreshAsync();
        Assert.Equal(LicenseState.ProofInvalid, status.State);
        Assert.Equal("Lic.OfflineNoProof", status.Message.Key);
        Assert.Equal("Keygen.Unreachable", ((PelbeVan.Core.Localization.Text)status.Message.Args[0]).Key);
        // The rollback mark moved to the service's clock.
        Assert.Equal(T0, rig.Store.Load()!.LastSeenUtc);
        AssertLocked(rig);

        rig.Now = T0 - TimeSpan.FromMinutes(9);
        Assert.Equal(LicenseState.ProofInvalid, (await rig.License.RefreshAsync()).State);
        rig.Now = T0 - TimeSpan.FromMinutes(11);
        Assert.Equal(LicenseState.ClockRolledBack, (await rig.License.RefreshAsync()).State);
        AssertLocked(rig);
    }

    [Fact]
    public void Gate_opens_only_for_a_licence_valid_online_or_in_offline_grace()
    {
        foreach (var state in Enum.GetValues<LicenseState>())
        {
            var gate = new FeatureGate(() => new LicenseStatus(state, PelbeVan.Core.Localization.Text.Of("Lic.Valid")));
            var open = state is LicenseState.ValidOnline or LicenseState.ValidOffline;
            Assert.Equal(open, gate.Allows(Feature.AppLimiter));
            Assert.Equal(open, gate.BlockReason is null);
            Assert.True(gate.Allows(Feature.ConnectionCheck));
        }
    }

    [Fact]
    public async Task Fingerprint_survives_one_changed_part_but_not_a_new_machine()
    {
        using var rig = new Rig(new Uri("http://127.0.0.1:9/"));
        var reference = rig.Components();
        Assert.Equal(7, reference.Count);
        Assert.Equal(HardwareFingerprint.MachineFingerprint(reference), HardwareFingerprint.MachineFingerprint(reference.Reverse().ToList()));

        // Case and spaces do not change a part.
        rig.Shell.Respond = (_, _) => new ShellResult(0, CimJson.Replace("DISK-1", " disk-1 "), "");
        Assert.Equal(reference, rig.Components());

        rig.Shell.Respond = (_, _) => new ShellResult(0, CimJson.Replace("DISK-1", "DISK-2"), "");
        Assert.True(HardwareFingerprint.MatchMost(rig.Components(), reference));

        rig.Shell.Respond = (_, _) => new ShellResult(0, "{\"b\":\"X\",\"s\":\"Y\",\"u\":\"Z\",\"d\":\"W\"}", "");
        Assert.False(HardwareFingerprint.MatchMost(rig.Components(), reference));

        // A failed query leaves only the registry's three parts: no majority, and no exception.
        rig.Shell.Respond = (_, _) => new ShellResult(1, "", "Access denied");
        var partial = await new WindowsHardwareProbe(rig.Registry, rig.Shell).ReadAsync();
        Assert.False(HardwareFingerprint.MatchMost(HardwareFingerprint.Components(partial), reference));

        // A strict majority: one of two is not enough; nothing matches nothing.
        Assert.False(HardwareFingerprint.MatchMost(reference.Take(1).ToList(), reference.Take(2).ToList()));
        Assert.False(HardwareFingerprint.MatchMost(reference, []));
    }

    [Fact]
    public void Offline_rechecks_come_sooner_with_the_jitter_capped_at_half()
    {
        var cfg = LicensingConfig.Default;
        Assert.Equal(T0 + TimeSpan.FromMinutes(30), LicenseRecheck.NextDue(T0, LicenseState.ValidOffline, cfg, 0));
        Assert.Equal(T0 + TimeSpan.FromHours(24.5), LicenseRecheck.NextDue(T0, LicenseState.ValidOnline, cfg, 0.75));
    }

    private sealed class Reply(Func<HttpResponseMessage> make) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(make());
    }

    [Fact]
    public async Task The_client_refuses_unsigned_or_malformed_success_and_honours_rate_limits()
    {
        async Task<KeygenException> Validate(Func<HttpResponseMessage> make)
        {
            var client = new KeygenClient(new HttpClient(new Reply(make)), LicensingConfig.Default, () => T0);
            return await Assert.ThrowsAsync<KeygenException>(() =>
                client.ValidateKeyAsync("KEY-1", "fp", [], null));
        }
        HttpResponseMessage Ok(string? signature)
        {
            var m = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"meta\":{\"valid\":true}}") };
            m.Headers.Date = T0;
            if (signature != null) m.Headers.TryAddWithoutValidation("Keygen-Signature", signature);
            return m;
        }

        Assert.Equal(KeygenErrorKind.BadSignature, (await Validate(() => Ok(null))).Kind);
        // A repeated parameter is a bad signature, not a crash that would keep the previous status.
        Assert.Equal(KeygenErrorKind.BadSignature,
            (await Validate(() => Ok("algorithm=\"ed25519\", signature=\"AA==\", signature=\"AQ==\""))).Kind);

        var limited = await Validate(() =>
        {
            var m = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
            m.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(7));
            return m;
        });
        Assert.Equal(KeygenErrorKind.RateLimited, limited.Kind);
        Assert.Equal(TimeSpan.FromSeconds(7), limited.RetryAfter);
        Assert.True(limited.IsTransient);
    }

    [Fact]
    public void Ed25519_verifier_accepts_the_rfc8032_vector_and_nothing_else()
    {
        var v = Ed25519Verifier.FromHex("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
        var sig = Convert.FromHexString("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da" +
                                        "085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");
        Assert.True(v.Verify([0x72], sig));
        Assert.False(v.Verify([0x73], sig));
        Assert.False(v.Verify([0x72], sig[..63]));
        Assert.Throws<ArgumentException>(() => Ed25519Verifier.FromHex("3d4017c3"));
    }
}
