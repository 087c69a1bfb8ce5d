namespace ClipboardFocus;

using System;
using System.Threading.Tasks;

/// <summary>
/// ShutdownDrainer drains the running work once at shutdown, within a time limit.
/// </summary>
internal sealed class ShutdownDrainer
{
    private readonly TimeSpan _timeout;
    private readonly Action<string> _log;
    private TaskCompletionSource _completion;
    private readonly object _sync = new object();

    /// <summary>
    /// Creates the shutdown drainer.
    /// </summary>
    /// <param name="timeout">Longest wait.</param>
    /// <param name="log">Optional log.</param>
    public ShutdownDrainer(TimeSpan timeout, Action<string> log = null)
    {
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        _timeout = timeout;
        _log = log;
    }

    /// <summary>
    /// Starts the drain, or returns the one already started.
    /// </summary>
    /// <param name="prepare">Synchronous preparation.</param>
    /// <param name="drain">Work to drain.</param>
    /// <param name="releaseInput">Optional release of input.</param>
    /// <returns>A task that completes when the drain has finished or given up.</returns>
    public Task Drain(Action prepare, Func<Task> drain, Action releaseInput = null)
    {
        TaskCompletionSource completion;
        lock (_sync)
        {
            // Later callers get the first drain's task, even if they pass different delegates,
            // which are then never run.
            if (_completion != null)
            {
                return _completion.Task;
            }

            // Continuations run asynchronously so that TrySetResult in the finally block does not
            // run awaiting callers inline on the drain thread.
            completion = _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        _ = DrainCoreAsync(prepare, drain, releaseInput, completion);
        return completion.Task;
    }

    private async Task DrainCoreAsync(
        Action prepare,
        Func<Task> drain,
        Action releaseInput,
        TaskCompletionSource completion)
    {
        try
        {
            try
            {
                prepare();
            }
            catch (Exception ex)
            {
                // A failing prepare is logged but does not stop the drain itself.
                Log("Runtime shutdown preparation warning: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Release and drain both run on the thread pool, so a synchronous block in either
            // still leaves the timeout in force.
            Task release = releaseInput == null ? Task.CompletedTask : Task.Run(releaseInput);
            Task work = Task.WhenAll(release, Task.Run(drain));
            try
            {
                await work.WaitAsync(_timeout).ConfigureAwait(false);
                Log("Runtime shutdown drain completed.");
            }
            catch (TimeoutException)
            {
                // After the timeout the work keeps running; it is only observed, so later faults
                // are logged instead of going unobserved.
                Log($"Runtime shutdown drain timed out after {_timeout.TotalMilliseconds:0}ms; continuing process exit.");
                _ = ObserveLateAsync(work);
            }
            catch (Exception ex)
            {
                Log("Runtime shutdown drain warning: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        finally
        {
            // The completion is set in every case, timeout and failure included, so shutdown never
            // waits past this method.
            completion.TrySetResult();
        }
    }

    private async Task ObserveLateAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log("Runtime shutdown late warning: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void Log(string message)
    {
        // Logging failures are swallowed so that a broken logger cannot stop the drain from
        // completing.
        try
        {
            _log?.Invoke(message);
        }
        catch
        {
        }
    }
}
