namespace ClipboardFocus;

using App.Translation;
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// ReplaceEligibility checks that a selection session can still take the replacement.
/// </summary>
internal static class ReplaceEligibility
{
    /// <summary>
    /// Runs the check.
    /// </summary>
    /// <param name="session">Captured selection session.</param>
    /// <param name="current">Tells whether the action should still be applied.</param>
    /// <param name="token">Cancellation request.</param>
    /// <returns>A task telling whether the replacement is still allowed.</returns>
    internal static async Task<bool> IsReplaceEligibleAsync(
        SelectionSession session,
        Func<bool> current,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The cheap checks run before the awaited check, so a stale or non-replaceable session
        // never runs it.
        if (!current() || !session.Initial.CanReplace)
        {
            return false;
        }

        try
        {
            await session.RunCheck(token, true);
        }
        catch (SelectionExpiredException)
        {
            // Only an expired selection means "not eligible"; any other exception from RunCheck
            // reaches the caller.
            return false;
        }

        // Currency is checked again because the operation may have been superseded while the check
        // was awaited.
        return current();
    }
}
