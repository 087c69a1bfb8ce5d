using System.Runtime.InteropServices;

namespace ClipboardFocus;

/// <summary>
/// Captures which window and control have the keyboard focus, and compares two such captures.
/// </summary>
internal static class ElementIdentity
{
    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public int Size;
        public uint Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public Rectangle CaretRectangle;
    }

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    /// <summary>
    /// The same valid top-level window, focused control and process; the thread is not compared.
    /// </summary>
    internal static bool SameElement(FocusSnapshot expected, FocusSnapshot actual) =>
        expected.IsValid && actual.IsValid &&
        expected.TopLevelWindow == actual.TopLevelWindow &&
        expected.FocusWindow == actual.FocusWindow &&
        expected.ProcessId == actual.ProcessId;

    /// <summary>
    /// The foreground window with its thread, process and focused child. Without a foreground
    /// window the snapshot is the invalid default.
    /// </summary>
    internal static FocusSnapshot Capture()
    {
        var window = GetForegroundWindow();
        if (window == 0) return default;
        var threadId = GetWindowThreadProcessId(window, out var processId);
        var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
        var focus = threadId != 0 && GetGUIThreadInfo(threadId, ref info) ? info.Focus : 0;
        return new FocusSnapshot(window, focus, threadId, processId);
    }
}
