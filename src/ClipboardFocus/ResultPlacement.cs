using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace ClipboardFocus;

/// <summary>
/// Places a window of a given device-pixel size inside a monitor's work area. Gaps are in
/// device-independent units and scaled by the monitor's factors.
/// </summary>
internal sealed class ResultPlacement(Rectangle workArea, Rectangle anchor, Point cursor, double scaleX, double scaleY)
{
    private const int AnchorGap = 6;
    /// <summary>
    /// About the height of the mouse pointer, so a card below the cursor is not covered by it.
    /// </summary>
    private const int PointerOffset = 24;

    /// <summary>
    /// Below the anchor and the pointer when it fits there, else above the anchor, left-aligned with
    /// it; clamped to the work area.
    /// </summary>
    internal Point PlaceTopLeft(Size size)
    {
        var gap = (int)Math.Ceiling(AnchorGap * scaleY);
        var below = Math.Max(anchor.Bottom + gap, cursor.Y + (int)Math.Ceiling(PointerOffset * scaleY));
        var top = below + size.Height <= workArea.Bottom ? below : anchor.Top - gap - size.Height;
        return Clamp(anchor.Left, top, size);
    }

    /// <summary>
    /// Below and to the right of the cursor, clamped to the work area.
    /// </summary>
    internal Point ClampCursorToDevicePosition(Size size) =>
        Clamp(cursor.X + (int)Math.Ceiling(PointerOffset * scaleX), cursor.Y + (int)Math.Ceiling(PointerOffset * scaleY), size);

    private Point Clamp(int left, int top, Size size) => new(
        Math.Max(workArea.Left, Math.Min(left, workArea.Right - size.Width)),
        Math.Max(workArea.Top, Math.Min(top, workArea.Bottom - size.Height)));
}

/// <summary>
/// The position the program last gave the pinned full window. A reported position within the
/// tolerance of it is the program's own; any other was set by the user and becomes the new one.
/// </summary>
internal sealed class PinnedPositionState
{
    private (double Left, double Top)? _applied;

    internal bool ApplyIfCurrent(double left, double top, double tolerance = 1)
    {
        if (_applied is not { } applied)
        {
            _applied = (left, top);
            return true;
        }
        if (Math.Abs(applied.Left - left) <= tolerance && Math.Abs(applied.Top - top) <= tolerance)
        {
            return true;
        }
        _applied = (left, top);
        return false;
    }
}
