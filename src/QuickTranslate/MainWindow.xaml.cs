using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using App.Translation;
using ClipboardFocus;
using QuickTranslate.Models;
using QuickTranslate.Views;

namespace QuickTranslate;

/// <summary>
/// The program's one window, kept hidden while the program sits in the tray: the compact card
/// beside a mouse selection, or the full translator. Closing hides it; only the program's exit
/// closes it.
/// </summary>
public partial class MainWindow : Window
{
    private const uint MonitorDefaultToNearest = 2;
    private const int MdtEffectiveDpi = 0;
    private const int SwShowNoActivate = 4, SwRestore = 9;

    private readonly SettingsStore _store = new();
    private readonly PinnedPositionState _pinnedPosition = new();
    private readonly ShutdownDrainer _shutdown = new(TimeSpan.FromSeconds(3), Logger.Info);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly HashSet<Task> _operations = [];
    private AppSettings _settings;
    private SettingsWindow? _settingsWindow;
    private bool _allowClose;
    private (double MinWidth, double MinHeight, double Width, double Height) _fullSize;

    public MainWindow() : this(new SettingsStore().LoadSettings())
    {
        // Only the program's own window runs the runtime, once it has its handle; the self-test's
        // window does not.
        SourceInitialized += (_, _) => StartRuntime();
    }

    public MainWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        Icon = AppIcons.LoadWindowImage();
        ApplyTextSize();
        LocationChanged += (_, _) => SaveMovedPinnedPosition();
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(System.Drawing.Point point, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    /// <summary>
    /// Device pixels per device-independent unit on the monitor nearest to the point.
    /// </summary>
    internal static (double X, double Y) GetMonitorScale(int x, int y)
    {
        var monitor = MonitorFromPoint(new System.Drawing.Point(x, y), MonitorDefaultToNearest);
        return GetDpiForMonitor(monitor, MdtEffectiveDpi, out var dpiX, out var dpiY) == 0
            ? (dpiX / 96.0, dpiY / 96.0)
            : (1, 1);
    }

    /// <summary>
    /// The replace shortcut that Windows has registered, not the one the settings ask for.
    /// </summary>
    internal string ReplacementShortcutStatus()
    {
        var chord = _shortcuts?.GetChordForAction(ShortcutAction.Replace) ?? 0;
        return chord == 0 ? "Замена перевода: клавиши не назначены" : "Замена перевода: " + KeyCodes.ChordLabel(chord);
    }

    internal void OpenSettings()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow(_store, _settings, ApplySettings);
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
    }

    private void ApplySettings(AppSettings settings)
    {
        _settings = settings;
        ApplyTextSize();
        ApplyShortcuts();
    }

    /// <summary>
    /// The tray's "Show": the full translator with the last result, in front.
    /// </summary>
    internal void ShowLastResult()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        if (_lastResult is { } last) Remember(last);
        ShowFullMouseTranslator(SourceBox.Text, TranslationBox.Text, StatusLabel.Text, cursor.X, cursor.Y, true);
    }

    /// <summary>
    /// Stops the runtime, then closes the window for good.
    /// </summary>
    internal async Task ExitApplicationAsync()
    {
        await StopRuntimeAsync();
        _translation.Dispose();
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Cancels the window's work and waits for it within the drainer's bound; a second call gets
    /// the first one's task.
    /// </summary>
    internal Task StopRuntimeAsync()
    {
        Task[] pending = [];
        return _shutdown.Drain(
            () =>
            {
                _lifetime.Cancel();
                StopInput();
                pending = [.. _operations];
                Hide();
            },
            () => Task.WhenAll(pending),
            () => _unicode.TryFlushPendingRelease());
    }

    internal void AllowSelfTestClose() => _allowClose = true;

    /// <summary>
    /// The compact card: the translation and its actions only, never activated.
    /// </summary>
    internal void EnterMouseCompactMode()
    {
        FullLayoutGrid.Visibility = Visibility.Collapsed;
        MouseInlineGrid.Visibility = Visibility.Visible;
        if (ResizeMode != ResizeMode.NoResize)
        {
            // The full translator's size comes back with it; the card has no minimum size.
            _fullSize = (MinWidth, MinHeight, Width, Height);
            MinWidth = MinHeight = 0;
        }
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        WindowActivation.SetNoActivateWithoutFocus(new WindowInteropHelper(this).EnsureHandle(), true, false);
    }

    /// <summary>
    /// Sets the card's text and returns the card's size in device-independent units: as wide as
    /// the wider of source and translation, at most the given size, but always tall enough for one
    /// line and the action footer, so a long translation scrolls instead of pushing them out.
    /// </summary>
    internal Size MeasureCompactResult(string source, string translation, double maxWidth, double maxHeight)
    {
        MouseInlineText.BeginAnimation(TextBlock.TextProperty, null);
        var available = new Size(maxWidth, double.PositiveInfinity);
        void MeasureText(string text)
        {
            // A measure still valid for the same size is skipped, so each text is measured afresh.
            MouseInlineText.Text = text;
            for (DependencyObject? element = MouseInlineText; element is UIElement part;
                 element = element == RootBorder ? null : VisualTreeHelper.GetParent(element))
            {
                part.InvalidateMeasure();
            }
            RootBorder.Measure(available);
        }
        MeasureText(source);
        var sourceWidth = RootBorder.DesiredSize.Width;
        MeasureText(translation);
        var desired = RootBorder.DesiredSize;
        var chrome = desired.Height - MouseResultScrollViewer.DesiredSize.Height;
        var line = MouseInlineText.FontSize * MouseInlineText.FontFamily.LineSpacing;
        return new Size(
            Math.Ceiling(Math.Max(sourceWidth, desired.Width)),
            Math.Ceiling(Math.Min(desired.Height, Math.Max(maxHeight, chrome + line))));
    }

    /// <summary>
    /// Shows the full translator for a selection ending at the device point (x, y): the pinned
    /// window where the user left it when that is on a screen, otherwise beside the point.
    /// Without activate the program the user works in keeps the focus.
    /// </summary>
    internal void ShowFullMouseTranslator(string source, string translation, string status, int x, int y, bool activate)
    {
        MouseInlineText.BeginAnimation(TextBlock.TextProperty, null);
        MouseInlineGrid.Visibility = Visibility.Collapsed;
        FullLayoutGrid.Visibility = Visibility.Visible;
        if (ResizeMode == ResizeMode.NoResize)
        {
            (MinWidth, MinHeight, Width, Height) = _fullSize;
        }
        ResizeMode = ResizeMode.CanResize;
        SourceBox.Text = source;
        TranslationBox.Text = translation;
        StatusLabel.Text = status;
        UpdatePinButton();
        var handle = new WindowInteropHelper(this).EnsureHandle();
        WindowActivation.SetNoActivateWithoutFocus(handle, false, false);
        if (WindowState == WindowState.Minimized)
        {
            ShowWindow(handle, activate ? SwRestore : SwShowNoActivate);
        }

        var scale = GetMonitorScale(x, y);
        var size = new System.Drawing.Size((int)Math.Ceiling(Width * scale.X), (int)Math.Ceiling(Height * scale.Y));
        var position = _settings is { PopupPinned: true, PopupLeft: double left, PopupTop: double top }
            ? new System.Drawing.Point((int)Math.Round(left * scale.X), (int)Math.Round(top * scale.Y))
            : (System.Drawing.Point?)null;
        if (position is not { } pinned || !Screen.AllScreens.Any(s => s.WorkingArea.Contains(pinned)))
        {
            var anchor = new Rectangle(x, y, 1, 1);
            position = new ResultPlacement(Screen.FromPoint(anchor.Location).WorkingArea, anchor, anchor.Location, scale.X, scale.Y)
                .PlaceTopLeft(size);
        }

        // Recorded first, so the move below is known as the program's own and not saved. The
        // position is set again after Show, which may move a window shown for the first time.
        _pinnedPosition.ApplyIfCurrent(position.Value.X / scale.X, position.Value.Y / scale.Y);
        WindowActivation.SetSlotPosition(handle, position.Value.X, position.Value.Y, size);
        ShowActivated = activate;
        Show();
        WindowActivation.SetSlotPosition(handle, position.Value.X, position.Value.Y, size);
        if (activate)
        {
            Activate();
        }
    }

    /// <summary>
    /// Empties both faces. The window stays only when it is pinned and keepPinnedWindow is set.
    /// </summary>
    internal void ClearDisplayedTranslation(bool keepPinnedWindow)
    {
        MouseInlineText.BeginAnimation(TextBlock.TextProperty, null);
        MouseInlineText.Text = "";
        MouseProviderLabel.Text = "";
        SourceBox.Clear();
        TranslationBox.Clear();
        StatusLabel.Text = "";
        RetryButton.Visibility = Visibility.Collapsed;
        if (!keepPinnedWindow || !_settings.PopupPinned)
        {
            Hide();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// A move of the active pinned window that the program did not make is the user's: it is
    /// saved.
    /// </summary>
    private void SaveMovedPinnedPosition()
    {
        if (!_settings.PopupPinned || !IsActive || WindowState != WindowState.Normal ||
            _pinnedPosition.ApplyIfCurrent(Left, Top))
        {
            return;
        }
        _settings.PopupLeft = Left;
        _settings.PopupTop = Top;
        SaveSettings();
    }

    private void SaveSettings()
    {
        try { _store.SaveSettings(_settings); }
        catch (Exception ex) { Logger.Error("Could not save settings.", ex); }
    }

    private void ApplyTextSize()
    {
        TranslationBox.FontSize = _settings.TranslationTextSize;
        MouseInlineText.FontSize = _settings.TranslationTextSize;
    }

    private void UpdatePinButton()
    {
        PinButton.Opacity = _settings.PopupPinned ? 1 : 0.45;
        PinButton.ToolTip = _settings.PopupPinned ? "Открепить окно" : "Закрепить окно";
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        _settings.PopupPinned = !_settings.PopupPinned;
        if (_settings.PopupPinned)
        {
            // The window is pinned where it stands.
            _settings.PopupLeft = Left;
            _settings.PopupTop = Top;
            _pinnedPosition.ApplyIfCurrent(Left, Top);
        }
        UpdatePinButton();
        SaveSettings();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    private void Close_Click(object sender, RoutedEventArgs e) => Hide();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var text = sender == MouseCopyButton ? MouseInlineText.Text : TranslationBox.Text;
        if (text.Length != 0)
        {
            Track(ClipboardTransfer.CopyText(text, _lifetime.Token));
        }
    }

    /// <summary>
    /// Ctrl+wheel over the translation changes its text size within the setting's bounds and
    /// saves it.
    /// </summary>
    private void Translation_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }
        e.Handled = true;
        // The setting keeps itself within MinTextSize..MaxTextSize.
        var size = _settings.TranslationTextSize;
        _settings.TranslationTextSize += Math.Sign(e.Delta);
        if (_settings.TranslationTextSize == size)
        {
            return;
        }
        ApplyTextSize();
        SaveSettings();
    }
}
