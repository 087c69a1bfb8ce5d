/*
 * Re-wraps a translated text in the original's leading and trailing whitespace and converts its
 * line breaks to the original's style.
 */
namespace App.Translation;

internal static class WhitespacePreserver
{
    public static string Preserve(string originalText, string? translatedText)
    {
        if (string.IsNullOrEmpty(translatedText) || string.IsNullOrEmpty(originalText)) return translatedText!;
        // A whitespace-only original is returned as it is, and the translation is dropped.
        if (string.IsNullOrWhiteSpace(originalText)) return originalText;
        // Any CRLF in the original makes every break CRLF; breaks are first unified to LF so none
        // end up doubled.
        var newline = originalText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var corePayload = translatedText.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);
        if (newline == "\r\n") corePayload = corePayload.Replace("\n", "\r\n", StringComparison.Ordinal);
        var leading = Leading(originalText);
        var trailing = Trailing(originalText);
        // Example: original "  Hi\r\n" and translation "Привет\n" give "  Привет\r\n".
        return leading + corePayload.Trim() + trailing;
    }

    private static string Leading(string value)
    {
        var length = 0;
        while (length < value.Length && char.IsWhiteSpace(value[length])) length++;
        return length == 0 ? string.Empty : value[..length];
    }

    private static string Trailing(string value)
    {
        var last = value.Length - 1;
        while (last >= 0 && char.IsWhiteSpace(value[last])) last--;
        return last == value.Length - 1 ? string.Empty : value[(last + 1)..];
    }
}
