using ClipboardFocus;
using QuickTranslate.Models;

namespace App.Translation;

/// <summary>
/// One keyboard translation: its ids, the focus it started in, and the task that ends with how its
/// selection and translation went.
/// </summary>
internal sealed record KeyboardRequest(long RequestId, long Sequence, FocusSnapshot Focus, Task<SelectionProbeResult> Completion);

/// <summary>
/// Takes the one result of a keyboard request and opens its preview only when previews are on.
/// </summary>
internal sealed class ResultHydrationCoordinator(bool showPreview)
{
    private bool _showing;

    internal TranslationRequest? Result { get; private set; }

    /// <summary>
    /// Arms the coordinator for a new request; the previous result is dropped.
    /// </summary>
    internal void EnsureShowing()
    {
        _showing = true;
        Result = null;
    }

    /// <summary>
    /// Superseded when the coordinator is not armed, as for a second result of the same request.
    /// </summary>
    internal SelectionProbeResult Activate(TranslationRequest request, Action openPreview)
    {
        if (!_showing) return SelectionProbeResult.Superseded;
        _showing = false;
        Result = request;
        if (!showPreview) return SelectionProbeResult.Ready;
        openPreview();
        return SelectionProbeResult.Shown;
    }
}

internal static class TranslationSessionPolicy
{
    /// <summary>
    /// How old a finished translation may be and still replace the selection without a new request.
    /// </summary>
    private static readonly TimeSpan WarmResultAge = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A recent warm result that still validates is replaced at once. Otherwise a request is started
    /// and awaited, its result looked up, validated and replaced.
    /// </summary>
    internal static async Task<ReplaceResult> BeginAsync(
        TranslationRequest? warm,
        Func<KeyboardRequest> start,
        Func<bool> current,
        Func<long, TranslationRequest?> lookup,
        Func<Task<bool>> validate,
        Func<TranslationRequest, Task> replace,
        CancellationToken token)
    {
        if (warm is { SourceWritable: true } && warm.CompletedWithin(WarmResultAge) && await validate())
        {
            return await ReplaceAsync(warm);
        }

        var request = start();
        var status = await request.Completion.WaitAsync(token);
        if (!current() || status == SelectionProbeResult.Superseded) return ReplaceResult.Stopped;
        if (status is SelectionProbeResult.NoReadableSelection or SelectionProbeResult.Filtered) return ReplaceResult.Empty;
        if (status is not (SelectionProbeResult.Shown or SelectionProbeResult.Ready)) return ReplaceResult.Unavailable;
        var result = lookup(request.RequestId);
        if (result is null) return ReplaceResult.Unavailable;
        if (!result.SourceWritable || !await validate()) return ReplaceResult.CannotReplace;
        return await ReplaceAsync(result);

        async Task<ReplaceResult> ReplaceAsync(TranslationRequest translation)
        {
            token.ThrowIfCancellationRequested();
            if (!current()) return ReplaceResult.Stopped;
            await replace(translation);
            return ReplaceResult.AppliedOrReported;
        }
    }

    /// <summary>
    /// The message the status card shows for an outcome, or null when there is nothing to report:
    /// the replacement ran or reported itself, the selection was empty, or the request was stopped.
    /// </summary>
    internal static string? KeyboardFailure(ReplaceResult outcome, ResultHydrationCoordinator hydration) => outcome switch
    {
        ReplaceResult.CannotReplace when hydration.Result is not null => "Поле не позволяет заменить выделенный текст. Перевод доступен через «Показать» в меню трея.",
        ReplaceResult.CannotReplace => "Поле не позволяет заменить выделенный текст.",
        ReplaceResult.KeysHeld => "Отпустите Ctrl/Shift/Alt/Win и повторите команду.",
        ReplaceResult.Unavailable => "Не удалось прочитать выделенный текст.",
        _ => null
    };

    /// <summary>
    /// Only the replace shortcut replaces; the field shortcut selects and translates.
    /// </summary>
    internal static bool ShouldReplaceOnTranslate(ShortcutAction action, AppSettings settings) => action == ShortcutAction.Replace;
}
