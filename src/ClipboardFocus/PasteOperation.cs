/*
 * Runs a guarded paste into the focused field and reports a PasteResult. It checks that the target
 * and clipboard are unchanged, validates the selection, then checks again before issuing the
 * paste, because each await gives the field time to change. After a fully sent paste it polls for
 * confirmation until the read-back succeeds, the target changes or the token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ClipboardFocus;

internal readonly record struct PasteResult(
    bool Success,
    PasteMode Method,
    string Message,
    bool TargetChanged = false,
    bool OutcomeUncertain = false);

internal static class PasteOperation
{
    internal static async Task<PasteResult> PasteAsync(
        Func<bool> targetCurrent,
        Func<bool> clipboardCurrent,
        Func<Task<bool>> validateSelection,
        Func<UnicodeSendResult> paste,
        Func<CancellationToken, Task<bool>> confirmInserted,
        CancellationToken token)
    {
        // Returns null while both the target and the clipboard are still current. A target change
        // is reported before a clipboard change, and cancellation throws instead of returning a
        // result.
        PasteResult? CheckCurrent()
        {
            token.ThrowIfCancellationRequested();
            if (!targetCurrent())
            {
                return new PasteResult(false, PasteMode.None, "Активное поле изменилось.", true, false);
            }
            if (!clipboardCurrent())
            {
                return new PasteResult(false, PasteMode.None, "Буфер обмена изменился до вставки.", false, false);
            }
            return null;
        }

        if (CheckCurrent() is PasteResult changed)
        {
            return changed;
        }

        if (!await validateSelection())
        {
            // When validation fails, a target or clipboard change found by CheckCurrent is
            // reported in place of the generic selection message.
            return CheckCurrent()
                ?? new PasteResult(false, PasteMode.None, "Исходное выделение изменилось.", true, false);
        }

        if (CheckCurrent() is PasteResult stale)
        {
            return stale;
        }

        UnicodeSendResult state = paste();
        if (state == UnicodeSendResult.NotSent)
        {
            return CheckCurrent()
                ?? new PasteResult(false, PasteMode.None, "Поле не приняло команду вставки. Перевод можно скопировать.", false, false);
        }

        // Any send state other than Complete or NotSent skips the wait and ends in the uncertain
        // DirectWmPaste result.
        bool inserted = state == UnicodeSendResult.Complete
            && await WaitForInsertionAsync(targetCurrent, confirmInserted, token);
        return inserted
            ? new PasteResult(true, PasteMode.DirectWmPaste, "Выделенный текст заменён.", false, false)
            : new PasteResult(false, PasteMode.DirectWmPaste,
                "Редактор не подтвердил вставку. Проверьте текст в поле.", false, true);
    }

    /// <summary>
    /// Calls readBack in a loop until it reports true. It rechecks current before and after each
    /// await, so a target change during a read counts as failure. This method adds no delay, so
    /// pacing depends on readBack. Cancellation returns false rather than throwing.
    /// </summary>
    internal static async Task<bool> WaitForInsertionAsync(
        Func<bool> current, Func<CancellationToken, Task<bool>> readBack, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            if (!current())
            {
                return false;
            }
            bool observed = await readBack(token);
            if (token.IsCancellationRequested || !current())
            {
                return false;
            }
            if (observed)
            {
                return true;
            }
        }
        return false;
    }
}
