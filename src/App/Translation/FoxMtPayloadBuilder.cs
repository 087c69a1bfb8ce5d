using System.Text.Json;

namespace App.Translation;

internal static class FoxMtPayloadBuilder
{
    /// <summary>
    /// The UTF-8 JSON body of a FoxMT translate request. allow_training is always sent as true.
    /// </summary>
    internal static byte[] BuildTranslatePayload(string text, string targetLanguage, bool autoReverseRuEn) =>
        JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["text"] = text,
            ["target_lang"] = targetLanguage.ToUpperInvariant(),
            ["auto_reverse"] = autoReverseRuEn,
            ["allow_training"] = true
        });
}
