namespace App.Translation;

internal static class TextSplitter
{
    /// <summary>
    /// Cuts text into parts of at most maxChars whose concatenation is the text. A part ends after a
    /// blank line when it can, else after a sentence, else after a space, else at the limit without
    /// splitting a surrogate pair.
    /// </summary>
    internal static List<string> SplitText(string text, int maxChars)
    {
        var parts = new List<string>();
        var start = 0;
        while (text.Length - start > maxChars)
        {
            var window = text.AsSpan(start, maxChars);
            var cut = LastBoundary(window, static (span, i) => span[i - 1] == '\n' && (span[i - 2] == '\n' || span[i - 2] == '\r' && i > 2 && span[i - 3] == '\n'))
                ?? LastBoundary(window, static (span, i) => char.IsWhiteSpace(span[i - 1]) && span[i - 2] is '.' or '!' or '?' or '…')
                ?? LastBoundary(window, static (span, i) => char.IsWhiteSpace(span[i - 1]))
                ?? (char.IsHighSurrogate(window[^1]) ? maxChars - 1 : maxChars);
            cut = Math.Max(cut, 1);
            parts.Add(text.Substring(start, cut));
            start += cut;
        }
        if (start < text.Length)
        {
            parts.Add(text[start..]);
        }
        return parts;
    }

    private delegate bool Boundary(ReadOnlySpan<char> window, int index);

    /// <summary>
    /// The largest index after which the window may be cut, or null when no index qualifies.
    /// </summary>
    private static int? LastBoundary(ReadOnlySpan<char> window, Boundary isBoundary)
    {
        for (var index = window.Length; index > 1; index--)
        {
            if (isBoundary(window, index)) return index;
        }
        return null;
    }
}
