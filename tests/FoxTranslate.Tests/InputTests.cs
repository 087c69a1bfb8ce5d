/*
 * Unit tests for shortcut chords and their registration, the key router that suppresses repeats,
 * the timing of keyboard feedback, Unicode text sending and helper start-up. Registration is faked
 * with a dictionary through register and unregister delegates. Times and key codes are passed as
 * plain numbers, so each rule is checked without real keyboard hooks.
 */
using App.Translation;
using ClipboardFocus;
using Xunit;

namespace FoxTranslate.Tests;

public class ShortcutTests
{
    private static readonly int CtrlW = KeyCodes.Combine(2, 'W');
    private static readonly int CtrlShiftF7 = KeyCodes.Combine(6, 118);

    [Fact]
    public void ChordRulesRejectEditorKeysAndDuplicates()
    {
        // Pins the exact packed integer, so any change to how chords are packed breaks this test.
        Assert.Equal(5505030, KeyCodes.Combine(6, 84));
        Assert.True(KeyCodes.IsValidChord(CtrlW));
        // Ctrl + C is refused although Ctrl + W is accepted. The two chords built with modifier
        // value 1 are refused too.
        Assert.False(KeyCodes.IsValidChord(KeyCodes.Combine(2, 'C')));
        Assert.False(KeyCodes.IsValidChord(KeyCodes.Combine(1, 'W')));
        Assert.False(KeyCodes.IsValidChord(KeyCodes.Combine(1, 115)));
        Assert.Throws<ShortcutConflictException>(() => KeyCodes.EnsureDistinct(CtrlW, CtrlW));
        // Two zero chords do not conflict; zero is what an action reports when it is left unbound.
        KeyCodes.EnsureDistinct(0, 0);
        Assert.Equal("Ctrl + Shift + F7", KeyCodes.ChordLabel(CtrlShiftF7));
    }

    [Fact]
    public void SwappedChordsKeepTheirIdsAndAreReleasedOnDispose()
    {
        var registered = new Dictionary<int, int>();
        var registrations = 0;
        // Registration and release are delegates over a dictionary keyed by id, so a duplicate id
        // fails like a refused registration.
        using (var shortcuts = new ShortcutReservations((id, chord) => { registrations++; return registered.TryAdd(id, chord); }, id => registered.Remove(id)))
        {
            // The first chord is bound to SelectField and the second to Replace, as the later
            // lookups show.
            shortcuts.ApplyBindings(CtrlShiftF7, CtrlW, () => { });
            var replaceId = registered.Single(pair => pair.Value == CtrlW).Key;
            Assert.True(shortcuts.TryGetAction(replaceId, CtrlW, out var action) && action == ShortcutAction.Replace);
            // An id matches only together with the chord registered for it.
            Assert.False(shortcuts.TryGetAction(replaceId, CtrlShiftF7, out _));

            shortcuts.ApplyBindings(CtrlW, CtrlShiftF7, () => { });

            // Swapping the two chords registers nothing new: the ids stay and only their actions
            // change.
            Assert.Equal(2, registrations);
            Assert.True(shortcuts.TryGetAction(replaceId, CtrlW, out action) && action == ShortcutAction.SelectField);
            // The chord matches only when the pressed-key test accepts exactly its keys; one more
            // held key makes it fail.
            Assert.True(shortcuts.MatchesChord(CtrlW, vk => vk == 17));
            Assert.False(shortcuts.MatchesChord(CtrlW, vk => vk is 17 or 16));
        }
        // Disposing the reservations releases every id.
        Assert.Empty(registered);
    }

    [Fact]
    public void FailedApplyKeepsTheOldSetAndReportsTheConflict()
    {
        var registered = new Dictionary<int, int>();
        var refuse = 0;
        // Registration refuses whatever chord refuse holds, which lets the test reject one chord
        // later.
        using var shortcuts = new ShortcutReservations((id, chord) => chord != refuse && registered.TryAdd(id, chord), id => registered.Remove(id));
        // Replace is given 0 and stays unbound.
        shortcuts.ApplyBindings(CtrlShiftF7, 0, () => { });
        refuse = CtrlW;

        // With a plain callback, a refused chord throws and the earlier registration is left as it
        // was.
        Assert.Throws<ShortcutConflictException>(() => shortcuts.ApplyBindings(KeyCodes.Combine(2, 'Q'), CtrlW, () => { }));
        Assert.Equal([CtrlShiftF7], registered.Values);
        // An exception from the callback also leaves the old set in place.
        Assert.Throws<InvalidOperationException>(() => shortcuts.ApplyBindings(KeyCodes.Combine(2, 'Q'), 0, () => throw new InvalidOperationException()));
        Assert.Equal([CtrlShiftF7], registered.Values);

        var reports = new List<string>();
        // With a string callback, the conflict is reported instead of thrown. Ctrl + Q is applied,
        // Replace stays at 0, and a single report names Ctrl + W.
        shortcuts.ApplyBindings(KeyCodes.Combine(2, 'Q'), CtrlW, reports.Add);
        Assert.Equal(KeyCodes.Combine(2, 'Q'), shortcuts.GetChordForAction(ShortcutAction.SelectField));
        Assert.Equal(0, shortcuts.GetChordForAction(ShortcutAction.Replace));
        Assert.Contains("Ctrl + W", Assert.Single(reports));
    }

    [Fact]
    public void RouterRegistersOnceSuppressesRepeatsAndForgetsAfterTwoReleasedSamples()
    {
        var router = new KeyInputRouter();
        // Only W counts as a shortcut key here.
        Func<int, uint, bool> onlyW = (key, _) => key == 'W';
        Assert.Equal(KeyInputResult.Pass, router.Process('A', true, 10, onlyW));
        Assert.Equal(KeyInputResult.Registered, router.Process('W', true, 11, onlyW));
        // A second press of W without a release is a repeat and is suppressed.
        Assert.Equal(KeyInputResult.SuppressRepeat, router.Process('W', true, 12, onlyW));
        Assert.Equal(KeyInputResult.Pass, router.Process('W', false, 13, onlyW));
        Assert.Equal(KeyInputResult.Pass, router.Process(0x0D, true, 14, onlyW));
        Assert.Equal(KeyInputResult.Pass, router.Process(162, true, 15, onlyW));
        // A and 162, which passed through, are tracked along with W.
        Assert.True(router.HasTrackedKeys);

        router.Process('W', true, 20, onlyW);
        var forgotten = new List<int>();
        // The first sweep with all keys released forgets nothing.
        router.ForgetReleased(_ => true, forgotten.Add);
        Assert.Empty(forgotten);
        // Only the second sweep in a row drops A, W and 162; 0x0D was never tracked.
        router.ForgetReleased(_ => true, forgotten.Add);
        Assert.Equal(['A', 'W', 162], forgotten.Order());
        // With its tracking cleared, W registers again instead of counting as a repeat.
        Assert.Equal(KeyInputResult.Registered, router.Process('W', true, 350, onlyW));
    }

    [Fact]
    public void PressTiesAChordToItsFocusWithinTheWindow()
    {
        var focus = new FocusSnapshot(1, 2, 3, 4);
        // The press time sits 296 below 2^32, so the later times 300 and 1400 come only after a
        // 32-bit tick count wraps. The first is inside the window and the second is not.
        var press = new ShortcutPress(CtrlW, 4294967000, focus, 5, 6);
        Assert.True(press.IsChordWithinWindow(CtrlW, 200, 300));
        Assert.False(press.IsChordWithinWindow(CtrlW, 200, 1400));
        // A different thread id still matches, but a different focus window or last value does
        // not.
        Assert.True(press.Matches(focus with { ThreadId = 9 }, 5, 6));
        Assert.False(press.Matches(focus with { FocusWindow = 8 }, 5, 6));
        Assert.False(press.Matches(focus, 5, 7));
        // Two default identities never count as the same element.
        Assert.False(ElementIdentity.SameElement(default, default));
        Assert.True(KeyEligibility.IsTrackedKey(165) && !KeyEligibility.IsTrackedKey(166));
    }
}

public class KeyboardFeedbackTests
{
    [Fact]
    public void ProgressAnimatesAfterTheDelayAndErrorsLastTheirTime()
    {
        var feedback = new KeyboardFeedbackController();
        feedback.Begin(1, 0);
        // Nothing shows before the delay; by 700 the progress text is visible.
        Assert.Equal(KeyboardFeedbackPhase.Hidden, feedback.GetFrame(100, true).Phase);
        Assert.Equal("Переводит...", feedback.GetFrame(700, true).Text);
        feedback.MarkInserting(1);
        Assert.Equal("Подставляет", feedback.GetFrame(160, true).Text);

        // A failure for another owner is ignored.
        feedback.Fail(2, "чужая ошибка", 1000);
        // A blank message from the owner is replaced with the generic text.
        feedback.Fail(1, " ", 1000);
        // Dismissing by the owner does not clear an error.
        feedback.DismissIfOwned(1);
        // The error raised at 1000 lasts until 6500, which is 5500 later.
        Assert.Equal(new(KeyboardFeedbackPhase.Error, "Не удалось выполнить команду перевода."), feedback.GetFrame(6499, true, false));
        Assert.Equal(KeyboardFeedbackPhase.Hidden, feedback.GetFrame(6500, true).Phase);
    }

    [Fact]
    public void NewInputOrInactivityHidesTheFeedback()
    {
        var feedback = new KeyboardFeedbackController();
        feedback.Begin(2, 1400, 20);
        Assert.Equal(KeyboardFeedbackPhase.Hidden, feedback.GetFrame(1700, true, false).Phase);
        // DismissIfStale compares against the 20 given to Begin: 20 keeps the feedback and 21
        // dismisses it.
        Assert.False(feedback.DismissIfStale(20));
        Assert.True(feedback.DismissIfStale(21));
        // After dismissal, a late failure for the same owner shows nothing.
        feedback.Fail(2, "late", 1701);
        Assert.Equal(KeyboardFeedbackPhase.Hidden, feedback.GetFrame(1800, true).Phase);

        feedback.Begin(3, 0);
        // Passing false as the second argument hides the frame and clears the owner to 0.
        Assert.Equal(KeyboardFeedbackPhase.Hidden, feedback.GetFrame(700, false).Phase);
        Assert.Equal(0, feedback.Owner);
    }
}

public class UnicodeTextSenderTests
{
    [Fact]
    public void UnresolvedKeyPressBlocksTheNextWriteUntilItsReleaseIsSeen()
    {
        var released = false;
        var sends = 0;
        // The send stub reports 1 event whatever the text. The release check succeeds only once
        // released is set, and only for "Я".
        var sender = new UnicodeTextSender((_, _) => { sends++; return 1; }, ch => released && ch == 'Я');

        // A partial count makes the result uncertain and leaves a release pending. The next send
        // then returns NotSent, and the stub is not called again.
        Assert.Equal(UnicodeSendResult.Uncertain, sender.Send("Я", () => true));
        Assert.Equal(UnicodeSendResult.NotSent, sender.Send("Я", () => true));
        Assert.Equal(1, sends);

        released = true;
        // Once the release is seen, flushing clears the pending state.
        Assert.True(sender.TryFlushPendingRelease());
        Assert.False(sender.HasPendingRelease);
    }

    [Fact]
    public async Task FullDeliveryIsCompleteAndStaleTargetsSendNothing()
    {
        // Reporting 2 events per character, 6 for "abc", is the count taken as full delivery.
        var sender = new UnicodeTextSender((text, _) => (uint)(2 * text.Length), _ => true);
        Assert.Equal(UnicodeSendResult.Complete, await sender.SendAsync("abc", () => true, CancellationToken.None));
        // When the target check returns false, nothing is sent.
        Assert.Equal(UnicodeSendResult.NotSent, sender.Send("abc", () => false));
        // 2 events for 3 characters is partial, so the result is uncertain.
        Assert.Equal(UnicodeSendResult.Uncertain, new UnicodeTextSender((_, _) => 2, _ => true).Send("abc", () => true));
    }
}

public class InputHelperTests
{
    [Fact]
    public void OrdinaryStartIsNoHelperAndInputHasTheSizeWindowsRequires()
    {
        // The self-test argument alone does not make this process a helper.
        Assert.False(InputHelperHost.HandleCommandLine(["--self-test"]));
        // The INPUT structure Windows takes is 40 bytes in a 64-bit process and 28 in a 32-bit
        // one.
        Assert.Equal(Environment.Is64BitProcess ? 40 : 28, SendInput.InputStructSize);
    }
}
