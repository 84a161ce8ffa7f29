/*
 * Samples the lease every half second by default and warns as expiry approaches. It calls shutdown
 * with the first non-Allowed decision it sees, retrying after failures until one call succeeds or
 * stop is requested.
 */
namespace Cyleren.Launcher;

// Read-only lease observation and timed shutdown; exactly one material outcome runs.
internal static class LicenceMonitor
{
    internal static async Task Run(Func<(AccessDecision Decision, TimeSpan? Remaining, int Grace)> read,
        Func<AccessDecision, Task> shutdown, Func<TimeSpan, Task> warn, CancellationToken stop,
        TimeSpan? sampleInterval = null)
    {
        var warned = false; AccessDecision? terminal = null;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await Task.Delay(sampleInterval ?? TimeSpan.FromMilliseconds(500), stop).ConfigureAwait(false);
                var observed = read();
                // The first non-Allowed decision is kept even if later samples report Allowed
                // again, so a shutdown started for expiry stays an expiry shutdown.
                if (observed.Decision != AccessDecision.Allowed) terminal ??= observed.Decision;
                if (terminal is { } failure)
                {
                    // Keep observing and retry shutdown. Transient UI/process failures must not
                    // suppress a later attempt.
                    try { await shutdown(failure); return; }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                    catch { continue; }
                }
                // The warning re-arms only when remaining time is unknown or rises above grace
                // plus 30 seconds. With Grace 900, a warning shown at 900s is not repeated after a
                // rise to 920s, but is repeated after a renewal to 1000s.
                if (observed.Remaining is not { } active || active > TimeSpan.FromSeconds(observed.Grace + 30)) warned = false;
                if (!warned && observed.Remaining is { } remaining && remaining <= TimeSpan.FromSeconds(observed.Grace))
                {
                    warned = true;
                    // The warning runs detached and its errors are ignored, so a slow or failing
                    // warning never delays sampling.
                    _ = Task.Run(async () => { try { await warn(remaining); } catch { } });
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
}
