/*
 * Shows a small topmost, non-activating overlay near an anchor rectangle, driven by the phase and
 * text of a keyboard feedback controller and re-rendered on an 85 ms timer. BeginTracking starts a
 * sequence for an owner id, and later calls pass that id so that a stale sequence changes nothing.
 * Render takes a frame from the controller and stops everything once the owner is 0. It moves and
 * resizes the window only when the anchor, the phase or the error text changes. If any rendering
 * step throws, tray mode is switched on and errors go to the application's own notice instead of
 * the overlay.
 */
using App.Translation;
using QuickTranslate;
using System.Windows.Media.Animation;

namespace ClipboardFocus;

internal sealed class ShortcutIndicator : IDisposable
{
    private static readonly Brush Ink = CreateBrush(253, 192, 125);
    private static readonly Brush Edge = CreateBrush(100, 75, 51);
    private static readonly Brush ErrorInk = CreateBrush(255, 220, 196);
    private static readonly Brush ErrorEdge = CreateBrush(172, 98, 60);
    private static readonly Brush Surface = CreateBrush(34, 39, 47);

    private readonly KeyboardFeedbackController _state = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(85) };
    /// <summary>
    /// Says whether the tracked target is still current; its result is fed into every frame and
    /// into the ownership checks.
    /// </summary>
    private Func<bool>? _current;
    private Func<Rectangle>? _anchor;
    private Window? _window;
    private Border? _card;
    private TextBlock? _text;
    private Func<bool>? _hasSelection;
    private nint _handle;
    /// <summary>
    /// Anchor used for the last placement; an unchanged anchor lets Render skip repositioning.
    /// </summary>
    private Rectangle _placedAt;
    /// <summary>
    /// Previous frame, compared by value so that text and placement are only updated on change.
    /// </summary>
    private KeyboardFeedbackState _lastFrame;
    /// <summary>
    /// Set after a rendering failure and cleared only by Stop, so the overlay stays off for the
    /// rest of the sequence.
    /// </summary>
    private bool _useTray;

    internal ShortcutIndicator() => _timer.Tick += OnTick;

    internal void BeginTracking(long owner, long inputEpoch, Func<bool> current, Func<Rectangle> anchor, Func<bool>? hasSelection = null)
    {
        // Stop clears the previous sequence's callbacks, tray mode and last frame first, so each
        // sequence starts fresh before the timer drives Render.
        Stop();
        _hasSelection = hasSelection;
        _current = current;
        _anchor = anchor;
        _state.Begin(owner, Environment.TickCount64, inputEpoch);
        _timer.Start();
    }

    internal void ReleaseOwner(long owner) => _state.MarkInserting(owner);

    internal void ShowErrorFeedback(long owner, string reason)
    {
        // Only the owner of the active sequence, with a target that still reports current, gets
        // error feedback.
        if (_state.Owner != owner || _current?.Invoke() != true)
        {
            return;
        }

        _state.Fail(owner, reason, Environment.TickCount64);
        Logger.Info($"Keyboard shortcut error feedback. sequence={owner}.");
        // In tray mode the overlay cannot be shown, so the error is passed to the app's notice;
        // Render still runs to update the controller-driven state.
        if (_useTray)
        {
            ShowInAppError(owner);
        }

        Render();
    }

    internal void CompleteSequence(long owner)
    {
        _state.DismissIfOwned(owner);
        Render();
    }

    internal void HideIfOwner(long owner)
    {
        // The timer is stopped and the window hidden only when the controller reports that this
        // owner's sequence was dismissed.
        if (_state.DismissIfStale(owner))
        {
            Stop();
        }
    }

    private void ShowInAppError(long owner)
    {
        // Passed to the app as a predicate that re-checks ownership and the current target each
        // time it is called.
        bool Owns() => _state.Owner == owner && _current?.Invoke() == true;
        // Selection is passed as true here, so the frame does not depend on the selection
        // callback.
        var frame = _state.GetFrame(Environment.TickCount64, _current?.Invoke() == true, true);
        if (frame.Phase == KeyboardFeedbackPhase.Error && Application.Current is QuickTranslate.App app)
        {
            app.ShowShortcutNotice(frame.Text, Owns);
        }
    }

    private void OnTick(object? sender, EventArgs args) => Render();

    private void Render()
    {
        try
        {
            // With no selection callback given, a selection is assumed to exist.
            var frame = _state.GetFrame(
                Environment.TickCount64,
                _current?.Invoke() == true,
                _hasSelection?.Invoke() ?? true);

            // Owner 0 means no sequence is active, so the timer and window are shut down.
            if (_state.Owner == 0)
            {
                Stop();
                return;
            }

            if (_useTray || frame.Phase == KeyboardFeedbackPhase.Hidden)
            {
                return;
            }

            var anchor = _anchor!();
            // The window is repositioned when it does not exist or is hidden, the anchor moved,
            // the phase changed, or an error frame differs, because new error text can change the
            // height.
            var invalidatePosition = _window is null ||
                !_window.IsVisible ||
                _placedAt != anchor ||
                frame.Phase != _lastFrame.Phase ||
                (frame.Phase == KeyboardFeedbackPhase.Error && frame != _lastFrame);
            EnsureWindow();

            if (frame != _lastFrame)
            {
                _text!.Text = frame.Text;
            }

            if (invalidatePosition)
            {
                var isError = frame.Phase == KeyboardFeedbackPhase.Error;
                _text!.Foreground = isError ? ErrorInk : Ink;
                _card!.BorderBrush = isError ? ErrorEdge : Edge;
                var monitor = Screen.FromRectangle(anchor).WorkingArea;
                var scale = MainWindow.GetMonitorScale(anchor.Left, anchor.Top);
                // Available width in device-independent units: the working area is in physical
                // pixels, so a 1920 px monitor at scale 1.5 gives 1280 − 16 = 1264.
                var maxWidth = Math.Max(1, monitor.Width / scale.X - 16);
                var padding = _card.Padding;
                var border = _card.BorderThickness;
                var chrome = padding.Left + padding.Right + border.Left + border.Right;
                var verticalChrome = padding.Top + padding.Bottom + border.Top + border.Bottom;
                // Errors get up to 300 units and other phases 125, each capped by the monitor
                // width; for example, 1264 available gives 300 or 125.
                var width = Math.Min(isError ? 300 : 125, Math.Floor(maxWidth));
                // The text is measured inside the card's chrome (11+11 padding plus 1+1 border =
                // 24), so a 300-wide error wraps at 276.
                _text.Measure(new System.Windows.Size(Math.Max(1, width - chrome), double.PositiveInfinity));
                _window!.Width = width;
                // Height is the text height plus vertical chrome (5+5 padding plus 1+1 border =
                // 12) plus 2, rounded up; 18 units of text gives 32.
                _window.Height = Math.Ceiling(_text.DesiredSize.Height + verticalChrome + 2);
                // Window size is converted back to physical pixels for clamping and native
                // placement.
                var physicalSize = new System.Drawing.Size(
                    (int)Math.Ceiling(_window.Width * scale.X),
                    (int)Math.Ceiling(_window.Height * scale.Y));
                var position = new ResultPlacement(
                    monitor,
                    anchor,
                    anchor.Location,
                    scale.X,
                    scale.Y).ClampCursorToDevicePosition(physicalSize);
                // Placing the window before Show keeps it from first appearing elsewhere; the
                // second call after Show leaves it at the computed slot.
                WindowActivation.SetSlotPosition(_handle, position.X, position.Y, physicalSize);
                if (!_window.IsVisible)
                {
                    _window.Show();
                }

                WindowActivation.SetSlotPosition(_handle, position.X, position.Y, physicalSize);
                _placedAt = anchor;
            }

            _lastFrame = frame;
        }
        catch (Exception exception)
        {
            // Any failure, including the style check in EnsureWindow, switches this sequence to
            // tray mode and routes the current error through the app.
            _useTray = true;
            if (_window?.IsVisible == true)
            {
                _window.Hide();
            }

            ShowInAppError(_state.Owner);
            Logger.Info($"Shortcut indicator unavailable. type={exception.GetType().Name}.");
        }
    }

    private static Brush CreateBrush(byte r, byte g, byte b)
    {
        // Frozen brushes can be held in static fields and shared by every instance.
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private void EnsureWindow()
    {
        if (_window is not null)
        {
            return;
        }

        _text = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        _card = new Border
        {
            Background = Surface,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(11, 5, 11, 5),
            CornerRadius = new CornerRadius(7),
            Child = _text
        };
        _window = new Window
        {
            Title = "CalleBex",
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            UseLayoutRounding = true,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false,
            ShowInTaskbar = false,
            Topmost = true,
            Focusable = false,
            IsHitTestVisible = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Content = _card
        };
        // The native handle is created before the first Show so that overlay styles can be applied
        // to it.
        _handle = new WindowInteropHelper(_window).EnsureHandle();
        WindowActivation.ConfigureOverlay(_handle, true, true);
        // If the styles did not take effect, the window is dropped and the exception reaches
        // Render's catch, which turns on tray mode.
        if (!WindowActivation.HasExpectedStyle(_handle))
        {
            _window.Close();
            _window = null;
            throw new InvalidOperationException("Status window styles could not be applied.");
        }
    }

    /// <summary>
    /// Clears the per-sequence callbacks and flags but leaves the controller's owner as it is;
    /// resetting the last frame forces the text to be reassigned on the next render.
    /// </summary>
    private void Stop()
    {
        _timer.Stop();
        _current = null;
        _anchor = null;
        if (_window?.IsVisible == true)
        {
            _window.Hide();
        }

        _hasSelection = null;
        _useTray = false;
        _lastFrame = default;
    }

    /// <summary>
    /// The controller is hidden before Stop, and the tick handler is removed so that a disposed
    /// instance no longer renders.
    /// </summary>
    public void Dispose()
    {
        _state.Hide();
        Stop();
        _timer.Tick -= OnTick;
        _window?.Close();
        _window = null;
    }

    internal static void StartLoadingAnimation(TextBlock text)
    {
        // Adds one discrete text frame per controller step at step × StepMs and loops the
        // animation every 1080 ms.
        var animation = new StringAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(1080),
            RepeatBehavior = RepeatBehavior.Forever
        };
        for (var i = 0; i < KeyboardFeedbackController.Steps; i++)
        {
            animation.KeyFrames.Add(new DiscreteStringKeyFrame(
                "Переводит" + KeyboardFeedbackController.BuildProgressDots(i),
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * KeyboardFeedbackController.StepMs))));
        }

        text.BeginAnimation(TextBlock.TextProperty, animation);
    }
}
