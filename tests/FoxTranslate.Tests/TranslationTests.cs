/*
 * Drives the translation service and its two HTTP translators through a stub handler that records
 * request URLs and answers from a delegate. Covers the fallback from FoxMT to MyMemory, the FoxMT
 * request shape and term protection, and retrying toward the other language. Also covers key info
 * parsing and MyMemory's chunking, error status inside the reply body, and cooldown pauses.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using App.Translation;
using QuickTranslate.Models;
using Translators;
using Xunit;

namespace FoxTranslate.Tests;

public class TranslationServiceTests
{
    private static readonly CredentialSnapshot Key = new("user-key", "");

    /// <summary>
    /// MyMemory requests get a fixed English answer; anything else gets a 401, as for a refused
    /// FoxMT key.
    /// </summary>
    private static HttpResponseMessage FoxRefusesMyMemoryAnswers(HttpRequestMessage request) =>
        request.RequestUri!.Host.Contains("mymemory")
            ? StubHandler.Json("""{"responseStatus":200,"responseData":{"translatedText":"Hello, how are you?"}}""")
            : StubHandler.Json("""{"error":"invalid key"}""", HttpStatusCode.Unauthorized);

    [Fact]
    public async Task RefusedFoxMtKeyFallsBackToMyMemoryKeepingTheSourceSpacing()
    {
        var handler = new StubHandler(FoxRefusesMyMemoryAnswers);
        using var service = new TranslationService(handler);
        string? fallbackReason = null;
        // Default settings leave fallback on, and the reason callback receives a message about the
        // key.
        var provider = service.Translate(new AppSettings(), false, Key, reason => fallbackReason = reason);

        var result = await provider.TranslateAsync("  Привет, как дела?\n", "RU");

        Assert.Equal("FoxTranslate AI", provider.Name);
        // The provider keeps the FoxMT name while the result names MyMemory. The source's two
        // leading spaces and trailing newline are put back around the answer.
        Assert.Equal("  Hello, how are you?\n", result.Text);
        Assert.Equal("MyMemory", result.ProviderName);
        Assert.Contains("ключ", fallbackReason);
        // The pipe in the ru|en language pair is URL-encoded as %7C.
        Assert.Contains(handler.Requests, url => url.Contains("langpair=ru%7Cen"));
    }

    [Fact]
    public async Task WithFallbackOffTheFoxMtErrorReachesTheCaller()
    {
        var handler = new StubHandler(FoxRefusesMyMemoryAnswers);
        using var service = new TranslationService(handler);
        // With fallback off, the 401 surfaces as the error and MyMemory is never asked.
        var provider = service.Translate(new AppSettings { FoxMtFallbackEnabled = false }, false, Key, null);

        var error = await Assert.ThrowsAsync<TranslationException>(() => provider.TranslateAsync("Привет, как дела?", "RU"));

        Assert.Contains("FoxMT", error.Message);
        Assert.DoesNotContain(handler.Requests, url => url.Contains("mymemory"));
    }

    [Fact]
    public async Task FoxMtSendsTheKeyAndPayloadAndRestoresProtectedTerms()
    {
        AuthenticationHeaderValue? authorization = null;
        JsonElement payload = default;
        var handler = new StubHandler(request =>
        {
            authorization = request.Headers.Authorization;
            // Clone detaches the element from its document, so it stays valid after the handler
            // returns.
            payload = JsonDocument.Parse(request.Content!.ReadAsStream()).RootElement.Clone();
            return StubHandler.Json("""{"translation":"Используем память переводов в проекте.","source_lang":"en"}""");
        });
        using var service = new TranslationService(handler);

        var result = await service.Translate(new AppSettings(), false, Key, null).TranslateAsync("We use Translation Memory in the project.", "RU");

        // The source term Translation Memory replaces its translated form in the output, and the
        // lowercase source_lang is reported as EN.
        Assert.Equal("Используем Translation Memory в проекте.", result.Text);
        Assert.Equal(("FoxTranslate AI", "EN"), (result.ProviderName, result.DetectedSourceLanguage));
        Assert.Equal("Bearer user-key", authorization?.ToString());
        Assert.Equal("RU", payload.GetProperty("target_lang").GetString());
        Assert.True(payload.GetProperty("allow_training").GetBoolean());
    }

    [Fact]
    public async Task FoxMtTranslatesIntoTheOtherLanguageWhenTheSourceIsAlreadyInTheTarget()
    {
        var targets = new List<string?>();
        var handler = new StubHandler(request =>
        {
            var target = JsonDocument.Parse(request.Content!.ReadAsStream()).RootElement.GetProperty("target_lang").GetString();
            targets.Add(target);
            // The first reply, toward RU, comes back with source_lang ru. The translator therefore
            // repeats the request toward EN and returns that result.
            return target == "RU"
                ? StubHandler.Json("""{"translation":"Иван Петров 2024","source_lang":"ru"}""")
                : StubHandler.Json("""{"translation":"Ivan Petrov 2024","source_lang":"ru"}""");
        });

        var result = await new FoxMtTranslator(new HttpClient(handler), "user-key").TranslateAsync("Иван Petrov 2024", "RU");

        Assert.Equal(["RU", "EN"], targets);
        Assert.Equal(("Ivan Petrov 2024", "EN"), (result.Text, result.TargetLanguage));
    }

    [Fact]
    public async Task MissingKeyFailsWithoutARequest()
    {
        var handler = new StubHandler(_ => throw new InvalidOperationException("no request expected"));
        // With no key the translator fails before sending, and the failure allows fallback.
        var error = await Assert.ThrowsAsync<TranslationException>(
            () => new FoxMtTranslator(new HttpClient(handler), null).TranslateAsync("Hello there", "RU"));
        Assert.True(error.AllowFallback);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task KeyInfoReadsLimitsAndUsage()
    {
        var handler = new StubHandler(_ => StubHandler.Json("""{"expires_at":"2027-11-18T14:32:00Z","character_limit":null,"characters_used":4321284,"requests_per_minute":100}"""));
        var info = await new FoxMtTranslator(new HttpClient(handler), "user-key").GetKeyInfoAsync(CancellationToken.None);
        // A null character_limit stays null, while usage and the per-minute rate are read as
        // numbers.
        Assert.Equal(new FoxMtKeyInfo(new DateTimeOffset(2027, 11, 18, 14, 32, 0, TimeSpan.Zero), null, 4321284, 100), info);
    }
}

public class MyMemoryTranslatorTests
{
    private static string Reply(string text, int status = 200, bool quotaFinished = false) =>
        JsonSerializer.Serialize(new { responseStatus = status, quotaFinished, responseData = new { translatedText = text } });

    [Fact]
    public async Task LongTextIsSentInChunksAndJoinedInOrderWithEntitiesDecoded()
    {
        var sentence = "Это предложение для проверки перевода по частям. ";
        // Twelve repeats make the text long enough to be split over several requests.
        var source = string.Concat(Enumerable.Repeat(sentence, 12));
        // Every chunk gets the same reply. Its &#39; entity must decode to an apostrophe for the
        // split below to work.
        var handler = new StubHandler(_ => StubHandler.Json(Reply("It&#39;s a sentence to check translation in parts.")));
        var translator = new MyMemoryTranslator(new HttpClient(handler));

        var result = await translator.TranslateAsync(source, "EN");

        Assert.True(handler.Requests.Count > 1);
        // Splitting on the reply's opening words leaves one piece per request. Every piece but the
        // last ends in a space, which shows the chunks are joined with a space.
        var pieces = result.Text.Split("It's a sentence", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(handler.Requests.Count, pieces.Length);
        Assert.All(pieces[..^1], piece => Assert.EndsWith(" ", piece));
        // The detected source comes back as RU, while the target is reported in lowercase.
        Assert.Equal(("MyMemory", "RU", "en"), (result.ProviderName, result.DetectedSourceLanguage, result.TargetLanguage));
    }

    [Fact]
    public async Task FailureStatusInsideASuccessfulReplyIsAnError()
    {
        // A 403 status inside an HTTP 200 body is an error that allows no fallback.
        var handler = new StubHandler(_ => StubHandler.Json(Reply("", 403)));
        var error = await Assert.ThrowsAsync<TranslationException>(
            () => new MyMemoryTranslator(new HttpClient(handler)).TranslateAsync("Good morning everyone", "RU"));
        Assert.False(error.AllowFallback);
    }

    [Fact]
    public async Task RateLimitPausesLaterCallsWithoutSendingThem()
    {
        var handler = new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Headers = { RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(30)) } });
        var translator = new MyMemoryTranslator(new HttpClient(handler));

        // The 429 with a 30 s Retry-After starts a pause, so the second call fails at the gate
        // without sending a request.
        await Assert.ThrowsAsync<TranslationException>(() => translator.TranslateAsync("Good morning everyone", "RU"));
        var paused = await Assert.ThrowsAsync<TranslationException>(() => translator.TranslateAsync("Good evening everyone", "RU"));

        Assert.Single(handler.Requests);
        Assert.Contains("Пауза ещё 30 с.", paused.Message);
    }

    [Fact]
    public async Task FinishedQuotaPausesForAMinute()
    {
        var clock = new ManualClock();
        var handler = new StubHandler(_ => StubHandler.Json(Reply("quota", 200, quotaFinished: true)));
        // The gate runs on a manual clock, so the minute can be stepped through.
        var translator = new MyMemoryTranslator(new HttpClient(handler), cooldown: new CooldownGate(clock));

        await Assert.ThrowsAsync<TranslationException>(() => translator.TranslateAsync("Good morning everyone", "RU"));
        // At 59 s the call is still refused without a request. At 60 s it is sent again and fails
        // on the same finished quota, which gives two requests in all.
        clock.Advance(TimeSpan.FromSeconds(59));
        var paused = await Assert.ThrowsAsync<TranslationException>(() => translator.TranslateAsync("Good morning everyone", "RU"));
        clock.Advance(TimeSpan.FromSeconds(1));
        await Assert.ThrowsAsync<TranslationException>(() => translator.TranslateAsync("Good morning everyone", "RU"));

        Assert.False(paused.AllowFallback);
        Assert.Equal(2, handler.Requests.Count);
    }
}
