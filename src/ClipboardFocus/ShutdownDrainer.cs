namespace ClipboardFocus;

using System;
using System.Threading.Tasks;

/// <summary>
/// ShutdownDrainer vide une seule fois les travaux en cours à l'arrêt, dans une limite de temps.
/// </summary>
internal sealed class ShutdownDrainer
{
    private readonly TimeSpan _timeout;
    private readonly Action<string> _log;
    private TaskCompletionSource _completion;
    private readonly object _sync = new object();

    /// <summary>
    /// Initialise le vidage d'arrêt.
    /// </summary>
    /// <param name="timeout">Délai maximal d'attente.</param>
    /// <param name="log">Journal facultatif.</param>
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
    /// Lance le vidage, ou rend celui déjà lancé.
    /// </summary>
    /// <param name="prepare">Préparation synchrone.</param>
    /// <param name="drain">Travail à vider.</param>
    /// <param name="releaseInput">Libération facultative des entrées.</param>
    /// <returns>Tâche achevée quand le vidage est terminé ou abandonné.</returns>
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
