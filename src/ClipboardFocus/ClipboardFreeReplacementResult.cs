/*
 * Immutable result values: the status of a native text replacement, and the outcome of a
 * clipboard-free replacement with its flags.
 */
namespace ClipboardFocus;

internal readonly record struct NativeTextReplacementResult(
    InsertOutcome Status,
    string? Message = null);

internal readonly record struct ClipboardFreeReplacementResult(
    bool Success,
    TextInputMode Method,
    string Message,
    bool TargetChanged = false,
    bool OutcomeUncertain = false);
