namespace ClipboardFocus;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// FocusResolver classifies the observed focus against the original text field and waits briefly for it to settle.
/// </summary>
internal static class FocusResolver
{
    /// <summary>
    /// Finds where focus is after the popup closes or is activated.
    /// </summary>
    /// <param name="target">Focus captured on the original text field.</param>
    /// <param name="popup">The application's popup window.</param>
    /// <param name="ownPid">The application's process id.</param>
    /// <param name="capture">Captures the current focus.</param>
    /// <param name="isCurrent">Tells whether the operation is still current.</param>
    /// <param name="activateFromPopup">Reactivates the original window from the popup.</param>
    /// <param name="token">Cancellation request.</param>
    /// <returns>A task giving the focus result.</returns>
    internal static async Task<ReplacementFocusResult> ResolveAsync(
        FocusSnapshot target,
        nint popup,
        uint ownPid,
        Func<FocusSnapshot> capture,
        Func<bool> isCurrent,
        Func<bool> activateFromPopup,
        CancellationToken token)
    {
        // Cancellation is checked only before the first capture and during the delays, never
        // inside the Classify calls.
        token.ThrowIfCancellationRequested();
        FocusSnapshot observed = capture();
        FocusState initial = Classify(observed);
        FocusState current = initial;
        // Activation is requested only when focus starts on the popup; any other initial state is
        // classified and polled without touching windows.
        bool requestedActivation = initial == FocusState.Popup;
        if (requestedActivation)
        {
            bool activated = activateFromPopup();
            observed = capture();
            current = Classify(observed);
            // A failed activation returns right away with the state after one recapture, with no
            // wait for focus to settle.
            if (!activated)
            {
                return new ReplacementFocusResult(initial, current, observed, requestedActivation);
            }
        }

        // Polling lasts at most about 260 ms of monotonic ticks, in steps of 15 ms, so roughly 17
        // captures at most after the first.
        long deadline = Environment.TickCount64 + 260L;
        // Only Unavailable, or Popup after an activation request, keeps the loop going; Stale,
        // OriginalField, OtherWindow and OtherField end it at once.
        while ((current == FocusState.Unavailable || requestedActivation && current == FocusState.Popup) &&
               Environment.TickCount64 < deadline)
        {
            await Task.Delay(15, token);
            observed = capture();
            current = Classify(observed);
        }

        return new ReplacementFocusResult(initial, current, observed, requestedActivation);

        FocusState Classify(FocusSnapshot snapshot)
        {
            // The currency check comes before every other test, so a superseded operation reads as
            // Stale whatever the snapshot shows.
            if (!isCurrent())
            {
                return FocusState.Stale;
            }

            if (!snapshot.IsValid)
            {
                return FocusState.Unavailable;
            }

            if (ElementIdentity.SameElement(target, snapshot))
            {
                return FocusState.OriginalField;
            }

            // The popup must match both its window and this process, so a foreign window that
            // reuses the handle value is not taken for it.
            if (snapshot.TopLevelWindow == popup && snapshot.ProcessId == ownPid)
            {
                return FocusState.Popup;
            }

            if (snapshot.TopLevelWindow != target.TopLevelWindow || snapshot.ProcessId != target.ProcessId)
            {
                return FocusState.OtherWindow;
            }

            // Same window and process but a different element: a non-zero focus window means
            // another field; zero means focus cannot yet be told.
            if (snapshot.FocusWindow != 0)
            {
                return FocusState.OtherField;
            }

            return FocusState.Unavailable;
        }
    }
}
