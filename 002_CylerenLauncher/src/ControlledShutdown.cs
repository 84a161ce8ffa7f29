/*
 * Runs the stop steps in order, then save, then close, once per instance; every later Run returns
 * the first run's task.
 */
namespace Cyleren.Launcher;

public sealed record ShutdownResult(int FailedStops, bool SettingsSaved, bool CloseRequested);

// One-shot ordered cleanup. Concurrent expiry, exit and close requests share the same result.
public sealed class ControlledShutdown
{
    private readonly Func<Task>[] stopSteps;
    private readonly Func<Task> save;
    private readonly Func<Task> close;
    private TaskCompletionSource<ShutdownResult>? completion;
    private readonly object gate = new();
    public ControlledShutdown(IEnumerable<Func<Task>> stopSteps, Func<Task> save, Func<Task> close)
    {
        this.stopSteps = stopSteps.ToArray();
        this.save = save;
        this.close = close;
        if (this.stopSteps.Any(x => x is null) || save is null || close is null)
            throw new ArgumentException("Shutdown operations are required.");
    }
    public Task<ShutdownResult> Run()
    {
        TaskCompletionSource<ShutdownResult> result;
        lock (gate)
        {
            // The lock lets only the first caller create the completion; the cleanup work itself
            // starts outside the lock.
            if (completion is not null) return completion.Task;
            // Continuations run asynchronously, so callers awaiting the result do not run inside
            // TrySetResult on the cleanup path.
            result = new TaskCompletionSource<ShutdownResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            completion = result;
        }
        _ = Complete(result);
        return result.Task;
    }
    private async Task Complete(TaskCompletionSource<ShutdownResult> result)
    {
        var failed = 0; var saved = false; var closed = false;
        // A failing step is counted and the next step still runs; save and close are attempted
        // regardless, so failures are reported in the result instead of thrown.
        foreach (var step in stopSteps) { try { await step(); } catch { failed++; } }
        try { await save(); saved = true; } catch { }
        try { await close(); closed = true; } catch { }
        result.TrySetResult(new(failed, saved, closed));
    }
}
