using System.Net;
using ClipboardFocus;
using QuickTranslate.Models;
using Translators;

namespace App.Translation;

/// <summary>
/// Hands out the provider for the current settings. It owns the HttpClient, rebuilt only when the
/// proxy changes, and the cooldowns of both services, which outlive single translations.
/// </summary>
internal sealed class TranslationService : IDisposable
{
    private readonly HttpMessageHandler? _handler;
    private readonly CooldownGate _foxMtCooldown = new();
    private readonly CooldownGate _myMemoryCooldown = new();
    private readonly object _sync = new();
    private HttpClient? _client;
    private string? _proxyKey;

    /// <summary>
    /// A given handler replaces the network stack and the proxy settings, and stays the caller's.
    /// </summary>
    public TranslationService(HttpMessageHandler? handler = null) => _handler = handler;

    /// <summary>
    /// FoxMT, falling back to MyMemory when FoxMtFallbackEnabled and the FoxMT error allows it, or
    /// MyMemory alone. Without credentials they are read from the credential store.
    /// </summary>
    internal ITranslationProvider Translate(AppSettings settings, bool myMemoryOnly, CredentialSnapshot? credentials, Action<string>? onFallback)
    {
        var secrets = credentials ?? CredentialStore.LoadSnapshot();
        var client = ClientFor(settings, secrets.ProxyPassword);
        var myMemory = new MyMemoryTranslator(client, settings.AutoReverseRuEn, _myMemoryCooldown);
        return myMemoryOnly
            ? new CheckedProvider(myMemory, null, onFallback)
            : new CheckedProvider(
                new FoxMtTranslator(client, secrets.FoxMtKey, settings.AutoReverseRuEn, _foxMtCooldown),
                settings.FoxMtFallbackEnabled ? myMemory : null,
                onFallback);
    }

    /// <summary>
    /// A handler that goes through the configured proxy, if any. The proxy type names the scheme:
    /// HTTP, SOCKS4 or SOCKS5.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler(AppSettings settings, string? proxyPassword)
    {
        var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
        if (settings.ProxyEnabled)
        {
            handler.Proxy = new WebProxy(new Uri($"{settings.ProxyType.ToLowerInvariant()}://{settings.ProxyHost}:{settings.ProxyPort}"))
            {
                Credentials = string.IsNullOrEmpty(settings.ProxyUsername) ? null : new NetworkCredential(settings.ProxyUsername, proxyPassword)
            };
        }
        else
        {
            handler.UseProxy = false;
        }
        return handler;
    }

    private HttpClient ClientFor(AppSettings settings, string? proxyPassword)
    {
        var proxyKey = settings.ProxyEnabled
            ? string.Join('\n', settings.ProxyType, settings.ProxyHost, settings.ProxyPort, settings.ProxyUsername, proxyPassword)
            : string.Empty;
        lock (_sync)
        {
            if (_client is null || proxyKey != _proxyKey)
            {
                _client?.Dispose();
                _client = _handler is null ? new HttpClient(CreateHandler(settings, proxyPassword)) : new HttpClient(_handler, false);
                _proxyKey = proxyKey;
            }
            return _client;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _client?.Dispose();
            _client = null;
        }
    }

    /// <summary>
    /// Every result passes here once: its provider and language are checked, the source's outer
    /// spacing is kept and protected terms are put back.
    /// </summary>
    private sealed class CheckedProvider(ITranslationProvider primary, ITranslationProvider? fallback, Action<string>? onFallback) : ITranslationProvider
    {
        public string Name => primary.Name;

        public async Task<TranslationResult> TranslateAsync(string text, string targetLanguage, CancellationToken cancellationToken = default)
        {
            TranslationResult result;
            try
            {
                result = await primary.TranslateAsync(text, targetLanguage, cancellationToken).ConfigureAwait(false);
            }
            // MyMemory only helps with text it can take in one go; otherwise the first error stays.
            catch (TranslationException exception) when (fallback is not null && exception.AllowFallback && MyMemoryTranslator.FitsInSingleRequest(text))
            {
                Logger.Info($"{primary.Name} failed, falling back to {fallback.Name}: {exception.Message}");
                onFallback?.Invoke(exception.Message);
                result = await fallback.TranslateAsync(text, targetLanguage, cancellationToken).ConfigureAwait(false);
            }

            LanguageDirectionResolver.ValidateProvider(result.ProviderName, result.TargetLanguage ?? targetLanguage);
            var finalText = TechnicalTermGuard.Protect(text, WhitespacePreserver.Preserve(text, result.Text));
            return new TranslationResult(finalText, result.DetectedSourceLanguage, result.ProviderName) { TargetLanguage = result.TargetLanguage };
        }
    }
}
