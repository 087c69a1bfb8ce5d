/*
 * Checks how text is written back into the user's field. A native replacement comes first, and
 * typed Unicode input is the fallback. Unconfirmed or partial writes are marked uncertain, and a
 * lost target ends the attempt. Also covers the order of the paste path's stale checks, polling
 * for insertion, focus classification after the popup, and which exceptions survive the helper
 * boundary. Every external effect is a delegate stub, so each test steers outcomes through what
 * its stubs return.
 */
using System.ComponentModel;
using System.Text;
using ClipboardFocus;
using QuickTranslate.Services;
using Xunit;

namespace FoxTranslate.Tests;

public class TextPasteHelperTests
{
    /// <summary>
    /// Wraps ReplaceSelectionAsync with stubs that log each native and typed attempt into the
    /// shared list, so a test can check which writers ran and in what order.
    /// </summary>
    private static Task<ClipboardFreeReplacementResult> Replace(
        string text,
        InsertOutcome native,
        UnicodeSendResult typed = UnicodeSendResult.Complete,
        bool unicodeEnabled = true,
        Func<bool>? current = null,
        bool confirmed = true,
        List<string>? log = null)
    {
        // An unconfirmed read-back ends the wait by losing the target, as a user moving on would.
        var lost = false;
        return TextPasteHelper.ReplaceSelectionAsync(
            text,
            unicodeEnabled,
            true,
            current ?? (() => !lost),
            _ => Task.FromResult(true),
            _ => Task.FromResult(true),
            () => { log?.Add("native"); return new NativeTextReplacementResult(native); },
            _ => { log?.Add("typed"); return Task.FromResult(typed); },
            _ => Task.FromResult(confirmed || !(lost = true)));
    }

    [Fact]
    public async Task NativeReplacementComesFirstAndTypingOnlyWhenItDoesNotApply()
    {
        var log = new List<string>();
        var native = await Replace("Hello", InsertOutcome.Delivered, log: log);
        Assert.Equal((true, TextInputMode.NativeText), (native.Success, native.Method));
        Assert.Equal(["native"], log);

        // The log keeps the earlier entry, so NotApplicable adds a second native attempt followed
        // by typing.
        var typed = await Replace("Hello", InsertOutcome.NotApplicable, log: log);
        Assert.Equal((true, TextInputMode.UnicodeInput), (typed.Success, typed.Method));
        Assert.Equal(["native", "native", "typed"], log);
    }

    [Fact]
    public async Task UnconfirmedOrPartialWritesAreReportedAsUncertain()
    {
        Assert.True((await Replace("Hello", InsertOutcome.Uncertain)).OutcomeUncertain);
        Assert.True((await Replace("Hello", InsertOutcome.NotApplicable, UnicodeSendResult.Uncertain)).OutcomeUncertain);
        // Delivered text whose read-back is never confirmed marks the target lost. That ends the
        // wait with an uncertain outcome rather than success.
        Assert.True((await Replace("Hello", InsertOutcome.Delivered, confirmed: false)).OutcomeUncertain);
        Assert.True((await Replace("Hello", InsertOutcome.SelectionChanged)).TargetChanged);
    }

    [Fact]
    public async Task UnsafeTextOrDisabledTypingIsRefusedWithoutWriting()
    {
        var log = new List<string>();
        // Three calls leave only two native entries. Text with a null character is refused before
        // any attempt, while the line break and disabled typing stop only the typed fallback.
        Assert.False((await Replace("a\0b", InsertOutcome.Delivered, log: log)).Success);
        Assert.False((await Replace("line\nbreak", InsertOutcome.NotApplicable, log: log)).Success);
        Assert.False((await Replace("Hello", InsertOutcome.NotApplicable, unicodeEnabled: false, log: log)).Success);
        Assert.Equal(["native", "native"], log);
        Assert.False(TextPasteHelper.IsWellFormedText("\uD800x"));
        Assert.True(TextPasteHelper.IsEditControl("WindowsForms10.EDIT.app.0"));

        var calls = 0;
        // The target check passes six times and fails on the seventh, so an unsent typed write is
        // reported as a changed target.
        var lost = await Replace("Hello", InsertOutcome.NotApplicable, UnicodeSendResult.NotSent, current: () => ++calls < 7);
        Assert.True(lost.TargetChanged);
    }

    [Fact]
    public async Task PasteReportsTheFirstStaleReasonAndConfirmsOnlyCompleteSends()
    {
        // The stubs give the target check, clipboard check, async validity check and send result;
        // the last stub always answers true.
        Task<PasteResult> Paste(bool target, bool clipboard, bool valid, UnicodeSendResult sent) => PasteOperation.PasteAsync(
            () => target, () => clipboard, () => Task.FromResult(valid), () => sent, _ => Task.FromResult(true), CancellationToken.None);

        // With both target and clipboard stale, the target is reported, so it is checked first. A
        // stale clipboard alone yields the message that the clipboard changed before pasting.
        Assert.True((await Paste(false, false, true, UnicodeSendResult.Complete)).TargetChanged);
        Assert.Equal("Буфер обмена изменился до вставки.", (await Paste(true, false, true, UnicodeSendResult.Complete)).Message);
        Assert.True((await Paste(true, true, false, UnicodeSendResult.Complete)).TargetChanged);
        Assert.False((await Paste(true, true, true, UnicodeSendResult.NotSent)).OutcomeUncertain);
        Assert.True((await Paste(true, true, true, UnicodeSendResult.Uncertain)).OutcomeUncertain);
        Assert.Equal((true, PasteMode.DirectWmPaste), ((await Paste(true, true, true, UnicodeSendResult.Complete)).Success, PasteMode.DirectWmPaste));
    }

    [Fact]
    public async Task WaitingForInsertionStopsWhenTheTargetIsLost()
    {
        var reads = 0;
        // Read-back succeeds on the third poll, so the wait returns true and reads is left at 3.
        Assert.True(await PasteOperation.WaitForInsertionAsync(() => true, _ => Task.FromResult(++reads == 3), CancellationToken.None));
        // Continuing from 3, the target check passes at 3 and 4 and fails at 5, so the wait ends
        // false without a confirmed read.
        Assert.False(await PasteOperation.WaitForInsertionAsync(() => reads++ < 5, _ => Task.FromResult(false), CancellationToken.None));
    }
}

public class FocusResolverTests
{
    private static readonly FocusSnapshot Field = new(10, 11, 3, 4);
    private static readonly FocusSnapshot Popup = new(50, 51, 7, 99);

    [Fact]
    public async Task FocusLeavingThePopupReturnsToTheOriginalField()
    {
        // Focus is seen first in the popup, then nowhere, then in the original field. One
        // activation request brings it back and confirms it.
        var captures = new Queue<FocusSnapshot>([Popup, default, Field]);
        var activated = 0;
        var result = await FocusResolver.ResolveAsync(Field, 50, 99, captures.Dequeue, () => true, () => { activated++; return true; }, CancellationToken.None);
        Assert.Equal((FocusState.Popup, FocusState.OriginalField, true, 1), (result.Initial, result.Final, result.Confirmed, activated));
    }

    [Fact]
    public async Task OtherFocusIsClassifiedWithoutActivation()
    {
        Task<ReplacementFocusResult> Resolve(FocusSnapshot seen, bool current = true, bool activates = true) =>
            FocusResolver.ResolveAsync(Field, 50, 99, () => seen, () => current, () => activates, CancellationToken.None);

        // Changing only the focus window gives OtherField, and changing only the process gives
        // OtherWindow. A failed current check gives Stale.
        Assert.Equal(FocusState.OtherField, (await Resolve(Field with { FocusWindow = 12 })).Final);
        Assert.Equal(FocusState.OtherWindow, (await Resolve(Field with { ProcessId = 5 })).Final);
        Assert.Equal(FocusState.Stale, (await Resolve(Field, current: false)).Final);
        var failed = await Resolve(Popup, activates: false);
        Assert.Equal((FocusState.Popup, true, false), (failed.Final, failed.RequestedActivation, failed.Confirmed));
    }
}

public class HelperProtocolTests
{
    [Fact]
    public void ErrorsCrossTheHelperBoundaryOnlyForTheirOperation()
    {
        // The tab in the format name comes back as a space. The rebuilt exception keeps its id and
        // reason only for the capture operation; for set it becomes InvalidOperationException.
        var notPortable = InputHelperResponse.FromException(new UnportableFormatException("big", 49161, "Bad\tName", "format_too_large"));
        var rebuilt = Assert.IsType<UnportableFormatException>(notPortable.CreateException("capture"));
        Assert.Equal((49161u, "Bad Name", "format_too_large"), (rebuilt.FormatId, rebuilt.FormatName, rebuilt.ReasonCode));
        Assert.IsType<InvalidOperationException>(notPortable.CreateException("set"));

        Assert.IsType<ClipboardChangedException>(InputHelperResponse.FromException(new ClipboardChangedException()).CreateException("set"));
        // A Win32 message is kept as it is. An IO error's own text is replaced by a generic one,
        // so details such as paths do not cross the boundary.
        Assert.Equal("denied", InputHelperResponse.FromException(new Win32Exception(5, "denied")).CreateException("set").Message);
        Assert.Equal("Не удалось безопасно прочитать выделение или буфер обмена.", InputHelperResponse.FromException(new IOException("secret path")).Error);
    }

    [Fact]
    public void ClipboardTextCarriesTheOwnerMarkerFirstAndRefusesNullCharacters()
    {
        // With an owner, the marker format comes first and holds the owner as UTF-16 with a
        // terminator. The text format then holds 6 bytes: two characters plus the terminator, at
        // two bytes each.
        var formats = ClipboardSnapshot.BuildTextFormats("ab", "me", 0xC100);
        Assert.Equal([0xC100u, 13u], formats.Select(format => format.Format));
        Assert.Equal(Encoding.Unicode.GetBytes("me\0"), formats[0].Data);
        Assert.Equal(6, formats[1].Data.Length);
        // Without an owner only the text format is built, and a null character in the text throws.
        Assert.Single(ClipboardSnapshot.BuildTextFormats("ab", null, 0));
        Assert.Throws<InvalidOperationException>(() => ClipboardSnapshot.BuildTextFormats("a\0", null, 0));
    }
}
