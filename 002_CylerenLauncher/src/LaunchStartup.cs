/*
 * Waits for the child process to connect to the licence pipe, and fails if the child exits first.
 */
using System.Diagnostics;
using System.IO.Pipes;

namespace Cyleren.Launcher;

// The child's exit or rejected authenticity/handoff races the bounded connection wait.
internal static class LaunchStartup
{
    internal static async Task WaitForClient(NamedPipeServerStream pipe, Process child, CancellationToken ct)
    {
        using var watch = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var connected = pipe.WaitForConnectionAsync(watch.Token);
        var exited = child.WaitForExitAsync(watch.Token);
        try
        {
            // If the child exits but the connection has already succeeded, the handoff still
            // counts. Awaiting exited surfaces its own exception before the exit code is reported.
            if (await Task.WhenAny(connected, exited).ConfigureAwait(false) == exited && !connected.IsCompletedSuccessfully)
            {
                await exited.ConfigureAwait(false);
                throw new ServiceException($"Application closed before its licence handoff completed (exit code {child.ExitCode}). Contact the owner with this status.");
            }
            await connected.ConfigureAwait(false);
        }
        finally
        {
            // Cancelling the linked source stops whichever wait is still pending. Both tasks are
            // then awaited, so their cancellation or pipe errors are observed rather than left
            // unobserved.
            watch.Cancel();
            try { await Task.WhenAll(connected, exited).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (IOException) { }
        }
    }
}
