/*
 * Unit tests for text splitting, response assembly, timeouts, HTTP retries, result-window
 * placement and the keyboard replace flow. Each test drives the code directly with fakes and fixed
 * inputs. HTTP replies come from StubHandler. The session policy gets its probe status, lookup,
 * validity check and replace step as delegates, so each outcome is checked without a network or
 * real windows.
 */
using System.Net;
using App.Translation;
using ClipboardFocus;
using QuickTranslate.Models;
using Xunit;
using Rectangle = System.Drawing.Rectangle;

namespace FoxTranslate.Tests;

public class TextSplitterTests
{
    [Fact]
    public void CutsAfterParagraphThenSentenceThenWordKeepingEveryCharacter()
    {
        // The blank line lets the first cut fall right after the paragraph. The rest is longer
        // than 32 characters and must be cut at sentence or word ends.
        const string text = "Первый абзац.\r\n\r\nВторой абзац с длинным предложением для проверки границ.";
        var parts = TextSplitter.SplitText(text, 32);

        // Joining the parts must give back the exact text, so no character, including the line
        // breaks, is lost or added.
        Assert.Equal(text, string.Concat(parts));
        Assert.Equal("Первый абзац.\r\n\r\n", parts[0]);
        Assert.All(parts, part => Assert.InRange(part.Length, 1, 32));
        // With a limit of 10, "One. " (5 characters) ends at the sentence and "Two three" fits in
        // the next part. Without a sentence end, the cut comes after "One two " (8 characters) and
        // leaves "three".
        Assert.Equal(["One. ", "Two three"], TextSplitter.SplitText("One. Two three", 10));
        Assert.Equal(["One two ", "three"], TextSplitter.SplitText("One two three", 10));
    }

    [Fact]
    public void HardCutNeverSplitsASurrogatePair()
    {
        // Two letters and four emoji, each a surrogate pair, make 10 code units, so a limit of 3
        // forces cuts that could land between the halves of a pair.
        var text = "ab" + string.Concat(Enumerable.Repeat("😀", 4));
        var parts = TextSplitter.SplitText(text, 3);
        Assert.Equal(text, string.Concat(parts));
        Assert.All(parts, part => Assert.False(char.IsHighSurrogate(part[^1])));
        // Empty input gives no parts at all, not one empty part.
        Assert.Empty(TextSplitter.SplitText("", 32));
    }
}

public class HttpPolicyTests
{
    [Fact]
    public void ResultMayNotGrowFarBeyondTheSourceOrMissAPart()
    {
        // The source is 10 characters long and is expected in 2 parts.
        var builder = new BoundedResponseBuilder(10, 2);
        builder.SetPart(1, " world", "мир ");
        // Part 0 is still missing, so joining fails.
        Assert.Throws<TranslationException>(builder.Join);
        builder.SetPart(0, "hello ", "привет");
        // Each part takes its source's outer whitespace: "привет" gains the trailing space of
        // "hello ", and "мир " becomes " мир" like " world". This leaves two spaces in the middle.
        Assert.Equal("привет  мир", builder.Join());
        // 200 characters for a 10-character source are rejected as soon as the part is set, not
        // only at join.
        Assert.Throws<TranslationException>(() => builder.SetPart(0, "hello ", new string('x', 200)));
    }

    [Fact]
    public async Task TimeoutAllowsFallbackButTheCallersCancellationStays()
    {
        // A 20 ms limit on work that never finishes ends in a TranslationException, not a
        // cancellation.
        var timedOut = await Assert.ThrowsAsync<TranslationException>(() => TimeoutPolicy.ExecuteWithTimeout(
            async token => { await Task.Delay(Timeout.Infinite, token); return 0; }, CancellationToken.None, TimeSpan.FromMilliseconds(20)));
        Assert.True(timedOut.AllowFallback);

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // The caller's token is already cancelled, so the cancellation surfaces as such and is not
        // turned into a fallback.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TimeoutPolicy.ExecuteWithTimeout(
            async token => { await Task.Delay(Timeout.Infinite, token); return 0; }, cancelled.Token, TimeSpan.FromSeconds(5)));
        // The time limit grows with text length but stays at or below two minutes.
        Assert.True(TimeoutPolicy.ChunkTimeout(100_000) <= TimeSpan.FromMinutes(2));
        Assert.True(TimeoutPolicy.ChunkTimeout(5000) > TimeoutPolicy.ChunkTimeout(10));
    }

    [Fact]
    public async Task ServerErrorsAreRetriedWithAFreshRequestButRateLimitsAreNot()
    {
        // A 502 reply, then a 200. The set records each request object by reference.
        var replies = new Queue<HttpStatusCode>([HttpStatusCode.BadGateway, HttpStatusCode.OK]);
        var requests = new HashSet<HttpRequestMessage>();
        var handler = new StubHandler(request => { requests.Add(request); return StubHandler.Json("{}", replies.Dequeue()); });
        var (response, _) = await RetryingHttpSender.SendWithRetryAsync(new HttpClient(handler), () => new HttpRequestMessage(HttpMethod.Get, "https://a.test/"), CancellationToken.None, 2, TimeSpan.FromSeconds(5), new CooldownGate());
        // Two distinct request objects show that the factory was called again for the retry.
        Assert.Equal((HttpStatusCode.OK, 2), (response.StatusCode, requests.Count));

        var gate = new CooldownGate();
        var limited = new StubHandler(_ => StubHandler.Json("{}", HttpStatusCode.TooManyRequests));
        (response, _) = await RetryingHttpSender.SendWithRetryAsync(new HttpClient(limited), () => new HttpRequestMessage(HttpMethod.Get, "https://a.test/"), CancellationToken.None, 3, TimeSpan.FromSeconds(5), gate);
        Assert.Equal((HttpStatusCode.TooManyRequests, 1), (response.StatusCode, limited.Requests.Count));
        Assert.Throws<TranslationException>(gate.ThrowIfPaused);

        // A transport failure is retried up to the 2 attempts, then reported with fallback
        // allowed. The gate paused above does not stop these sends.
        var down = new StubHandler(_ => throw new HttpRequestException("down"));
        var error = await Assert.ThrowsAsync<TranslationException>(() => RetryingHttpSender.SendWithRetryAsync(new HttpClient(down), () => new HttpRequestMessage(HttpMethod.Get, "https://a.test/"), CancellationToken.None, 2, TimeSpan.FromSeconds(5), gate));
        Assert.Equal((true, 2), (error.AllowFallback, down.Requests.Count));
    }
}

public class PlacementTests
{
    /// <summary>
    /// A work area lying entirely left of the origin, so all its x coordinates are negative.
    /// </summary>
    private static readonly Rectangle LeftMonitor = new(-1920, 0, 1920, 1040);

    [Fact]
    public void ResultGoesBelowTheSelectionWhenItFitsElseAbove()
    {
        var size = new System.Drawing.Size(450, 77);
        var high = new Rectangle(-1171, 300, 316, 20);
        // With room below, the result sits under the selection and lines up with its left edge.
        var below = new ResultPlacement(LeftMonitor, high, high.Location, 1, 1).PlaceTopLeft(size);
        Assert.True(below.Y >= high.Bottom && below.X == high.Left);

        var low = new Rectangle(-1171, 943, 316, 1);
        // A selection near the bottom leaves too little room, so the result goes above it and
        // still fits inside the work area.
        var above = new Rectangle(new ResultPlacement(LeftMonitor, low, low.Location, 1, 1).PlaceTopLeft(size), size);
        Assert.True(LeftMonitor.Contains(above) && above.Bottom < low.Top);

        var edge = new Rectangle(-100, 300, 50, 20);
        // The selection starts 100 pixels left of the area's right edge at 0. A 450-wide result is
        // pushed left until its right edge meets 0, so X is -450.
        Assert.Equal(-450, new ResultPlacement(LeftMonitor, edge, edge.Location, 1, 1).PlaceTopLeft(size).X);
    }

    [Fact]
    public void StatusCardStaysNearTheCursorInsideTheWorkArea()
    {
        var size = new System.Drawing.Size(188, 40);
        Assert.Equal(new System.Drawing.Point(-1824, 136), new ResultPlacement(LeftMonitor, default, new(-1860, 100), 1.5, 1.5).ClampCursorToDevicePosition(size));
        // Near the bottom-right corner, the 188 by 40 card is clamped so that its right edge is 0
        // and its bottom is 1040, giving (-188, 1000).
        Assert.Equal(new System.Drawing.Point(-188, 1000), new ResultPlacement(LeftMonitor, default, new(-5, 1035), 1, 1).ClampCursorToDevicePosition(size));
    }

    [Fact]
    public void PinnedPositionIsCurrentUntilTheUserMovesIt()
    {
        var state = new PinnedPositionState();
        Assert.True(state.ApplyIfCurrent(100, 200));
        // 100.4 is within the 0.5 tolerance of 100, so it still counts as the same position.
        Assert.True(state.ApplyIfCurrent(100.4, 200, 0.5));
        // A move beyond the tolerance reports false, and the new position becomes the reference,
        // so the same values report true on the next call.
        Assert.False(state.ApplyIfCurrent(101, 201, 0.5));
        Assert.True(state.ApplyIfCurrent(101, 201, 0.5));
    }
}

public class TranslationSessionPolicyTests
{
    private static readonly FocusSnapshot Field = new(1, 2, 3, 4);

    /// <summary>
    /// Builds a finished request with the given id, completion time and writability, aimed at the
    /// shared focus snapshot.
    /// </summary>
    private static TranslationRequest Sample(long id, DateTimeOffset completed, bool writable = true) =>
        new(Guid.NewGuid(), "Пример", "Example", "", Field, "MyMemory", false, completed, completed) { RequestId = id, SourceWritable = writable };

    /// <summary>
    /// Runs the policy with stubs. The keyboard request is built with 7 and the given probe status,
    /// the lookup returns cold only for its own RequestId, the validity check returns valid, and
    /// each replaced request is recorded.
    /// </summary>
    private static Task<ReplaceResult> Begin(TranslationRequest? warm, SelectionProbeResult status, TranslationRequest? cold, bool valid, List<TranslationRequest> replaced, Action? started = null) =>
        TranslationSessionPolicy.BeginAsync(
            warm,
            () => { started?.Invoke(); return new KeyboardRequest(7, 1, Field, Task.FromResult(status)); },
            () => true,
            id => id == cold?.RequestId ? cold : null,
            () => Task.FromResult(valid),
            request => { replaced.Add(request); return Task.CompletedTask; },
            CancellationToken.None);

    [Fact]
    public async Task RecentValidWarmResultIsReplacedWithoutANewRequest()
    {
        var replaced = new List<TranslationRequest>();
        var warm = Sample(3, DateTimeOffset.UtcNow);
        // The start callback throws, so the test passes only if a recent warm result is used
        // without starting a keyboard request.
        Assert.Equal(ReplaceResult.AppliedOrReported, await Begin(warm, SelectionProbeResult.Shown, null, true, replaced, () => throw new InvalidOperationException()));
        Assert.Equal([warm], replaced);
    }

    [Fact]
    public async Task StaleWarmResultStartsAColdRequest()
    {
        var replaced = new List<TranslationRequest>();
        var cold = Sample(7, DateTimeOffset.UtcNow);
        // A warm result five minutes old is passed over, and the cold request with id 7 is looked
        // up and replaced instead.
        Assert.Equal(ReplaceResult.AppliedOrReported, await Begin(Sample(3, DateTimeOffset.UtcNow.AddMinutes(-5)), SelectionProbeResult.Ready, cold, true, replaced));
        Assert.Equal([cold], replaced);
    }

    [Theory]
    [InlineData(nameof(SelectionProbeResult.NoReadableSelection), true, true, nameof(ReplaceResult.Empty))]
    [InlineData(nameof(SelectionProbeResult.Superseded), true, true, nameof(ReplaceResult.Stopped))]
    [InlineData(nameof(SelectionProbeResult.TimedOut), true, true, nameof(ReplaceResult.Unavailable))]
    [InlineData(nameof(SelectionProbeResult.Shown), false, true, nameof(ReplaceResult.CannotReplace))]
    [InlineData(nameof(SelectionProbeResult.Shown), true, false, nameof(ReplaceResult.CannotReplace))]
    public async Task FailedColdRequestsReplaceNothing(string status, bool valid, bool writable, string expected)
    {
        var replaced = new List<TranslationRequest>();
        // A failed probe, or a cold result that is invalid or not writable, must leave the
        // replaced list empty.
        var outcome = await Begin(null, Enum.Parse<SelectionProbeResult>(status), Sample(7, DateTimeOffset.UtcNow, writable), valid, replaced);
        Assert.Equal(expected, outcome.ToString());
        Assert.Empty(replaced);
    }

    [Fact]
    public void OnlyRealFailuresAreReportedAndPreviewsFollowTheSetting()
    {
        var silent = new ResultHydrationCoordinator(false);
        // An empty selection or a stopped request produces no failure report.
        Assert.Null(TranslationSessionPolicy.KeyboardFailure(ReplaceResult.Empty, silent));
        Assert.Null(TranslationSessionPolicy.KeyboardFailure(ReplaceResult.Stopped, silent));
        var withoutResult = TranslationSessionPolicy.KeyboardFailure(ReplaceResult.CannotReplace, silent);

        var sample = Sample(1, DateTimeOffset.UtcNow);
        // Before EnsureShowing, activation is superseded. After it, the silent coordinator keeps
        // the result without calling the open callback, which would throw.
        Assert.Equal(SelectionProbeResult.Superseded, silent.Activate(sample, () => { }));
        silent.EnsureShowing();
        Assert.Equal(SelectionProbeResult.Ready, silent.Activate(sample, () => throw new InvalidOperationException()));
        Assert.Same(sample, silent.Result);
        // Once a result is held, the CannotReplace report differs from the one given without a
        // result.
        Assert.NotEqual(withoutResult, TranslationSessionPolicy.KeyboardFailure(ReplaceResult.CannotReplace, silent));

        var opened = 0;
        var preview = new ResultHydrationCoordinator(true);
        preview.EnsureShowing();
        // With previews on, activation opens the result exactly once and reports it as shown.
        Assert.Equal(SelectionProbeResult.Shown, preview.Activate(sample, () => opened++));
        Assert.Equal(1, opened);
        // With default settings, the Replace shortcut replaces on translate and SelectField does
        // not.
        Assert.True(TranslationSessionPolicy.ShouldReplaceOnTranslate(ShortcutAction.Replace, new AppSettings()));
        Assert.False(TranslationSessionPolicy.ShouldReplaceOnTranslate(ShortcutAction.SelectField, new AppSettings()));
    }
}
