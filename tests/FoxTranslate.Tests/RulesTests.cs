/*
 * Checks the text rules applied around translation: choosing and validating the target language,
 * rejecting results that look untranslated or truncated, and classifying text that should not be
 * translated. Also checks a cooldown gate that pauses requests after rate limiting. The cooldown
 * tests drive time through a manual clock, so every remaining pause is exact.
 */
using App.Translation;
using ClipboardFocus;
using Xunit;

namespace FoxTranslate.Tests;

public class LanguageDirectionResolverTests
{
    /// <summary>
    /// When the source is already in the requested language, the target flips. Cyrillic text with
    /// English terms still counts as Russian, and digits alone keep the requested target.
    /// </summary>
    [Theory]
    [InlineData("Привет, как дела?", "RU", "EN")]
    [InlineData("Good morning", "EN", "RU")]
    [InlineData("ключи и Translation Memory остались как в 0.10.21", "RU", "EN")]
    [InlineData("Запусти docker и nginx", "RU", "EN")]
    [InlineData("12345", "RU", "RU")]
    public void TargetFlipsWhenTheSourceIsAlreadyInIt(string source, string requested, string expected) =>
        Assert.Equal(expected, LanguageDirectionResolver.ResolveTargetLanguage(source, requested, true));

    [Fact]
    public void OnlyRussianAndEnglishTargetsAreAccepted()
    {
        // A region suffix is dropped and the code upper-cased. Any target besides RU and EN
        // throws.
        Assert.Equal("EN", LanguageDirectionResolver.ValidateTargetLanguage("en-US"));
        Assert.Throws<TranslationException>(() => LanguageDirectionResolver.ValidateTargetLanguage("DE"));
        Assert.Throws<TranslationException>(() => LanguageDirectionResolver.ValidateProvider("Other", "RU"));
        // For MyMemory, Russian text toward a Russian target is refused, while English text yields
        // en.
        Assert.Throws<TranslationException>(() => LanguageDirectionResolver.ResolveMyMemoryLanguage("Привет", "ru"));
        Assert.Equal("en", LanguageDirectionResolver.ResolveMyMemoryLanguage("Hello", "ru"));
    }

    /// <summary>
    /// Results equal to the source apart from case and punctuation, or missing trailing words, are
    /// rejected, and each rejection allows a fallback.
    /// </summary>
    [Theory]
    [InlineData("Hello!", "hello")]
    [InlineData("The quick brown fox jumps over the lazy dog", "The quick brown fox, jumps over the lazy dog.")]
    [InlineData("The quick brown fox jumps over", "The quick brown fox jumps")]
    public void UntranslatedResultsAreRejected(string source, string translated)
    {
        var error = Assert.Throws<TranslationException>(() => LanguageDirectionResolver.ValidateSegment(source, translated, "RU", "EN", "MyMemory"));
        Assert.True(error.AllowFallback);
    }

    [Fact]
    public void ShortResultForALongSourceIsRejected()
    {
        // The source is 210 characters, ten sentences of 21. A five-character result and a blank
        // one are rejected, while ten 17-character English sentences, 170 characters, pass.
        var source = string.Concat(Enumerable.Repeat("Длинное предложение. ", 10));
        Assert.Throws<TranslationException>(() => LanguageDirectionResolver.ValidateChunk(source, "Long.", "EN", "RU", "FoxTranslate AI", 0, 2));
        Assert.Throws<TranslationException>(() => LanguageDirectionResolver.ValidateChunk(source, " ", "EN", "RU", "FoxTranslate AI", 1, 2));
        LanguageDirectionResolver.ValidateChunk(source, string.Concat(Enumerable.Repeat("A long sentence. ", 10)), "EN", "RU", "FoxTranslate AI", 0, 2);
    }
}

public class TextClassifierTests
{
    [Theory]
    [InlineData("https://service.example/v1/query", "url_only")]
    [InlineData("docker compose up -d api", "shell_command")]
    [InlineData(".\\build-exe.ps1", "shell_command")]
    [InlineData("Console.WriteLine(\"hello\");", "source_code")]
    [InlineData("C:\\Program Files\\FoxTranslate", "path_only")]
    [InlineData("user@example.com", "email_only")]
    [InlineData("{\"a\": 1}", "json_document")]
    [InlineData("getValue", "standalone_identifier")]
    [InlineData("12.5 %", "numbers_only")]
    [InlineData("Я", "single_grapheme")]
    public void CodeAndIdentifiersAreSkipped(string text, string reason)
    {
        // A true result means the text is skipped, with the reason code in the out value.
        Assert.True(TextClassifier.TryClassify(text, out var actual));
        Assert.Equal(reason, actual);
    }

    [Theory]
    [InlineData("Это обычное предложение для перевода.")]
    [InlineData("copy the text into the report")]
    public void ProseIsTranslated(string text) => Assert.False(TextClassifier.TryClassify(text, out _));
}

public class CooldownGateTests
{
    private static HttpResponseMessage TooMany(TimeSpan? retryAfter = null) => new(System.Net.HttpStatusCode.TooManyRequests)
    {
        Headers = { RetryAfter = retryAfter is { } delay ? new(delay) : null }
    };

    [Fact]
    public void PauseLastsItsDelayAndIsOnlyExtended()
    {
        // Retry-After is 40 s, then 5 s. The shorter delay does not shorten the pause, so at 39.8
        // s there is 0.2 s left, shown rounded up as 1 s.
        var clock = new ManualClock();
        var gate = new CooldownGate(clock);
        gate.ApplyCooldown(TooMany(TimeSpan.FromSeconds(40)), new TranslationException("x", true, null));
        gate.ApplyCooldown(TooMany(TimeSpan.FromSeconds(5)), new TranslationException("x", true, null));
        clock.Advance(TimeSpan.FromSeconds(39.8));

        var paused = Assert.Throws<TranslationException>(gate.ThrowIfPaused);

        Assert.True(paused.AllowFallback);
        Assert.EndsWith("Пауза ещё 1 с.", paused.StatusHint);
        clock.Advance(TimeSpan.FromSeconds(0.2));
        gate.ThrowIfPaused();
    }

    [Fact]
    public void TerminalPauseWinsAndPlainErrorsSetNone()
    {
        var gate = new CooldownGate(new ManualClock());
        // A 502 with a non-fallback error sets no pause.
        gate.ApplyCooldown(new HttpResponseMessage(System.Net.HttpStatusCode.BadGateway), new TranslationException("x", false, null));
        gate.ThrowIfPaused();
        // Two 429s arrive without Retry-After. The later, non-fallback one wins and its hint leads
        // the message; with no time passed, 5 s remain.
        gate.ApplyCooldown(TooMany(), new TranslationException("x", true, null));
        gate.ApplyCooldown(TooMany(), new TranslationException("x", false, null) { StatusHint = "Лимит." });

        var paused = Assert.Throws<TranslationException>(gate.ThrowIfPaused);

        Assert.False(paused.AllowFallback);
        Assert.Equal("Лимит. Пауза ещё 5 с.", paused.Message);
    }
}
