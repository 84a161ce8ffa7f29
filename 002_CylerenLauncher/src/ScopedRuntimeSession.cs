/*
 * Keeps one launched application's runtime permission renewed against a backend launcher function
 * and turns each signed answer into a local allow or deny decision. CheckAsync lets only one
 * request run at a time. It builds a check or resolve body from the current secret and a pending
 * nonce pair, verifies the signed permission against the pinned keys and the expected scope, and
 * then, under a lock, feeds it to the lease clock and rotates the secret and generation. The
 * secret, generation, pending request, cap and terminal decision are read and written under the
 * gate lock. Once a non-Allowed decision is recorded as terminal, later checks throw instead of
 * asking again, and EndAsync and Dispose set that state before anything else.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cyleren.Launcher;

/// <summary>
/// Holds one exact application secret and one strictly advancing runtime
/// generation.
/// </summary>
public sealed class ScopedRuntimeSession : IDisposable
{
    /// <summary>
    /// Holds the nonce and replacement secret for one outstanding check. It is kept across failed
    /// attempts so that a retry resends the same pair. Started is a TimeProvider timestamp that
    /// measures how long the request has been pending.
    /// </summary>
    private sealed class Pending(string nonce, string nextSecret, long started)
    {
        public string Nonce { get; } = nonce;
        public string NextSecret { get; } = nextSecret;
        public long Started { get; } = started;
    }
    /// <summary>
    /// Holds a fresh nonce and start timestamp, used in place of the pending ones once a pending
    /// request is older than 30 seconds; this switches the call to runtime_resolve.
    /// </summary>
    private sealed record Resolution(string Nonce, long Started);

    private readonly HttpClient http;
    /// <summary>
    /// Pinned verification keys, copied with ordinal key comparison; construction fails when none
    /// are given.
    /// </summary>
    private readonly Dictionary<string, string> keys;
    private readonly AppHandoff handoff;
    private readonly ScopedRuntimeIdentity identity;
    private readonly TimeProvider clock;
    private readonly LeaseClock lease;
    private readonly SemaphoreSlim requests = new(1, 1);
    private readonly object gate = new();
    /// <summary>
    /// The secret sent with each request. It is replaced by the pending next secret after a
    /// verified grant and cleared on dispose.
    /// </summary>
    private string secret;
    /// <summary>
    /// The last accepted generation. Each check asks the server to move it to generation + 1, and
    /// the checked addition throws on overflow.
    /// </summary>
    private long generation;
    private Pending? pending;
    /// <summary>
    /// The absolute session cap, set once from the first verified grant as CapabilityExpiresAt
    /// minus IssuedAt minus the request's elapsed time, and measured from capStamp. For example, a
    /// grant issued at 1000 and expiring at 4600 that took 2 seconds gives a cap of 3598 seconds.
    /// </summary>
    private long capStamp;
    private double? capSeconds;
    private int checkSeconds = 300;
    private int warningSeconds = 600;
    /// <summary>
    /// Counts network errors and cancellations since the last success, capped at 3; the count picks
    /// the retry delay.
    /// </summary>
    private int transientFailures;
    /// <summary>
    /// Set to 1 through Interlocked.Exchange so that the body of Dispose runs once.
    /// </summary>
    private int disposed;
    /// <summary>
    /// A sticky non-Allowed decision; once set, CurrentDecision returns it and CheckAsync throws.
    /// </summary>
    private AccessDecision? terminal;
    /// <summary>
    /// Claims of the last accepted grant. It stays null until the first success, which keeps lease
    /// states from before that point from becoming terminal.
    /// </summary>
    private RuntimeV2Claims? last;

    /// <summary>
    /// Returns 32 random bytes as 64 lowercase hex characters, used for nonces, next secrets and
    /// recovery secrets.
    /// </summary>
    public static string RandomHex()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    internal ScopedRuntimeSession(ScopedRuntimeOptions pins,
        ScopedRuntimeIdentity identity, AppHandoff handoff,
        HttpMessageHandler? testHandler = null, TimeProvider? time = null)
    {
        RequestProof.ValidateAudience(pins.Backend.SupabaseUrl);
        // Rejects a handoff whose protocol, product or manifest digest does not match, or whose
        // secret, device or ids are malformed, before any state is set.
        if (handoff.Protocol != 2 || handoff.Product != identity.Product ||
            handoff.ManifestDigest != identity.ManifestDigest ||
            !RuntimeV2Verifier.Hex(handoff.Secret) ||
            !RuntimeV2Verifier.Hex(handoff.Device) ||
            !RuntimeV2Verifier.Uuid(handoff.Account) ||
            !RuntimeV2Verifier.Uuid(handoff.Session) ||
            !RuntimeV2Verifier.Uuid(handoff.Release) ||
            handoff.Epoch < 0 || handoff.Generation < 0)
        {
            throw new InvalidDataException("Scoped handoff rejected.");
        }
        if (pins.PermissionKeys.Count == 0)
            throw new InvalidDataException("Pinned runtime verification keys required.");
        keys = new(pins.PermissionKeys, StringComparer.Ordinal);
        this.identity = identity;
        this.handoff = handoff;
        secret = handoff.Secret;
        generation = handoff.Generation;
        clock = time ?? TimeProvider.System;
        lease = new(clock);
        // Redirects are off, requests time out after 20 seconds, and response bodies are capped at
        // 16384 bytes; CheckAsync treats a ConfigurationLimitExceeded failure as revocation.
        http = new(testHandler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = new(pins.Backend.SupabaseUrl),
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 16384
        };
        http.DefaultRequestHeaders.Add("apikey", pins.Backend.PublishableKey);
    }

    public int CheckSeconds { get { lock (gate) return checkSeconds; } }
    public int WarningSeconds { get { lock (gate) return warningSeconds; } }
    internal int RetryDelaySeconds
    {
        // With no request pending, the normal check interval applies. With one pending, the first
        // two failures retry after 2 seconds, and the delay becomes 30 seconds once three failures
        // have accumulated.
        get { lock (gate) return pending is null ? checkSeconds : transientFailures < 3 ? 2 : 30; }
    }
    /// <summary>
    /// Must be called under gate. It starts from the sticky terminal decision or the lease clock's
    /// verdict and turns a non-Expired verdict into SessionExpired once the time since capStamp
    /// reaches the cap. After the first grant, it makes any non-Allowed result terminal.
    /// </summary>
    private AccessDecision EvaluateLocked()
    {
        if (terminal is { } denied) return denied;
        var decision = lease.Evaluate();
        if (decision != AccessDecision.Expired &&
            capSeconds is { } maximum &&
            clock.GetElapsedTime(capStamp).TotalSeconds >= maximum)
        {
            decision = AccessDecision.SessionExpired;
        }
        if (last is not null && decision != AccessDecision.Allowed)
            terminal = decision;
        return decision;
    }
    public AccessDecision CurrentDecision { get { lock (gate) return EvaluateLocked(); } }
    public TimeSpan? Remaining
    {
        get
        {
            lock (gate)
            {
                var lease = this.lease.Remaining;
                var cap = capSeconds is { } maximum
                    ? TimeSpan.FromSeconds(maximum) - clock.GetElapsedTime(capStamp) : (TimeSpan?)null;
                // Returns the smaller of the lease's remaining time and the cap's remaining time,
                // or whichever one exists. For example, a lease with 200 s left and a cap with 90
                // s left gives 90 s; the cap part goes negative once it has passed.
                return lease is null ? cap : cap is null ? lease : lease < cap ? lease : cap;
            }
        }
    }
    internal long Generation { get { lock (gate) return generation; } }
    /// <summary>
    /// Records the decision as terminal and also hands the lease clock an entry carrying that
    /// decision and DateTimeOffset.MinValue, so that both report the denial.
    /// </summary>
    internal void Deny(AccessDecision decision)
    {
        lock (gate)
        {
            terminal = decision;
            lease.Accept(new(decision, DateTimeOffset.MinValue, null, 300, 900));
        }
    }

    public async Task CheckAsync(CancellationToken ct = default)
    {
        // Check and end requests share this one-slot semaphore, and the outer finally releases it
        // whatever the outcome, unless Dispose has already disposed it.
        await requests.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Pending request;
            string current;
            long nextGeneration;
            lock (gate)
            {
                // Fold a stale local grant into the terminal state before asking again.
                if (last is not null) EvaluateLocked();
                if (terminal is not null)
                {
                    throw new ServiceException(
                        "Application authorisation ended. Start it again from the launcher.", false);
                }
                // Reuses an outstanding nonce and next secret from an attempt that did not
                // complete, so a retry repeats the same pair instead of minting new ones.
                pending ??= new(RandomHex(), RandomHex(), clock.GetTimestamp());
                request = pending;
                current = secret;
                nextGeneration = checked(generation + 1);
            }
            // Once the request has been pending for more than 30 seconds, the call becomes
            // runtime_resolve with a fresh resolution nonce, and the signed answer is then checked
            // against that nonce.
            var resolving = clock.GetElapsedTime(request.Started) > TimeSpan.FromSeconds(30)
                ? new Resolution(RandomHex(), clock.GetTimestamp()) : null;
            object body = resolving is null
                ? new
                {
                    secret = current,
                    device = handoff.Device,
                    product = handoff.Product,
                    release_id = handoff.Release,
                    manifest_digest = identity.ManifestDigest,
                    request_nonce = request.Nonce,
                    next_secret = request.NextSecret,
                    session_id = handoff.Session,
                    account_id = handoff.Account,
                    launch_epoch = handoff.Epoch,
                    expected_generation = nextGeneration - 1
                }
                : new
            {
                secret = current,
                device = handoff.Device,
                product = handoff.Product,
                release_id = handoff.Release,
                manifest_digest = identity.ManifestDigest,
                request_nonce = request.Nonce,
                next_secret = request.NextSecret,
                session_id = handoff.Session,
                account_id = handoff.Account,
                launch_epoch = handoff.Epoch,
                expected_generation = nextGeneration - 1,
                resolution_nonce = resolving.Nonce,
            };
            // Both bodies carry the secret that was current when the request was built, and
            // expected_generation is the generation before this step.
            using var response = await http.PostAsJsonAsync(
                "functions/v1/launcher", new
                {
                    action = resolving is null ? "runtime_check" : "runtime_resolve",
                    body
                }, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A failure status below 500 other than 429 revokes before EnsureSuccessStatusCode
                // throws, while 5xx and 429 only throw. In both cases the HttpRequestException
                // reaches the outer transient-failure counter.
                if ((int)response.StatusCode < 500 &&
                    response.StatusCode != System.Net.HttpStatusCode.TooManyRequests)
                    Deny(AccessDecision.Revoked);
                response.EnsureSuccessStatusCode();
            }
            // After a success status, any failure other than cancellation or HttpRequestException
            // revokes the session before rethrowing.
            try
            {
                var document = await response.Content
                    .ReadFromJsonAsync<JsonElement>(ct)
                    .ConfigureAwait(false);
                var denial = document.GetProperty("decision").GetString();
                // A deny must parse case-sensitively to a defined member other than Allowed or
                // Outage. It is then recorded as terminal, and the method returns without error.
                if (denial != "Allowed")
                {
                    // A malformed deny must not become an indefinite-grace signal.
                    if (!Enum.TryParse(denial, false, out AccessDecision denied) ||
                        !Enum.IsDefined(denied) || denied == AccessDecision.Allowed ||
                        denied == AccessDecision.Outage)
                    {
                        throw new InvalidDataException("Invalid runtime decision.");
                    }
                    Deny(denied);
                    return;
                }
                var permission = document.GetProperty("permission").Deserialize<SignedRuntimePermission>()
                    ?? throw new InvalidDataException("Signed permission required.");
                // Elapsed time runs from when the pending or resolution request started, so it
                // covers the whole round trip handed to verification and lease validation.
                var elapsed = clock.GetElapsedTime(resolving?.Started ?? request.Started);
                // The expected scope binds the backend authority, account, session, product,
                // release, manifest digest, device, the nonce actually sent, the launch epoch and
                // a generation: the next one for a check, the unchanged one for a resolve.
                var scope = new RuntimeV2Scope(http.BaseAddress!.GetLeftPart(UriPartial.Authority),
                    handoff.Account, handoff.Session, handoff.Product, handoff.Release,
                    identity.ManifestDigest, handoff.Device, resolving?.Nonce ?? request.Nonce,
                    handoff.Epoch, resolving is null ? nextGeneration : nextGeneration - 1);
                RuntimeV2Claims claims;
                // A resolve first expects the previous generation and, if verification fails,
                // tries again with the next one, so it accepts a grant at either generation.
                try { claims = RuntimeV2Verifier.Verify(permission, keys, scope, elapsed); }
                catch (InvalidDataException) when (resolving is not null)
                {
                    claims = RuntimeV2Verifier.Verify(permission, keys,
                        scope with { Generation = nextGeneration }, elapsed);
                }
                lock (gate)
                {
                    // A grant that arrives after the local state has already turned non-Allowed is
                    // dropped. Otherwise a later grant must not predate the last one or change its
                    // capability deadline.
                    if (last is not null && EvaluateLocked() != AccessDecision.Allowed) return;
                    if (last is not null && (claims.IssuedAt < last.IssuedAt ||
                        claims.CapabilityExpiresAt != last.CapabilityExpiresAt))
                        throw new InvalidDataException("Runtime deadline moved or response regressed.");
                    lease.Accept(RuntimeV2Verifier.Validation(claims, elapsed));
                    if (capSeconds is null)
                    {
                        capSeconds = claims.CapabilityExpiresAt - claims.IssuedAt - elapsed.TotalSeconds;
                        capStamp = clock.GetTimestamp();
                    }
                    // A resolve answered at the old generation keeps the old secret; every other
                    // accepted grant makes the pending next secret current. For example, from
                    // generation 4 a check expects 5 and switches to NextSecret, while a resolve
                    // answered at 4 keeps the current secret.
                    secret = resolving is not null &&
                        claims.Generation == nextGeneration - 1
                        ? current : request.NextSecret;
                    generation = claims.Generation;
                    // Clearing pending makes the next check mint a fresh nonce pair.
                    pending = null;
                    transientFailures = 0;
                    last = claims; checkSeconds = claims.CheckSeconds; warningSeconds = claims.WarningSeconds;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is not HttpRequestException)
            {
                // Missing or altered evidence for a just-durable grant is an
                // authorization fault, not ambiguous reachability.
                Deny(AccessDecision.Revoked);
                throw;
            }
        }
        catch (HttpRequestException ex) when (
            ex.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded)
        {
            // A response beyond the configured client limits is not ambiguous
            // reachability. Do not extend for service outage.
            Deny(AccessDecision.Revoked);
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Network errors and cancellations leave the session usable and only raise the failure
            // count, capped at 3.
            lock (gate) transientFailures = Math.Min(3, transientFailures + 1);
            throw;
        }
        finally { try { requests.Release(); } catch (ObjectDisposedException) { } }
    }

    /// <summary>
    /// Revokes locally before waiting for the semaphore, so access ends even if the server call
    /// fails. The end request then sends the current secret and generation, plus the pending nonce
    /// pair when a check is still outstanding.
    /// </summary>
    public async Task EndAsync(CancellationToken ct = default)
    {
        Deny(AccessDecision.Revoked);
        await requests.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            object body;
            lock (gate) body = pending is null ? new
            {
                secret, device = handoff.Device, product = handoff.Product,
                release_id = handoff.Release, manifest_digest = identity.ManifestDigest,
                session_id = handoff.Session, account_id = handoff.Account,
                launch_epoch = handoff.Epoch, expected_generation = generation
            } : new
            {
                secret, device = handoff.Device, product = handoff.Product,
                release_id = handoff.Release,
                manifest_digest = identity.ManifestDigest, session_id = handoff.Session,
                account_id = handoff.Account, launch_epoch = handoff.Epoch,
                expected_generation = generation, next_secret = pending.NextSecret,
                request_nonce = pending.Nonce
            };
            using var response = await http.PostAsJsonAsync("functions/v1/launcher", new
            {
                action = "runtime_end", body
            }, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }
        finally { try { requests.Release(); } catch (ObjectDisposedException) { } }
    }

    public void Dispose()
    {
        // Every dispose path revokes first.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        Deny(AccessDecision.Revoked);
        // Clears the secret and any pending next secret under the lock before the client and
        // semaphore are disposed.
        lock (gate) { secret = string.Empty; pending = null; }
        http.Dispose();
        requests.Dispose();
    }
}

/// <summary>
/// What the launcher hands a started application over its pipe: the protocol, the product and
/// manifest digest it launched, the runtime secret and the ids of the grant behind it.
/// </summary>
public sealed record AppHandoff(int Protocol, string Product, string ManifestDigest, string Secret,
    string Device, string Account, string Session, string Release, long Epoch, long Generation);

/// <summary>The product and manifest digest the application itself was built and installed as.</summary>
public sealed record ScopedRuntimeIdentity(string Product, string ManifestDigest);

/// <summary>The backend and the pinned permission keys a runtime session trusts.</summary>
public sealed record ScopedRuntimeOptions(PublicSettings Backend, IReadOnlyDictionary<string, string> PermissionKeys);
