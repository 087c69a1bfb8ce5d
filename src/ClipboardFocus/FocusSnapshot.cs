/*
 * Identifies a captured focus target, valid only when its window, thread and process are all
 * non-zero.
 */
namespace ClipboardFocus;

internal readonly record struct FocusSnapshot(
    nint TopLevelWindow,
    nint FocusWindow,
    uint ThreadId,
    uint ProcessId)
{
    public bool IsValid => TopLevelWindow != 0 && ThreadId != 0 && ProcessId != 0;
}
