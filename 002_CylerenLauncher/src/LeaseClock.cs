/*
 * Holds the last server validation and judges it against a monotonic timestamp rather than the
 * wall clock, so changing the system time does not stretch a lease.
 */
namespace Cyleren.Launcher;

public enum AccessDecision { Allowed, Outage, Expired, SessionExpired, Revoked }

public sealed record Validation(
    AccessDecision Decision,
    DateTimeOffset ServerUtc,
    DateTimeOffset? ExpiresUtc,
    int CheckSeconds = 300,
    int GraceSeconds = 900);

// Monotonic lease accounting. Denial and expiry clear rights immediately; outage gets bounded grace.
public sealed class LeaseClock
{
    private readonly TimeProvider clock;
    private long stamp;
    private Validation? grant;
    private AccessDecision? denied;
    public LeaseClock(TimeProvider? time = null) => clock = time ?? TimeProvider.System;
    public void Accept(Validation result)
    {
        // Any non-Allowed decision stays in force until the next Allowed result and drops the
        // grant, so Remaining becomes null.
        if (result.Decision != AccessDecision.Allowed) { denied = result.Decision; grant = null; return; }
        if (result.CheckSeconds is < 30 or > 300 || result.GraceSeconds is < 0 or > 900)
            throw new InvalidDataException("Invalid server policy.");
        denied = null; grant = result; stamp = clock.GetTimestamp();
    }
    public AccessDecision Evaluate()
    {
        if (denied is { } result) return result;
        if (grant is null) return AccessDecision.Outage;
        var elapsed = clock.GetElapsedTime(stamp);
        // Expiry compares server time at acceptance plus local elapsed time; with ExpiresUtc 20
        // minutes after ServerUtc, Evaluate turns Expired once 20 minutes have elapsed locally.
        if (grant.ExpiresUtc is { } expiry && grant.ServerUtc + elapsed >= expiry)
            return AccessDecision.Expired;
        // Grace is counted from the last Accept: with GraceSeconds 900, 899 seconds without a new
        // Accept is Allowed and 900 is Outage.
        return elapsed < TimeSpan.FromSeconds(grant.GraceSeconds) ? AccessDecision.Allowed : AccessDecision.Outage;
    }
    /// <summary>
    /// Goes negative once expiry has passed; it is null when there is no grant or the grant has no
    /// expiry.
    /// </summary>
    public TimeSpan? Remaining => grant?.ExpiresUtc is { } expiry
        ? expiry - grant.ServerUtc - clock.GetElapsedTime(stamp) : null;
}
