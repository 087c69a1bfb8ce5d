/*
 * Translates text through the public MyMemory GET endpoint. The text is cut into pieces of at most
 * 450 UTF-8 bytes, and each non-blank piece is sent in turn and validated. The pieces are then
 * joined and checked again as a whole. A CooldownGate, which may be shared, is checked before any
 * request and is fed when the service reports rate limiting or an exhausted quota. The whole run
 * is bounded by a timeout scaled to the text length.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using App.Translation;
using ClipboardFocus;

namespace Translators;

internal sealed class MyMemoryTranslator : ITranslationProvider
{
    private const int MaxQueryBytes = 450;
    private const int MaxChunks = 20;

    /// <summary>
    /// Both limits matter: pieces often end early at a word boundary, so text under 9000 bytes can
    /// still need more than 20 pieces.
    /// </summary>
    internal static bool FitsInSingleRequest(string text) =>
        Encoding.UTF8.GetByteCount(text) <= 9000 && CreateChunks(text, MaxQueryBytes).Count <= MaxChunks;

    public string Name => "MyMemory";
    private readonly HttpClient _httpClient;
    private readonly CooldownGate _cooldown;
    private readonly bool _autoReverseRuEn;

    public MyMemoryTranslator(HttpClient httpClient, bool autoReverseRuEn = true, CooldownGate? cooldown = null)
    {
        _httpClient = httpClient;
        _cooldown = cooldown ?? new CooldownGate();
        _autoReverseRuEn = autoReverseRuEn;
    }

    public Task<TranslationResult> TranslateAsync(
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default) =>
        TimeoutPolicy.ExecuteWithTimeout(
            cancellationToken => TranslateCoreAsync(text, targetLanguage, cancellationToken),
            cancellationToken,
            TimeoutPolicy.ChunkTimeout(text.Length));

    private async Task<TranslationResult> TranslateCoreAsync(string text, string targetLanguage, CancellationToken cancellationToken)
    {
        // Checked first, so a running pause fails at once without resolving languages or sending
        // anything.
        _cooldown.ThrowIfPaused();
        var resolvedTarget = LanguageDirectionResolver.ResolveTargetLanguage(text, targetLanguage, _autoReverseRuEn).ToLowerInvariant();
        var source = LanguageDirectionResolver.ResolveMyMemoryLanguage(text, resolvedTarget);
        var chunks = CreateChunks(text, MaxQueryBytes);
        // Checked before any request, so nothing is sent for text that would be rejected part-way.
        if (chunks.Count > MaxChunks)
        {
            throw new TranslationException("Выделен слишком большой фрагмент для MyMemory. Выделите более короткий текст или повторите перевод через FOX позже.", false, null);
        }

        var result = new BoundedResponseBuilder(text.Length, chunks.Count);
        for (var index = 0; index < chunks.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = chunks[index];
            // Blank pieces are copied through unchanged and never sent.
            if (string.IsNullOrWhiteSpace(chunk))
            {
                result.SetPart(index, chunk, chunk);
                continue;
            }

            var translated = await TranslateChunkAsync(chunk, source, resolvedTarget, cancellationToken);
            result.SetPart(index, chunk, translated);
            LanguageDirectionResolver.ValidateChunk(chunk, translated, resolvedTarget, source, Name, index, chunks.Count);
        }

        var finalText = result.Join();
        LanguageDirectionResolver.ValidateSegment(text, finalText, resolvedTarget, source, Name);
        Logger.Info($"MyMemory translation completed. source={source}, target={resolvedTarget}, chars={text.Length}, resultChars={finalText.Length}, chunks={chunks.Count}.");
        return new TranslationResult(finalText, source.ToUpperInvariant(), Name) { TargetLanguage = resolvedTarget };
    }

    private async Task<string> TranslateChunkAsync(string text, string source, string target, CancellationToken cancellationToken)
    {
        // The language pair is encoded as one value, so its separator bar is sent as %7C.
        var url = "https://api.mymemory.translated.net/get?q=" + WebUtility.UrlEncode(text)
            + "&langpair=" + WebUtility.UrlEncode(source + "|" + target);
        // A factory is passed because an HttpRequestMessage cannot be sent twice; it lets the
        // sender build a new message for each attempt.
        var (response, body) = await RetryingHttpSender.SendWithRetryAsync(
            _httpClient,
            () => new HttpRequestMessage(HttpMethod.Get, url),
            cancellationToken,
            2,
            TimeSpan.FromSeconds(12),
            _cooldown);
        using (response)
        {
            // MyMemory can also report failure inside a 200 body, which is handled below; this
            // branch covers HTTP status errors only.
            if (!response.IsSuccessStatusCode)
            {
                throw new TranslationException($"MyMemory вернул HTTP {(int)response.StatusCode} {response.StatusCode}.", true, null);
            }
            try
            {
                using var document = JsonDocument.Parse(body);
                // responseStatus is read through ToString, so both a JSON number and a numeric
                // string such as "200" parse.
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.TryGetProperty("responseStatus", out var statusElement) ||
                    !int.TryParse(statusElement.ToString(), out var status))
                {
                    throw new JsonException();
                }
                var quotaFinished = document.RootElement.TryGetProperty("quotaFinished", out var quota)
                    && quota.ValueKind == JsonValueKind.True;
                if (status != 200 || quotaFinished)
                {
                    var error = new TranslationException("Резервный сервис отклонил запрос или исчерпал лимит.", false, null) { StatusHint = "Резервный сервис отклонил запрос." };
                    // Only an exhausted quota or an in-body 429 starts a pause, with a default of
                    // one minute or five seconds. Passing a default makes ApplyCooldown record the
                    // pause even though the HTTP status was 200. A Retry-After header still takes
                    // precedence. Other rejections throw without pausing.
                    if (quotaFinished || status == (int)HttpStatusCode.TooManyRequests)
                    {
                        _cooldown.ApplyCooldown(response, error, quotaFinished ? TimeSpan.FromMinutes(1) : TimeSpan.FromSeconds(5));
                    }
                    // This is not a JsonException, so it passes the catch below unchanged.
                    throw error;
                }
                if (!document.RootElement.TryGetProperty("responseData", out var data)
                    || data.ValueKind != JsonValueKind.Object
                    || !data.TryGetProperty("translatedText", out var translated)
                    || translated.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(translated.GetString()))
                {
                    throw new JsonException();
                }
                // Entities in the returned text are decoded, so &#39; becomes an apostrophe.
                return WebUtility.HtmlDecode(translated.GetString()!);
            }
            catch (JsonException exception)
            {
                throw new TranslationException("MyMemory вернул некорректный ответ перевода.", true, exception);
            }
        }
    }

    /// <summary>
    /// Fills each piece greedily up to maxBytes, remembering the position just after the last
    /// whitespace or one of . , : ; ! ?, and cuts there, or at the byte limit if no such mark was
    /// seen. Example: 600 ASCII bytes whose last space within the first 450 sits at index 446 give
    /// the pieces [0..447) and the remaining 153 bytes; the space stays with the first piece.
    /// </summary>
    private static List<string> CreateChunks(string text, int maxBytes)
    {
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes)
        {
            return [text];
        }
        var chunks = new List<string>();
        var start = 0;
        while (start < text.Length)
        {
            var index = start;
            var bytes = 0;
            var lastBoundary = -1;
            while (index < text.Length)
            {
                // A valid surrogate pair is measured and taken as one unit, so an emoji is never
                // split across pieces.
                var length = char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]) ? 2 : 1;
                var byteCount = Encoding.UTF8.GetByteCount(text.AsSpan(index, length));
                if (bytes + byteCount > maxBytes)
                {
                    break;
                }
                bytes += byteCount;
                index += length;
                var character = text[index - 1];
                if (char.IsWhiteSpace(character) || character is '.' or ',' or ':' or ';' or '!' or '?')
                {
                    lastBoundary = index;
                }
            }
            if (index == text.Length)
            {
                chunks.Add(text[start..index]);
                break;
            }
            var splitIndex = lastBoundary > start ? lastBoundary : index;
            // Forces progress of at least one char when nothing fit, so the outer loop cannot
            // spin.
            if (splitIndex <= start)
            {
                splitIndex = Math.Min(start + 1, text.Length);
            }
            chunks.Add(text[start..splitIndex]);
            start = splitIndex;
        }
        return chunks;
    }
}
