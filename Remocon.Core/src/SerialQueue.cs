namespace Remocon.Core;

/// Runs async work one-at-a-time, in FIFO order, without overlapping executions
/// — a handler may safely await external service calls while holding the queue.
public sealed class SerialQueue
{
    private Task last = Task.CompletedTask;

    /// <summary>
    /// Queue `work` behind every earlier-queued operation. A failure in earlier
    /// work never blocks later work from running — each queued task only waits
    /// for the previous one to finish (success or failure), not for it to
    /// succeed.
    /// </summary>
    public Task<T> Enqueue<T>(Func<Task<T>> work)
    {
        // Work starts only after the previous task finishes. Its own result or exception stays on
        // the returned task.
        var task = RunAfterAsync(last, work);
        // Only the non-faulting wrapper is chained, while the caller still receives the original
        // outcome.
        last = IgnoreFailureAsync(task);
        return task;
    }

    private static async Task<T> RunAfterAsync<T>(Task previous, Func<Task<T>> work)
    {
        // previous never faults, because it is always the initial completed task or an
        // IgnoreFailureAsync wrapper.
        await previous;
        return await work();
    }

    // Observe the task's eventual outcome (so it never becomes an unobserved
    // exception) and discard it.
    private static async Task IgnoreFailureAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception)
        {
            // Swallowed by design — see comment above.
        }
    }
}
