namespace ClipboardFocus;

// Coordinates one shutdown cancellation against admitted operation callbacks.
internal sealed class ShutdownGuard
{
    private readonly object _sync = new();
    private readonly CancellationTokenSource _lifetime = new();
    private bool _active;
    private bool _closed;
    private bool _disposed;
    private Task? _cancellationTask;

    public bool IsClosed
    {
        get { lock (_sync) { return _closed; } }
    }

    // Admits an operation only while the guard is idle and still open.
    public bool TryBegin(out CancellationToken token)
    {
        lock (_sync)
        {
            token = default;

            if (_closed || _active)
            {
                return false;
            }

            _active = true;
            token = _lifetime.Token;

            return true;
        }
    }

    // Runs a synchronous callback while the operation remains admitted.
    public void Run(CancellationToken token, Action action)
    {
        lock (_sync)
        {
            // Holding the lock while the callback runs means Close cannot mark the guard closed
            // partway through it.
            token.ThrowIfCancellationRequested();

            if (_closed || !_active)
            {
                throw new OperationCanceledException(token);
            }

            action();
        }
    }

    // Releases an admitted operation without waiting for cancellation cleanup.
    public void EndOperation()
    {
        lock (_sync)
        {
            _active = false;
            DisposeWhenSafe();
        }
    }

    // Closes the guard permanently and starts its cancellation once.
    public void Close()
    {
        Task? cancellation;

        lock (_sync)
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            // The task is stored under the lock so that DisposeWhenSafe can see whether
            // cancellation is still running. Registered callbacks run on CancelAsync's thread,
            // outside this lock.
            cancellation = _cancellationTask = _lifetime.CancelAsync();
        }

        _ = AwaitCancellationAndDisposeAsync(cancellation);
    }

    private async Task AwaitCancellationAndDisposeAsync(Task cancellation)
    {
        try
        {
            await cancellation.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures from cancellation callbacks are logged, not rethrown, because nothing
            // observes the discarded task.
            Logger.Error("Settings cancellation callback failed.", ex);
        }
        finally
        {
            lock (_sync)
            {
                DisposeWhenSafe();
            }
        }
    }

    private void DisposeWhenSafe()
    {
        // Disposal needs four things: the guard is closed, no operation is admitted, cancellation
        // has completed, and disposal hasn't already happened. Both EndOperation and the
        // cancellation continuation call this, and whichever arrives last does the dispose.
        if (_disposed || !_closed || _active || _cancellationTask?.IsCompleted != true)
        {
            return;
        }

        _disposed = true;
        _lifetime.Dispose();
    }
}
