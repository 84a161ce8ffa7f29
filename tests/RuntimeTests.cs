// Runtime permission for a launched application, its lease, monitor and shutdown, and request proofs.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyleren.Launcher;
using Xunit;
using static Security.Tests.TestKit;

namespace Security.Tests;

public class RuntimeTests
{
    /// <summary>
    /// A test clock the code reads instead of real time. Now is an offset from the Unix epoch, and
    /// timestamps are counted in ticks at TicksPerSecond per second, so elapsed times follow Now
    /// exactly.
    /// </summary>
    sealed class Clock : TimeProvider
    {
        public TimeSpan Now;
        public override DateTimeOffset GetUtcNow() => DateTimeOffset.UnixEpoch + Now;
        public override long GetTimestamp() => Now.Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    }
    /// <summary>
    /// One P-256 key signs every permit. Pins publishes its public key under the id "runtime",
    /// which is the id Permit stamps on each permit.
    /// </summary>
    static readonly ECDsa Server = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly Dictionary<string, string> Pins = new() { ["runtime"] = Server.ExportSubjectPublicKeyInfoPem() };
    /// <summary>
    /// Serialises the claims, base64-encodes the body and signs the raw bytes with SHA-256 in fixed
    /// r||s form. An optional key lets a test sign with a key that is not pinned.
    /// </summary>
    static SignedRuntimePermission Permit(object claims, ECDsa? key = null)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(claims);
        return new("runtime", Convert.ToBase64String(body), Convert.ToBase64String((key ?? Server).SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }
    /// <summary>
    /// Device, Nonce and Digest are 64-character strings of one repeated letter each.
    /// </summary>
    static readonly string Account = Guid.NewGuid().ToString(), Session = Guid.NewGuid().ToString(), Release = Guid.NewGuid().ToString(),
        Device = new('d', 64), Nonce = new('e', 64), Digest = new('f', 64);
    /// <summary>
    /// Issued is read from the real clock once, so the 120-second windows below are measured from
    /// when the test class loads.
    /// </summary>
    static readonly long Issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public void Permission_v1_accepts_its_scope_and_refuses_another_audience_product_or_a_lapsed_window()
    {
        var claims = new RuntimePermissionClaims(1, Audience, Account, Session, "eft", Release, Device, Nonce, 3, Issued, Issued + 120, null, 60, 300);
        var scope = new RuntimePermissionScope(Audience, Account, Session, "eft", Release, Device, Nonce, 3);
        // A permit whose claims match the scope verifies, and its validation maps to Allowed.
        var accepted = RuntimePermissionVerifier.Verify(Permit(claims), Pins, scope, TimeSpan.FromSeconds(1));
        Assert.Equal(AccessDecision.Allowed, RuntimePermissionVerifier.ToValidation(accepted, TimeSpan.FromSeconds(1)).Decision);
        // Each with-copy changes one claim and is signed again, so the refusal comes from the
        // scope check and not from the signature.
        Assert.Throws<InvalidDataException>(() => RuntimePermissionVerifier.Verify(Permit(claims with { Audience = "https://other.test" }), Pins, scope, TimeSpan.Zero));
        Assert.Throws<InvalidDataException>(() => RuntimePermissionVerifier.Verify(Permit(claims with { Product = "fish" }), Pins, scope, TimeSpan.Zero));
        // A window ending at Issued + 10 is refused when the TimeSpan argument is 10 seconds.
        Assert.Throws<InvalidDataException>(() => RuntimePermissionVerifier.Verify(Permit(claims with { ValidUntil = Issued + 10 }), Pins, scope, TimeSpan.FromSeconds(10)));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A permit signed by an unpinned key fails with a cryptographic error, not with the
        // scope-refusal type.
        Assert.Throws<CryptographicException>(() => RuntimePermissionVerifier.Verify(Permit(claims, other), Pins, scope, TimeSpan.Zero));
    }

    static RuntimeV2Claims V2(long generation = 1) => new(2, Audience, Account, Session, "fish", Release, Digest, Device, Nonce, 4, generation,
        Issued, Issued + 120, null, Issued + 3600, 60, 300, 600);
    static RuntimeV2Scope V2Scope(long generation = 1) => new(Audience, Account, Session, "fish", Release, Digest, Device, Nonce, 4, generation);

    [Fact]
    public void Permission_v2_binds_every_claim_and_refuses_unknown_ones()
    {
        // The generation is bound: a scope asking for generation 2 refuses a generation-1 permit.
        Assert.Equal(1, RuntimeV2Verifier.Verify(Permit(V2()), Pins, V2Scope(), TimeSpan.Zero).Generation);
        Assert.Throws<InvalidDataException>(() => RuntimeV2Verifier.Verify(Permit(V2()), Pins, V2Scope(2), TimeSpan.Zero));
        Assert.Throws<InvalidDataException>(() => RuntimeV2Verifier.Verify(Permit(V2() with { Audience = "https://other.test" }), Pins, V2Scope(), TimeSpan.Zero));
        // Claims and scope agree on this product, yet the test expects a refusal.
        Assert.Throws<InvalidDataException>(() => RuntimeV2Verifier.Verify(Permit(V2() with { Product = "robrun" }), Pins, V2Scope() with { Product = "robrun" }, TimeSpan.Zero));
        // Adds a property the claims type does not have. The signature stays valid, so only the
        // unknown claim can cause the refusal.
        var extra = JsonSerializer.SerializeToNode(V2())!.AsObject(); extra["Extra"] = 1;
        Assert.Throws<InvalidDataException>(() => RuntimeV2Verifier.Verify(Permit(extra), Pins, V2Scope(), TimeSpan.Zero));
        // A TimeSpan of 120 seconds matches the permit's 120-second window, and the permit is
        // refused.
        Assert.Throws<InvalidDataException>(() => RuntimeV2Verifier.Verify(Permit(V2()), Pins, V2Scope(), TimeSpan.FromSeconds(120)));
    }

    [Fact]
    public void Lease_turns_grants_into_allowed_outage_and_expired_as_time_passes()
    {
        var clock = new Clock();
        var lease = new LeaseClock(clock);
        // With no grant accepted yet, the lease reports Outage.
        Assert.Equal(AccessDecision.Outage, lease.Evaluate());
        lease.Accept(new(AccessDecision.Allowed, DateTimeOffset.UnixEpoch, null, 60, 300));
        // The grant was issued at the epoch with 300. It is still Allowed at 299 s and turns to
        // Outage at exactly 300 s, so the boundary is exclusive.
        clock.Now = TimeSpan.FromSeconds(299);
        Assert.Equal(AccessDecision.Allowed, lease.Evaluate());
        clock.Now = TimeSpan.FromSeconds(300);
        Assert.Equal(AccessDecision.Outage, lease.Evaluate());
        lease.Accept(new(AccessDecision.Allowed, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddSeconds(100), 60, 900));
        // The clock moves to 400 s, past the 100 s expiry but inside the 900 window, and the lease
        // reports Expired rather than Outage.
        clock.Now += TimeSpan.FromSeconds(100);
        Assert.Equal(AccessDecision.Expired, lease.Evaluate());
        lease.Accept(new(AccessDecision.Revoked, DateTimeOffset.UnixEpoch, null));
        // A revocation carries no times, so Remaining becomes null.
        Assert.Equal((AccessDecision.Revoked, (TimeSpan?)null), (lease.Evaluate(), lease.Remaining));
    }

    /// <summary>Sends the session's requests for the pinned https backend to the stand-in.</summary>
    sealed class ToStandIn(string url) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(url + request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task Scoped_session_records_the_services_refusal_as_terminal()
    {
        using var backend = new Backend();
        var options = new ScopedRuntimeOptions(new PublicSettings(Audience, "test-key"), Pins);
        var handoff = new AppHandoff(2, "fish", Digest, new string('a', 64), Device, Account, Session, Release, 4, 1);
        // The handoff names "fish", so a session for "eft" is refused at construction.
        Assert.Throws<InvalidDataException>(() => new ScopedRuntimeSession(options, new("eft", Digest), handoff, new ToStandIn(backend.Server.Url)));
        using var session = new ScopedRuntimeSession(options, new("fish", Digest), handoff, new ToStandIn(backend.Server.Url));
        await session.CheckAsync();
        // The service refuses this session, and the first check records the refusal as Revoked
        // without throwing.
        Assert.Equal(AccessDecision.Revoked, session.CurrentDecision);
        // Once the session is revoked, later checks throw instead of asking again.
        await Assert.ThrowsAsync<ServiceException>(() => session.CheckAsync());
    }

    [Fact]
    public async Task Monitor_shuts_down_once_on_the_first_denial_and_shutdown_runs_every_step()
    {
        var decisions = new Queue<AccessDecision>([AccessDecision.Allowed, AccessDecision.Expired, AccessDecision.Allowed]);
        var shutdowns = new List<AccessDecision>();
        var warned = new TaskCompletionSource<TimeSpan>();
        var attempts = 0;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The decision source dequeues while more than one item is left and then keeps peeking,
        // which gives Allowed, Expired, then Allowed repeatedly. The first shutdown call throws
        // and is expected to be retried. The 10-second token bounds the run.
        await LicenceMonitor.Run(() => (decisions.Count > 1 ? decisions.Dequeue() : decisions.Peek(), TimeSpan.FromSeconds(60), 300),
            decision => { if (++attempts == 1) throw new IOException("first attempt fails"); shutdowns.Add(decision); return Task.CompletedTask; },
            remaining => { warned.TrySetResult(remaining); return Task.CompletedTask; }, stop.Token, TimeSpan.FromMilliseconds(1));
        // Shutdown is recorded once, for Expired. The later Allowed decisions do not call it
        // again.
        Assert.Equal([AccessDecision.Expired], shutdowns);
        Assert.Equal(TimeSpan.FromSeconds(60), await warned.Task);

        var order = new List<string>();
        var shutdown = new ControlledShutdown([() => { order.Add("stop 1"); throw new IOException(); }, () => { order.Add("stop 2"); return Task.CompletedTask; }],
            () => { order.Add("save"); return Task.CompletedTask; }, () => { order.Add("close"); return Task.CompletedTask; });
        var first = shutdown.Run();
        // A second Run returns the same task instead of starting another shutdown.
        Assert.Same(first, shutdown.Run());
        Assert.Equal(new ShutdownResult(1, true, true), await first);
        // The first stop step throws, yet the remaining stop step, the save and the close all
        // still run in order.
        Assert.Equal(["stop 1", "stop 2", "save", "close"], order);
    }

    [Fact]
    public void Request_proof_signs_the_transcript_under_the_scoped_key_only()
    {
        using var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The key id is the fingerprint of the device's public key, and Sign checks the scope
        // against it.
        var keyId = RequestProof.Fingerprint(RequestProof.PublicKey(device));
        var scope = new ProofScope(Audience, Account, new string('1', 64), keyId, "launch");
        var challenge = new ProofChallenge(new string('2', 64), new string('3', 64));
        var body = Encoding.UTF8.GetBytes("{\"operation\":\"launch\"}");
        var transcript = RequestProof.Transcript(scope, challenge, body);
        // The transcript is newline-separated, and splitting it on '\n' yields 11 parts.
        Assert.Equal(11, Encoding.UTF8.GetString(transcript).Split('\n').Length);
        Assert.True(device.VerifyData(transcript, Convert.FromHexString(RequestProof.Sign(device, scope, challenge, body)), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // A scope naming any other key id is refused before signing.
        Assert.Throws<CryptographicException>(() => RequestProof.Sign(device, scope with { KeyId = new string('4', 64) }, challenge, body));
        // The audience must match exactly: an http scheme and a trailing slash are both refused,
        // as are an upper-cased account and an operation that differs only in case.
        Assert.Throws<InvalidDataException>(() => RequestProof.Transcript(scope with { Audience = "http://backend.test" }, challenge, body));
        Assert.Throws<InvalidDataException>(() => RequestProof.Transcript(scope with { Audience = Audience + "/" }, challenge, body));
        Assert.Throws<InvalidDataException>(() => RequestProof.Transcript(scope with { Account = Account.ToUpperInvariant() }, challenge, body));
        Assert.Throws<InvalidDataException>(() => RequestProof.Transcript(scope with { Operation = "Launch" }, challenge, body));
    }
}
