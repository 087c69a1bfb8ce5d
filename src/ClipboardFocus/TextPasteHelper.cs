/*
 * Replaces the current selection with text without using the clipboard. The text is validated
 * first. The target and selection are rechecked around every await, including the wait for
 * modifier keys. A native replacement is tried first, and only its NotApplicable status falls back
 * to Unicode key input. Delivered input is confirmed through PasteOperation.WaitForInsertionAsync.
 * Failures come back as results with target-changed or uncertain flags, while cancellation throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClipboardFocus;

internal static class TextPasteHelper
{
    /// <summary>
    /// Length limit for the Unicode key-input fallback, enforced by IsSingleLineText.
    /// </summary>
    internal const int MaxUnicodeTextChars = 4000;
    /// <summary>
    /// Length limit for any replacement text. Longer text fails in IsWellFormedText before anything
    /// is sent.
    /// </summary>
    internal const int MaxNativeTextChars = 100_000;

    /// <summary>
    /// "Edit" must match exactly, and the other names match by prefix, ignoring case. "richedit50w"
    /// matches, while "EditEx" does not.
    /// </summary>
    internal static bool IsEditControl(string className) =>
        className.Equals("Edit", StringComparison.OrdinalIgnoreCase)
        || className.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase)
        || className.StartsWith("WindowsForms10.EDIT", StringComparison.OrdinalIgnoreCase)
        || className.StartsWith("WindowsForms10.RichEdit", StringComparison.OrdinalIgnoreCase);

    internal static bool IsWellFormedText(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxNativeTextChars || text.Contains('\0'))
        {
            return false;
        }
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]))
            {
                if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]))
                {
                    return false;
                }
                i++;
                continue;
            }
            if (char.IsLowSurrogate(text[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Control characters include CR, LF and tab, so "a\nb" fails. U+2028 and U+2029 are excluded
    /// as well.
    /// </summary>
    internal static bool IsSingleLineText(string text) =>
        text.Length <= MaxUnicodeTextChars && IsWellFormedText(text)
        && !text.Any(static ch => char.IsControl(ch) || ch is '\u2028' or '\u2029');

    public static async Task<ClipboardFreeReplacementResult> ReplaceSelectionAsync(
        string text,
        bool unicodeEnabled,
        bool unicodeTargetSupported,
        Func<bool> isCurrent,
        Func<CancellationToken, Task<bool>> validateSelectionAsync,
        Func<CancellationToken, Task<bool>> waitForModifiersAsync,
        Func<NativeTextReplacementResult> replaceNative,
        Func<string, Task<UnicodeSendResult>> sendUnicodeAsync,
        Func<CancellationToken, Task<bool>> confirmInserted,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(isCurrent);
        ArgumentNullException.ThrowIfNull(validateSelectionAsync);
        ArgumentNullException.ThrowIfNull(waitForModifiersAsync);
        ArgumentNullException.ThrowIfNull(replaceNative);
        ArgumentNullException.ThrowIfNull(sendUnicodeAsync);
        cancellationToken.ThrowIfCancellationRequested();

        if (!IsWellFormedText(text))
        {
            return Fail("Этот текст нельзя безопасно вставить без буфера обмена.");
        }
        // Sets the third flag, which callers can read as a changed target rather than an ordinary
        // failure.
        static ClipboardFreeReplacementResult TargetChanged() => new(false, TextInputMode.None,
            "Исходное выделение изменилось или поле недоступно для редактирования — замена отменена.",
            true, false);
        async Task<ClipboardFreeReplacementResult> ConfirmInsertedAsync(TextInputMode method)
        {
            if (await PasteOperation.WaitForInsertionAsync(isCurrent, confirmInserted, cancellationToken))
            {
                return new ClipboardFreeReplacementResult(true, method, "Выделенный текст заменён.", false, false);
            }
            return new ClipboardFreeReplacementResult(false, method,
                "Редактор не подтвердил замену. Проверьте текст в поле.", false, true);
        }
        // isCurrent is checked again after the async validation, because the target can change
        // while validation is awaited.
        if (!isCurrent() || !await validateSelectionAsync(cancellationToken))
        {
            return TargetChanged();
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (!isCurrent())
        {
            return TargetChanged();
        }

        // A false result is a plain failure, not a target change. The selection is revalidated
        // afterwards because the wait may take time.
        if (!await waitForModifiersAsync(cancellationToken))
        {
            return Fail("Отпустите Ctrl/Shift/Alt/Win и C/V и повторите замену.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (!isCurrent() || !await validateSelectionAsync(cancellationToken))
        {
            return TargetChanged();
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (!isCurrent())
        {
            return TargetChanged();
        }

        NativeTextReplacementResult native = replaceNative();
        switch (native.Status)
        {
            case InsertOutcome.Delivered:
            {
                return await ConfirmInsertedAsync(TextInputMode.NativeText);
            }
            // The outcome is marked uncertain without polling, and the native message is used when
            // one is given.
            case InsertOutcome.Uncertain:
                return new ClipboardFreeReplacementResult(false, TextInputMode.NativeText,
                    native.Message ?? "Окно не подтвердило замену. Проверьте текст и выделите его заново.",
                    false, true);
            case InsertOutcome.SelectionChanged:
                return TargetChanged();
            case InsertOutcome.Rejected:
                return Fail(native.Message ?? "Исходное поле не разрешает прямую замену.");
            // This is the only path to Unicode input. It needs both flags and single-line text,
            // and the selection is rechecked right before sending.
            case InsertOutcome.NotApplicable:
                if (!unicodeEnabled || !unicodeTargetSupported
                    || !IsSingleLineText(text))
                {
                    return Fail("Для этого поля или текста недоступна замена без изменения буфера. Используйте кнопку «Копировать».");
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (!isCurrent() || !await validateSelectionAsync(cancellationToken))
                {
                    return TargetChanged();
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (!isCurrent())
                {
                    return TargetChanged();
                }
                UnicodeSendResult submitted = await sendUnicodeAsync(text);
                if (submitted == UnicodeSendResult.NotSent)
                {
                    // Checking isCurrent after the attempt tells a lost target apart from input
                    // that never started.
                    return isCurrent()
                        ? Fail("Ввод не начался. Отпустите клавиши и повторите замену.")
                        : TargetChanged();
                }
                // A partial send is reported as uncertain and is not polled.
                if (submitted == UnicodeSendResult.Uncertain)
                {
                    return new ClipboardFreeReplacementResult(false, TextInputMode.UnicodeInput,
                        "Windows приняла только часть ввода. Проверьте текст в поле.", false, true);
                }
                return await ConfirmInsertedAsync(TextInputMode.UnicodeInput);
            // Any other status throws rather than producing a result.
            default:
                throw new InvalidOperationException("Неизвестный результат прямой замены.");
        }
    }

    /// <summary>
    /// Uses method None and leaves both flags false.
    /// </summary>
    private static ClipboardFreeReplacementResult Fail(string message) => new(false, TextInputMode.None, message, false, false);
}
