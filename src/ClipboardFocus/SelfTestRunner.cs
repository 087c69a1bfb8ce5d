using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using App.Translation;
using QuickTranslate;
using QuickTranslate.Models;

namespace ClipboardFocus;

internal static class SelfTestRunner
{
    /// <summary>
    /// Returns 0 when every check passes and 21 on any exception. Each check signals failure by
    /// throwing, and the details go only to the log.
    /// </summary>
    public static int RunReleaseSelfTest()
    {
        try
        {
            VerifyBehaviourContracts();
            // Blocks until the input helper answers the ping. An unsuccessful reply fails the
            // whole run.
            var inputHelper = InputHelperHost.SendRequestAsync(
                new QuickTranslate.Services.InputHelperRequest { Operation = "ping" },
                5000,
                CancellationToken.None).GetAwaiter().GetResult();
            if (!inputHelper.Success) throw new InvalidOperationException("Input helper IPC self-test failed.");
            // A session started from a default snapshot must not report a confirmed selection.
            using (var staleSelection = SelectionSession.StartSession(
                default(FocusSnapshot),
                CancellationToken.None,
                false,
                null,
                false).GetAwaiter().GetResult())
            {
                if (staleSelection.Initial.Confirmed) throw new InvalidOperationException("Missing selection accepted.");
            }
            // The pinned popup starts far outside every screen. VerifyPresentation later requires
            // it to land inside a working area.
            var settings = new QuickTranslate.Models.AppSettings
            {
                MouseSelectionFullView = true,
                PopupPinned = true,
                PopupLeft = -50000,
                PopupTop = -50000,
            };
            var win = new MainWindow(settings);
            // Named controls must resolve from the compiled XAML. The compact Copy and Replace
            // buttons must also carry exactly this content and stay non-focusable.
            if (win.FindName("MouseInlineText") is null || win.FindName("MouseResultScrollViewer") is null ||
                win.FindName("MouseCopyButton") is not Button { Content: "Копировать", Focusable: false } ||
                win.FindName("MouseActionFooter") is null ||
                win.FindName("MouseReplaceButton") is not Button { Content: "↻", Focusable: false } ||
                win.FindName("RetryButton") is null || win.FindName("TranslationBox") is null)
                throw new InvalidOperationException("MainWindow BAML self-test could not resolve required controls.");
            VerifyFullTranslatorLayout(win);
            VerifyInlineResultLayout(win);
            VerifyPresentation(win, settings);
            VerifyUnpinnedCancellation();
            VerifyShortcutIndicator();
            var settingsWindow = new QuickTranslate.Views.SettingsWindow(new SettingsStore(), null, null);
            if (win.Icon is null || settingsWindow.Icon is null)
                throw new InvalidOperationException("The packaged application icon could not be loaded by WPF.");
            if (settingsWindow.FindName("FoxMtKeyBox") is null || settingsWindow.FindName("FoxMtFallbackCheck") is null)
                throw new InvalidOperationException("SettingsWindow BAML self-test could not resolve required controls.");
            // Finding any of these removed controls is a failure.
            if (settingsWindow.FindName("FoxMtAllowMemoryCheck") is not null ||
                settingsWindow.FindName("TargetLanguageCombo") is not null ||
                settingsWindow.FindName("PinPopupCheck") is not null ||
                settingsWindow.FindName("LocalMemoryCheck") is not null)
                throw new InvalidOperationException("Removed Settings controls unexpectedly remain in BAML.");
            if (!Equals(settingsWindow.MouseFullViewCheck.Content, "Показывать полный переводчик") ||
                settingsWindow.FindName("ShowSourceTextCheck") is not null ||
                win.FindName("SourceToggleButton") is not null)
                throw new InvalidOperationException("Expected a single full translator preference.");
            if (settingsWindow.FindName("ReplaceOnTranslate") is not null ||
                settingsWindow.FindName("TranslateKey") is not null ||
                settingsWindow.FindName("TranslateMods") is not null)
                throw new InvalidOperationException("Removed shortcut controls remain in settings.");
            // The mouse option is saved here so it can be restored after the dependency checks
            // below.
            bool? originalMouseEnabled = settingsWindow.MouseSelectionCheck.IsChecked;
            settingsWindow.SelectKey.SelectedIndex = 0;
            settingsWindow.MouseSelectionCheck.IsChecked = false;
            // Full view depends on mouse translation or a field shortcut. With both off, the check
            // box must be disabled.
            if (settingsWindow.MouseFullViewCheck.IsEnabled)
                throw new InvalidOperationException("Full view enabled without mouse translation.");
            settingsWindow.ReplaceKey.SelectedIndex = Array.IndexOf(KeyCodes.Keys, 0x57);
            if (!settingsWindow.ReplaceMods.Items.Contains("Ctrl"))
                throw new InvalidOperationException("Ctrl+W replacement unavailable.");
            // Full view must become available again through select-and-translate alone, while
            // mouse translation is still off.
            settingsWindow.SelectKey.SelectedIndex = 7;
            settingsWindow.SelectAndTranslate.IsChecked = true;
            if (!settingsWindow.MouseFullViewCheck.IsEnabled)
                throw new InvalidOperationException("Full view unavailable for field shortcuts.");
            settingsWindow.MouseSelectionCheck.IsChecked = true;
            if (!settingsWindow.MouseFullViewCheck.IsEnabled)
                throw new InvalidOperationException("Full view unavailable with mouse translation.");
            settingsWindow.MouseSelectionCheck.IsChecked = originalMouseEnabled;
            VerifySettingsLayout(settingsWindow);
            using var service = new TranslationService();
            // With the fallback off and a fixed RU target, the factory must choose the
            // FoxTranslate AI provider.
            var provider = service.Translate(new AppSettings { FoxMtFallbackEnabled = false, TargetLanguage = "RU", AutoReverseRuEn = false }, false, null, null);
            if (provider.Name != "FoxTranslate AI")
                throw new InvalidOperationException("Translation factory self-test returned the wrong provider.");
            settingsWindow.Close();
            win.AllowSelfTestClose();
            win.Close();
            Logger.Info("Release --self-test passed.");
            return 0;
        }
        catch (Exception ex)
        {
            Logger.Error("Release --self-test failed.", ex);
            return 21;
        }
    }

    /// <summary>
    /// Runs two cases. At the default size, two short lines must fit without scrolling. At the
    /// minimum size, 60 lines at the largest font must scroll in each pane separately. In both
    /// cases every action stays at least 24x24 inside the window.
    /// </summary>
    private static void VerifyFullTranslatorLayout(MainWindow win)
    {
        var root = win.RootBorder;
        var originalTranslationSize = win.TranslationBox.FontSize;
        var originalRetryVisibility = win.RetryButton.Visibility;
        // Detaching the root lets it be measured and arranged at chosen sizes. The finally block
        // reattaches it and restores the font, text and retry visibility.
        win.Content = null;
        try
        {
            win.RetryButton.Visibility = Visibility.Visible;
            win.StatusLabel.Text = "FoxTranslate AI · FoxL";
            foreach (var (size, longText) in new[]
            {
                (new Size(win.Width, win.Height), false),
                (new Size(win.MinWidth, win.MinHeight), true),
            })
            {
                win.SourceBox.Text = longText
                    ? string.Join('\n', Enumerable.Repeat("Исходная строка", 60))
                    : "Поле\nЗначение";
                win.TranslationBox.Text = longText
                    ? string.Join('\n', Enumerable.Repeat("Translation line", 60))
                    : "Field\nValue";
                // The long case uses the largest allowed font as the worst case for clipping.
                win.TranslationBox.FontSize = longText ? AppSettings.MaxTextSize : originalTranslationSize;
                root.Measure(size);
                root.Arrange(new Rect(size));
                root.UpdateLayout();
                var viewport = new Rect(size);
                foreach (var control in new Button[]
                {
                    win.PinButton, win.FullSettingsButton, win.FullCloseButton, win.RetryButton,
                    win.FullCopyButton, win.FullReplaceButton,
                })
                {
                    if (control.ActualWidth < 24 || control.ActualHeight < 24 ||
                        !viewport.Contains(RelativeRect(control, root)))
                        throw new InvalidOperationException("Full translator action clipped.");
                }
                // Panes must not overlap: source sits above translation, translation ends above
                // the copy button, and the status label ends before the retry button.
                if (!viewport.Contains(RelativeRect(win.SourceBox, root)) ||
                    !viewport.Contains(RelativeRect(win.TranslationBox, root)) ||
                    win.SourceBox.ActualHeight < win.SourceBox.FontSize ||
                    win.TranslationBox.ActualHeight < win.TranslationBox.FontSize ||
                    RelativeRect(win.SourceBox, root).Bottom > RelativeRect(win.TranslationBox, root).Top ||
                    RelativeRect(win.TranslationBox, root).Bottom > RelativeRect(win.FullCopyButton, root).Top ||
                    RelativeRect(win.StatusLabel, root).Right > RelativeRect(win.RetryButton, root).Left)
                    throw new InvalidOperationException("Full translator reading panes or footer overlap.");
                if (longText && (win.SourceBox.ExtentHeight <= win.SourceBox.ViewportHeight ||
                    win.TranslationBox.ExtentHeight <= win.TranslationBox.ViewportHeight))
                    throw new InvalidOperationException("Long original and translation need independent scrollbars.");
                // One pixel of slack absorbs layout rounding.
                if (!longText && (win.SourceBox.ExtentHeight > win.SourceBox.ViewportHeight + 1 ||
                    win.TranslationBox.ExtentHeight > win.TranslationBox.ViewportHeight + 1))
                    throw new InvalidOperationException("Two short lines should fit at the default window size.");
            }
        }
        finally
        {
            win.TranslationBox.FontSize = originalTranslationSize;
            win.SourceBox.Clear();
            win.TranslationBox.Clear();
            win.StatusLabel.Text = "";
            win.RetryButton.Visibility = originalRetryVisibility;
            win.Content = root;
        }
    }

    /// <summary>
    /// The final case repeats the first, so the compact layout must shrink back after the largest
    /// result.
    /// </summary>
    private static void VerifyInlineResultLayout(MainWindow win)
    {
        win.EnterMouseCompactMode();
        var root = win.RootBorder;
        win.Content = null;
        try
        {
            win.MouseResultGrid.Visibility = Visibility.Visible;
            win.MouseProviderLabel.Text = "FOX";
            win.MouseCopyButton.Visibility = Visibility.Visible;
            win.MouseReplaceButton.Visibility = Visibility.Visible;
            var longWord = string.Join('\n', Enumerable.Repeat("Проверка переноса и прокрутки.", 24));
            var longResult = string.Join('\n', Enumerable.Repeat("Длинный перевод сохраняет панель кнопок.", 500));
            foreach (var (translation, width, height) in new[]
            {
                ("Stability Test.", 224, 69),
                ("Stability Test.", 224, 52),
                (longWord, 276, 69),
                (longResult, 480, 200),
                ("Stability Test.", 224, 69),
            })
            {
                // Each root is arranged at the size the window computes for the result. Both
                // action buttons must stay at least 19 tall and lie inside the border.
                var expected = win.MeasureCompactResult(translation, translation, width, height);
                root.Measure(expected);
                root.Arrange(new Rect(expected));
                root.UpdateLayout();
                foreach (var button in new[] { win.MouseCopyButton, win.MouseReplaceButton })
                {
                    var point = button.TranslatePoint(new Point(), root);
                    var bottom = point.Y + button.ActualHeight;
                    if (button.ActualWidth <= 0 || button.ActualHeight < 19 || point.X < 0 ||
                        point.Y < 0 || bottom > expected.Height - root.BorderThickness.Bottom ||
                        point.X + button.ActualWidth > expected.Width - root.BorderThickness.Right)
                        throw new InvalidOperationException("Compact action clipped during WPF layout.");
                }
                // The visible translation may scroll, but clipping the action
                // footer is an error. Long content should consume the result
                // scroller, not the status and action row.
                if ((translation == longWord || translation == longResult) &&
                    win.MouseInlineText.ActualHeight <= win.MouseResultScrollViewer.ActualHeight)
                    throw new InvalidOperationException("Expected scrollable overflow for a long translation.");
            }
        }
        finally
        {
            win.Content = root;
        }
    }

    private static void VerifyPresentation(MainWindow win, AppSettings settings)
    {
        // The cursor position serves as the anchor. The foreground window is captured first so
        // that focus theft can be detected.
        var pointer = System.Windows.Forms.Cursor.Position;
        var foreground = ElementIdentity.GetForegroundWindow();
        win.ShowFullMouseTranslator("source", "Перевод…", "Переводим…", pointer.X, pointer.Y, false);
        try
        {
            var nativeFocus = new WindowInteropHelper(win).Handle;
            // Showing the full translator must leave compact mode and clear the no-activate style.
            if (!win.IsVisible || !win.FullLayoutGrid.IsVisible || win.MouseInlineGrid.IsVisible ||
                win.TranslationBox.Text != "Перевод…" ||
                WindowActivation.HasNoActivateStyle(nativeFocus))
                throw new InvalidOperationException("Compact-to-full presentation failed.");
            // A point just inside the window must fall in some working area, since the popup
            // started at -50000.
            var screenPoint = win.PointToScreen(new Point(2, 2));
            if (!System.Windows.Forms.Screen.AllScreens.Select(s => s.WorkingArea)
                .Any(work => work.Contains((int)screenPoint.X, (int)screenPoint.Y)))
                throw new InvalidOperationException("Pinned window remained outside the desktop.");

            var left = win.Left;
            var top = win.Top;
            // Clearing while pinned must keep the window visible but empty.
            win.ClearDisplayedTranslation(true);
            if (!win.IsVisible || win.SourceBox.Text.Length != 0 || win.TranslationBox.Text.Length != 0)
                throw new InvalidOperationException("Cancellation hid the pin or left stale content.");

            win.WindowState = WindowState.Minimized;
            win.ShowFullMouseTranslator("new source", "new translation", "FOX", pointer.X, pointer.Y, false);
            // The window must restore from minimized to its earlier anchor, within 2 pixels.
            if (win.WindowState != WindowState.Normal || !win.SourceBox.IsVisible ||
                win.SourceBox.Text != "new source" || win.TranslationBox.Text != "new translation" ||
                Math.Abs(win.Left - left) > 2 || Math.Abs(win.Top - top) > 2)
                throw new InvalidOperationException("Minimized pinned result failed to reappear at its anchor.");
            // This is only checked when another window held the foreground, because otherwise
            // there is nothing to steal.
            if (foreground != nativeFocus && ElementIdentity.GetForegroundWindow() == nativeFocus)
                throw new InvalidOperationException("Automatic full translator took foreground focus.");

            // Mutates the shared settings, so the window is unpinned from here on.
            settings.PopupPinned = false;
            win.Hide();
            win.EnterMouseCompactMode();
            win.ShowFullMouseTranslator("word", "слово", "FOX", pointer.X, pointer.Y, false);
            if (!win.TranslationBox.IsVisible || win.MouseInlineGrid.IsVisible ||
                win.TranslationBox.Text != "слово")
                throw new InvalidOperationException("Hidden unpinned full translator did not display its result.");
        }
        finally
        {
            win.Hide();
        }
    }

    private static void VerifyUnpinnedCancellation()
    {
        // A throwaway 1x1 popup at -32000 keeps the style check off the visible desktop. It is
        // disposed at the end.
        using var window = new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters(
            "FoxTranslate style check", width: 1, height: 1)
        {
            WindowStyle = unchecked((int)0x80000000), // WS_POPUP
            PositionX = -32000,
            PositionY = -32000,
        });
        WindowActivation.SetNoActivateWithoutFocus(window.Handle, true, false);
        if (!WindowActivation.HasNoActivateStyle(window.Handle))
            throw new InvalidOperationException("Compact popup activation style was not set.");
        // Turning the style on and then off must leave no no-activate style behind.
        WindowActivation.SetNoActivateWithoutFocus(window.Handle, false, false);
        if (WindowActivation.HasNoActivateStyle(window.Handle))
            throw new InvalidOperationException("Full translator could not restore normal activation.");
    }

    private static void VerifySettingsLayout(QuickTranslate.Views.SettingsWindow win)
    {
        var settingsRoot = win.SettingsRoot;
        win.Content = null;
        // Representative observed status with successful proxy test.
        // Exercise every section at the default and minimum window sizes.
        try
        {
            // Long sample values stress the key info panel's width.
            win.FoxMtKeyStatus.Text = "● Ключ активен";
            win.FoxMtKeyInfoPanel.Visibility = Visibility.Visible;
            win.FoxMtInfoExpiryText.Text = "18.11.2027 14:32";
            win.FoxMtInfoCharactersText.Text = "Без ограничений";
            win.FoxMtInfoUsageText.Text = "4 321 284 символов";
            win.FoxMtInfoRateText.Text = "100 запросов / мин";
            foreach (var size in new[] { new Size(770, 485), new Size(722, 450) })
            {
                foreach (var section in new[] { "Translator", "Proxy", "Hotkeys" })
                {
                    win.ShowSection(section);
                    // The proxy state is reapplied after each section switch, before measuring.
                    win.ProxyEnabledCheck.IsChecked = true;
                    win.ProxyTestStatus.Text = "Прокси работает. Внешний IP: 192.0.2.1";
                    settingsRoot.Measure(size);
                    settingsRoot.Arrange(new Rect(size));
                    settingsRoot.UpdateLayout();
                    // More than one pixel of scrollable height counts as an unwanted scrollbar.
                    if (win.SectionsScroll.ViewportHeight <= 0 || win.SectionsScroll.ScrollableHeight > 1)
                        throw new InvalidOperationException($"Unexpected scrollbar on {section} at {size}.");
                    // Each section has one bottom-most action that must be at least 28 tall and
                    // fully inside the scroll viewport.
                    FrameworkElement lastAction = section == "Translator" ? win.DeleteFoxMtKeyButton
                        : section == "Hotkeys" ? win.ReplaceKey : win.TestProxyButton;
                    var point = lastAction.TranslatePoint(new(), win.SectionsScroll);
                    if (lastAction.ActualHeight < 28 || point.Y < 0 || point.Y + lastAction.ActualHeight > win.SectionsScroll.ActualHeight + 1)
                        throw new InvalidOperationException($"Clipped action on {section} at {size}.");
                }
            }
        }
        finally { win.Content = settingsRoot; }
    }

    /// <summary>
    /// Bounds are in root coordinates from the top-left offset and render size. Render transforms
    /// are ignored.
    /// </summary>
    private static Rect RelativeRect(FrameworkElement element, UIElement root) =>
        new(element.TranslatePoint(new Point(), root), element.RenderSize);

    private static void VerifyShortcutIndicator()
    {
        // Windows that already exist are recorded so the indicator's new window can be found.
        // Single throws if there is none or more than one.
        var windows = System.Windows.Application.Current.Windows.Cast<Window>().ToHashSet();
        var pointer = System.Windows.Forms.Cursor.Position;
        var foreground = ElementIdentity.GetForegroundWindow();
        using var indicator = new ShortcutIndicator();
        indicator.BeginTracking(77, 4, () => true, () => new System.Drawing.Rectangle(
            pointer.X,
            pointer.Y,
            1,
            1), null);
        indicator.ShowErrorFeedback(77, "Редактор не подтвердил замену выделенного текста. Проверьте текст в исходном поле.");
        indicator.CompleteSequence(77);

        var window = System.Windows.Application.Current.Windows.Cast<Window>()
            .Single(w => !windows.Contains(w));
        var native = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // The indicator must not activate, appear in the taskbar or take hit tests. It must stay
        // topmost and leave the foreground unchanged, except when nothing was foreground.
        if (!window.IsVisible || window.ShowActivated || window.ShowInTaskbar ||
            window.IsHitTestVisible || !WindowActivation.IsTopmost(native) ||
            (foreground != 0 && ElementIdentity.GetForegroundWindow() != foreground))
            throw new InvalidOperationException("Shortcut indicator did not preserve the foreground window.");

        window.UpdateLayout();
        if (window.Content is not Border border || border.Child is not TextBlock reason ||
            reason.Text != "Редактор не подтвердил замену выделенного текста. Проверьте текст в исходном поле." ||
            !reason.IsVisible || reason.ActualWidth <= 0)
            throw new InvalidOperationException("Missing error reason in the shortcut indicator.");

        // An equivalent TextBlock, measured at the real width, gives the unclipped height. The
        // message must wrap to at least two lines, and the real block must show all of it, within
        // 1 pixel, inside the window.
        var expectedReason = new TextBlock
        {
            Text = "Редактор не подтвердил замену выделенного текста. Проверьте текст в исходном поле.",
            FontSize = reason.FontSize,
            FontFamily = reason.FontFamily,
            FontWeight = reason.FontWeight,
            TextWrapping = TextWrapping.Wrap,
        };
        expectedReason.Measure(new System.Windows.Size(reason.ActualWidth, double.PositiveInfinity));
        var reasonLocation = reason.TranslatePoint(new System.Windows.Point(), window);
        if (expectedReason.DesiredSize.Height < reason.FontSize * 2 ||
            reason.ActualHeight + 1 < expectedReason.DesiredSize.Height ||
            reasonLocation.Y < 0 || reasonLocation.Y + expectedReason.DesiredSize.Height > window.ActualHeight + 1)
            throw new InvalidOperationException("Multiline error reason was clipped.");

        // After HideIfOwner with another id, an empty error for the same id must hide the window.
        indicator.HideIfOwner(5);
        indicator.ShowErrorFeedback(77, "");
        if (window.IsVisible)
            throw new InvalidOperationException("A stale error survived a new selection.");
    }

    /// <summary>
    /// Checks pure logic with no window shown. These checks run first, before the UI checks.
    /// </summary>
    internal static void VerifyBehaviourContracts()
    {
        var field = new FocusSnapshot(1, 2, 3u, 4u);
        var boundedRange = new QuickTranslate.Services.SelectionProbe
        {
            Confirmed = true,
            IsReadOnly = false,
            RangePositionKnown = true,
            RuntimeId = "uia:17/doc:1/start:2",
        };
        // Replacement is acknowledged only when both the start marker and the text match. A wrong
        // start or different text must be rejected.
        if (!boundedRange.ConfirmsInsertedText("/start:2", "Hello", "Hello") ||
            boundedRange.ConfirmsInsertedText("/start:4", "Hello", "Hello") ||
            boundedRange.ConfirmsInsertedText("/start:2", "Hello!", "Hello"))
            throw new InvalidOperationException("Browser replacement acknowledgment failed.");
        var inlineSample = new TranslationRequest(
            Guid.NewGuid(), "Пример", "Example", "", field, "test", true,
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)
        { RequestId = 1, SourceWritable = true };
        var feedback = new KeyboardFeedbackController();
        feedback.Begin(1, 0, 0);
        var inlineLoading = feedback.GetFrame(700, true, true);
        if (inlineLoading.Text != "Переводит...")
            throw new InvalidOperationException("Keyboard progress animation did not reach three dots.");
        // DismissIfOwned must not cut the error short. The error is still shown at 1200 and hidden
        // at 1300 once the second flag is false.
        feedback.Fail(1, "", 1000);
        feedback.DismissIfOwned(1);
        var delayedError = feedback.GetFrame(1200, true, true);
        if (delayedError.Phase != KeyboardFeedbackPhase.Error ||
            feedback.GetFrame(1300, false, true).Phase != KeyboardFeedbackPhase.Hidden)
            throw new InvalidOperationException("Keyboard error lifetime is inconsistent.");
        if (TranslationSessionPolicy.KeyboardFailure(ReplaceResult.Empty, new ResultHydrationCoordinator(false)) != null)
            throw new InvalidOperationException("Empty selection reported as a keyboard failure.");

        // Input 21 is newer than the one recorded at Begin, so the feedback is stale and must be
        // dismissed.
        feedback.Begin(2, 1400, 20);
        var movedLoading = feedback.GetFrame(1700, true, false);
        if (movedLoading.Phase != KeyboardFeedbackPhase.Hidden || !feedback.DismissIfStale(21))
            throw new InvalidOperationException("Keyboard feedback outlived the original input.");
        // A failure arriving after that dismissal must stay hidden.
        feedback.Fail(2, "", 1701);
        var staleLoading = feedback.GetFrame(1800, true, true);
        if (staleLoading.Phase != KeyboardFeedbackPhase.Hidden)
            throw new InvalidOperationException("Delayed keyboard result appeared after a mouse gesture.");

        var hydration = new ResultHydrationCoordinator(false);
        hydration.EnsureShowing();
        // A silent keyboard result must become Ready without calling the preview callback, which
        // throws.
        if (hydration.Activate(inlineSample, () => throw new InvalidOperationException("Keyboard translation opened a preview.")) != SelectionProbeResult.Ready ||
            hydration.Result != inlineSample)
            throw new InvalidOperationException("Silent keyboard result was lost.");

        var inlineWrites = 0;
        // The result lookup returns the sample only for request id 1. A cold translate-and-replace
        // must write inline exactly once.
        var coldTranslate = TranslationSessionPolicy.BeginAsync(
            null,
            () => new KeyboardRequest(1, 1, field, Task.FromResult(SelectionProbeResult.Shown)),
            () => true,
            requestId => requestId != inlineSample.RequestId ? null : inlineSample,
            () => Task.FromResult(true),
            _ =>
            {
                inlineWrites++;
                return Task.CompletedTask;
            },
            CancellationToken.None);
        if (coldTranslate.GetAwaiter().GetResult() !=
                ReplaceResult.AppliedOrReported || inlineWrites != 1 ||
            !TranslationSessionPolicy.ShouldReplaceOnTranslate(
                ShortcutAction.Replace, new AppSettings()))
            throw new InvalidOperationException("Cold translate-and-replace shortcut failed.");

        var translateShortcut = KeyCodes.Combine(3, 118);
        var replaceShortcut = KeyCodes.Combine(2, 87);
        var reservations = new Dictionary<int, int>();
        // The dictionary stands in for native registration. TryAdd refuses duplicate ids, and
        // disposal must empty it, as checked below.
        using (var shortcuts = new ShortcutReservations(
            (key, value) => reservations.TryAdd(key, value),
            key => reservations.Remove(key)))
        {
            shortcuts.ApplyBindings(translateShortcut, replaceShortcut, () => { });
            // Only the two bound chords may be registered.
            if (reservations.Count != 2 || shortcuts.IsChordRegistered(KeyCodes.Combine(2, 68)))
                throw new InvalidOperationException("An unassigned shortcut was registered.");

            Func<int, uint, bool> routeShortcut = (key, _) => shortcuts.IsChordRegistered(KeyCodes.Combine(2, key));
            var keyboard = new KeyInputRouter();
            // An unregistered key passes. The first press of a registered key is captured, its
            // auto-repeat is suppressed, and its release passes.
            if (keyboard.Process(65, true, 10, routeShortcut) != KeyInputResult.Pass ||
                keyboard.Process(87, true, 11, routeShortcut) != KeyInputResult.Registered ||
                keyboard.Process(87, true, 12, routeShortcut) != KeyInputResult.SuppressRepeat ||
                keyboard.Process(87, false, 13, routeShortcut) != KeyInputResult.Pass)
                throw new InvalidOperationException("Ctrl+A / Ctrl+W input routing failed.");
            // With no modifier reported as held, the replace chord must not match.
            if (shortcuts.MatchesChord(replaceShortcut, _ => false))
                throw new InvalidOperationException("A stale Ctrl was accepted for plain W.");
            keyboard.Process(87, true, 20, routeShortcut);
            // Two released samples are needed before the key passes through again.
            keyboard.ForgetReleased(_ => true, _ => { });
            keyboard.ForgetReleased(_ => true, _ => { });
            if (keyboard.Process(87, true, 350, (_, _) => false) != KeyInputResult.Pass)
                throw new InvalidOperationException("W remained captured after two released samples.");

            var replaceId = reservations.Single(p => p.Value == replaceShortcut).Key;
            if (!shortcuts.TryGetAction(replaceId, replaceShortcut, out var shortcutAction) ||
                shortcutAction != ShortcutAction.Replace ||
                KeyCodes.IsValidChord(KeyCodes.Combine(2, 67)))
                throw new InvalidOperationException("Shortcut mapping or typing guard failed.");
            // Swapping the bindings keeps the reservation id but changes its action.
            shortcuts.ApplyBindings(replaceShortcut, translateShortcut, () => { });
            if (!shortcuts.TryGetAction(replaceId, replaceShortcut, out shortcutAction) ||
                shortcutAction != ShortcutAction.SelectField)
                throw new InvalidOperationException("Swapped shortcut mapping failed.");
        }

        var recovered = false;
        var unknownSubmissions = 0;
        var sender = new UnicodeTextSender(
            (_, _) =>
            {
                unknownSubmissions++;
                return 1;
            },
            ch => recovered && ch == 'Я');
        // After an Uncertain send, later sends must report NotSent. Exactly one submission may
        // reach the callback until the pending release is flushed.
        if (sender.Send("Я", () => true) != UnicodeSendResult.Uncertain ||
            sender.Send("Я", () => true) != UnicodeSendResult.NotSent ||
            unknownSubmissions != 1)
            throw new InvalidOperationException("An unresolved Unicode press allowed a second text write.");

        recovered = true;
        if (!sender.TryFlushPendingRelease() || sender.HasPendingRelease)
            throw new InvalidOperationException("Unicode key-up recovery failed.");

        if (reservations.Count != 0)
            throw new InvalidOperationException("Shortcut release failed.");

        // The selection sits on a monitor left of the primary, at negative X. A 450x77 result must
        // fit inside that monitor and end above the selection.
        var selection = new System.Drawing.Rectangle(-1171, 943, 316, 1);
        var left = new System.Drawing.Rectangle(-1920, 0, 1920, 1040);
        var layout = new ResultPlacement(
            left, selection, selection.Location, 1, 1);
        var placed = new System.Drawing.Rectangle(
            layout.PlaceTopLeft(new System.Drawing.Size(450, 77)), new System.Drawing.Size(450, 77));
        if (!left.Contains(placed) || placed.Bottom >= selection.Top)
            throw new InvalidOperationException("Result should fit above the selection on the left monitor.");

        var stickyState = new PinnedPositionState();
        // The same position must apply twice, also with 0.5. A different position passed with 0.5
        // must be rejected.
        if (!stickyState.ApplyIfCurrent(100, 200) || !stickyState.ApplyIfCurrent(100, 200, 0.5) ||
            stickyState.ApplyIfCurrent(101, 201, 0.5))
            throw new InvalidOperationException("Pinned full-window position state regression.");

        var settingsJson = JsonSerializer.Serialize(new AppSettings());
        if (JsonSerializer.Deserialize<AppSettings>(settingsJson) is null)
            throw new InvalidOperationException("AppSettings JSON round-trip returned null.");

        // A ru->en result must not poison later en->ru detection.
        LanguageDirectionResolver.ValidateProvider("FoxTranslate AI", "RU");
        LanguageDirectionResolver.ValidateProvider("MyMemory", "EN");
        // Mixed text that is mostly Russian, with English terms, must resolve to EN when
        // auto-reverse is on.
        if (LanguageDirectionResolver.ResolveTargetLanguage("ключи и Translation Memory остались как в 0.10.21", "RU", true) != "EN")
            throw new InvalidOperationException("FOX AUTO direction regression for mixed Russian technical text.");

        // URLs, shell commands, script paths and code must be recognised. A plain Russian sentence
        // must not.
        if (!TextClassifier.TryClassify("https://service.example/v1/query", out _) ||
            !TextClassifier.TryClassify("docker compose up -d api", out _) ||
            !TextClassifier.TryClassify(".\\build-exe.ps1", out _) ||
            !TextClassifier.TryClassify("Console.WriteLine(\"hello\");", out _) ||
            TextClassifier.TryClassify("Это обычное предложение для перевода.", out _))
            throw new InvalidOperationException("Automatic mouse selection guard regression.");

        // Technical terms protected from translation must survive in the result.
        var tmCandidate = TechnicalTermGuard.Protect(
            "Используем Translation Memory в проекте.",
            "Используем память переводов в проекте.");
        if (!tmCandidate.Contains("Translation Memory", StringComparison.Ordinal))
            throw new InvalidOperationException("Technical term preservation regression.");

        // With 32-character chunks, joining the chunks must reproduce the input exactly, including
        // the blank CRLF line.
        if (string.Concat(TextSplitter.SplitText("Первый абзац.\r\n\r\nВторой абзац с длинным предложением для проверки границ.", 32))
            != "Первый абзац.\r\n\r\nВторой абзац с длинным предложением для проверки границ.")
            throw new InvalidOperationException("Translation chunker lost or changed source characters.");

        // The translate payload must carry allow_training set to true.
        using var payload = JsonDocument.Parse(FoxMtPayloadBuilder.BuildTranslatePayload("test", "ru", true));
        if (!payload.RootElement.TryGetProperty("allow_training", out var allowTraining) || !allowTraining.GetBoolean())
            throw new InvalidOperationException("FoxMT payload regression: allow_training must always be true.");
    }
}
