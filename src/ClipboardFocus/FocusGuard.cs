namespace ClipboardFocus;

internal static class FocusGuard
{
    /// <summary>
    /// The snapshot's top-level window is still the foreground window and still belongs to the
    /// snapshot's process.
    /// </summary>
    internal static bool IsProcessTokenCurrent(FocusSnapshot snapshot)
    {
        var current = ElementIdentity.Capture();
        return snapshot.IsValid &&
            current.TopLevelWindow == snapshot.TopLevelWindow &&
            current.ProcessId == snapshot.ProcessId;
    }
}
