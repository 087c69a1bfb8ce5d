/*
 * Translates text through a key-authorized HTTP service. The text is split into bounded parts,
 * each non-blank part is posted as JSON, and the answers are joined in order and checked against
 * the source. TranslateAsync runs the work under a timeout scaled to the text length. Every
 * request goes through SendAsync, which adds the bearer key and retries through RetryingHttpSender
 * under a cooldown gate. If the service reports that the text is already in the target language,
 * the whole text is translated again into the opposite language. Failures are raised as
 * TranslationException with fallback allowed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using App.Translation;
using ClipboardFocus;

namespace Translators;

/// <summary>
/// What the FoxMT server reports about a key. A null limit means no limit.
/// </summary>
internal sealed record FoxMtKeyInfo(DateTimeOffset? ExpiresAt, long? CharacterLimit, long CharactersUsed, int? RequestsPerMinute);

/// <summary>
/// The FoxMT server, the paid service that needs the user's key. Long text is split into parts of
/// at most MaxChunkChars characters, each sent on its own.
/// </summary>
internal sealed class FoxMtTranslator : ITranslationProvider
{
    private const string BaseUrl = "https://foxmt.foxtranslate.app/v1/";
    private const int MaxChunkChars = 4000;

    public string Name => "FoxTranslate AI";
    private readonly HttpClient _httpClient;
    private readonly string? _apiKey;
    /// <summary>
    /// Passed to every retrying send, where a rate-limited reply pauses it; while it is paused, the
    /// next translation throws before making any request.
    /// </summary>
    private readonly CooldownGate _cooldown;
    private readonly bool _autoReverseRuEn;

    public FoxMtTranslator(HttpClient httpClient, string? apiKey, bool autoReverseRuEn = true, CooldownGate? cooldown = null)
    {
        _httpClient = httpClient;
        _apiKey = apiKey;
        // Without a given gate, each instance gets its own, so pauses are not shared with other
        // instances.
        _cooldown = cooldown ?? new CooldownGate();
        _autoReverseRuEn = autoReverseRuEn;
    }

    /// <summary>
    /// The timeout grows with the text length and is capped. When it expires, the caller gets a
    /// TranslationException that allows fallback, while the caller's own cancellation stays an
    /// OperationCanceledException.
    /// </summary>
    public Task<TranslationResult> TranslateAsync(
        string text,
        string targetLanguage,
        CancellationToken cancellationToken = default) =>
        TimeoutPolicy.ExecuteWithTimeout(
            cancellationToken => TranslateCoreAsync(text, targetLanguage, cancellationToken),
            cancellationToken,
            TimeoutPolicy.ChunkTimeout(text.Length));

    /// <summary>
    /// Reads the key's limits with a GET. A field that is absent or of the wrong JSON type becomes
    /// null, except characters_used, which falls back to 0.
    /// </summary>
    internal async Task<FoxMtKeyInfo> GetKeyInfoAsync(CancellationToken cancellationToken)
    {
        var root = await SendAsync(HttpMethod.Get, "key", null, cancellationToken);
        return new FoxMtKeyInfo(
            root.TryGetProperty("expires_at", out var expires) && expires.ValueKind == JsonValueKind.String ? expires.GetDateTimeOffset() : null,
            root.TryGetProperty("character_limit", out var limit) && limit.ValueKind == JsonValueKind.Number ? limit.GetInt64() : null,
            root.TryGetProperty("characters_used", out var used) && used.ValueKind == JsonValueKind.Number ? used.GetInt64() : 0,
            root.TryGetProperty("requests_per_minute", out var rate) && rate.ValueKind == JsonValueKind.Number ? rate.GetInt32() : null);
    }

    private async Task<TranslationResult> TranslateCoreAsync(string text, string targetLanguage, CancellationToken cancellationToken)
    {
        // Stops before any work while a rate-limit pause is active.
        _cooldown.ThrowIfPaused();
        var target = LanguageDirectionResolver.ResolveTargetLanguage(text, targetLanguage, _autoReverseRuEn);
        // Empty text gives no parts, so no request is sent.
        var chunks = TextSplitter.SplitText(text, MaxChunkChars);
        // Collects the translated parts by index and refuses a joined result that is missing a
        // part or grows far beyond the source length.
        var result = new BoundedResponseBuilder(text.Length, chunks.Count);
        // Holds the first language the service reports; while it is null, the direction check
        // below can still redirect the text.
        string? source = null;
        for (var index = 0; index < chunks.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = chunks[index];
            // Blank parts are copied unchanged, with no request.
            if (string.IsNullOrWhiteSpace(chunk))
            {
                result.SetPart(index, chunk, chunk);
                continue;
            }

            var root = await SendAsync(HttpMethod.Post, "translate", FoxMtPayloadBuilder.BuildTranslatePayload(chunk, target, _autoReverseRuEn), cancellationToken);
            if (!root.TryGetProperty("translation", out var translatedElement) || translatedElement.ValueKind != JsonValueKind.String)
            {
                throw new TranslationException("FoxMT вернул некорректный ответ перевода.", true, null);
            }
            var translated = translatedElement.GetString()!;
            var detected = root.TryGetProperty("source_lang", out var sourceElement) && sourceElement.ValueKind == JsonValueKind.String ? sourceElement.GetString() : null;
            // Checked only while no source language is recorded, so once a detected language is
            // stored the text is not redirected again.
            if (source is null && LanguageDirectionResolver.IsSourceSameAsTarget(target, detected, _autoReverseRuEn))
            {
                // The service read the text as already in the target: translate it all into the other language.
                target = LanguageDirectionResolver.GetOppositeLanguage(target);
                source = detected;
                // The loop's increment turns this into 0, so every part, including ones already
                // set, is translated again toward the new target and overwritten.
                index = -1;
                continue;
            }
            // Keeps the first reported language for the whole text; later parts do not change it.
            source ??= detected;
            LanguageDirectionResolver.ValidateChunk(chunk, translated, target, detected, Name, index, chunks.Count);
            result.SetPart(index, chunk, translated);
        }

        var finalText = result.Join();
        // Each part has already been checked on its own; the joined text is now checked once more
        // against the whole source.
        LanguageDirectionResolver.ValidateSegment(text, finalText, target, source, Name);
        Logger.Info($"FoxMT translation completed. source={source}, target={target}, chars={text.Length}, resultChars={finalText.Length}, chunks={chunks.Count}.");
        // The source code is uppercased for the result and stays null if no part was ever sent.
        return new TranslationResult(finalText, source?.ToUpperInvariant(), Name) { TargetLanguage = target };
    }

    /// <summary>
    /// Sends one authorized request and returns the JSON object it answered. A missing or refused
    /// key, an HTTP error and a malformed reply all allow another service to be tried.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, byte[]? payload, CancellationToken cancellationToken)
    {
        // Fails with fallback allowed before any network call, so an unset key costs no request.
        if (string.IsNullOrWhiteSpace(_apiKey))
        {
            throw new TranslationException("Ключ FoxMT не задан. Добавьте его в настройках.", true, null);
        }

        // The factory builds a new request for each attempt, since a sent HttpRequestMessage
        // cannot be sent again. The 2 is the attempt count, as the tests show by sending twice on
        // failure.
        var (response, body) = await RetryingHttpSender.SendWithRetryAsync(
            _httpClient,
            () =>
            {
                var request = new HttpRequestMessage(method, BaseUrl + path);
                // Surrounding whitespace in the stored key is trimmed before it goes into the
                // header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey.Trim());
                if (payload is not null)
                {
                    request.Content = new ByteArrayContent(payload) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
                }
                return request;
            },
            cancellationToken,
            2,
            TimeSpan.FromSeconds(30),
            _cooldown);
        // The body has already been read, so the response is disposed on every way out, including
        // the throws below.
        using (response)
        {
            // A refused key gets its own message, ahead of the general HTTP error.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new TranslationException("FoxMT отклонил ключ. Проверьте ключ в настройках.", true, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new TranslationException($"FoxMT вернул HTTP {(int)response.StatusCode} {response.StatusCode}.", true, null);
            }
            try
            {
                using var document = JsonDocument.Parse(body);
                // Clone keeps the element usable after the document is disposed. A non-object root
                // is thrown as JsonException so that the catch below reports it like malformed
                // JSON.
                return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : throw new JsonException();
            }
            catch (JsonException exception)
            {
                throw new TranslationException("FoxMT вернул некорректный ответ.", true, exception);
            }
        }
    }
}
