using ClipboardFocus;

namespace App.Translation;

sealed partial class SelectionSession
{
    /// <summary>
    /// Sends one command line to the selection helper and reads its one-line answer: "1" is true,
    /// "0" false. "error" or a closed pipe is a ReplacementIOException, no answer within
    /// ProbeTimeoutMs a TimeoutException. After a failure the helper is stopped, since a late
    /// answer would put its pipe out of step with the next command.
    /// </summary>
    private async Task<bool> SendCommandAsync(string command, CancellationToken token)
    {
        await _pipe.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _lost) != 0) throw new ReplacementIOException("");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(ProbeTimeoutMs);
            try
            {
                // A read on the helper's pipe may not observe the token; stopping the helper ends it.
                using var stopOnTimeout = timeout.Token.Register(_job.Dispose);
                await _process.StandardInput.WriteLineAsync(command.AsMemory(), timeout.Token).ConfigureAwait(false);
                var answer = await _process.StandardOutput.ReadLineAsync(timeout.Token).ConfigureAwait(false);
                timeout.Token.ThrowIfCancellationRequested();
                if (answer is "1" or "0") return answer == "1";
                throw new ReplacementIOException("");
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _lost, 1);
                _job.Dispose();
                token.ThrowIfCancellationRequested();
                if (timeout.IsCancellationRequested) throw new TimeoutException("Источник не ответил при проверке выделения.", ex);
                throw ex as ReplacementIOException ?? new ReplacementIOException("", ex);
            }
        }
        finally
        {
            _pipe.Release();
        }
    }
}
