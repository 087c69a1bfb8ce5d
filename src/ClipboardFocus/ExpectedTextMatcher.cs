namespace ClipboardFocus;

using QuickTranslate.Services;
using System;

/// <summary>
/// ExpectedTextMatcher holds the document expected after the captured range is replaced.
/// </summary>
internal sealed class ExpectedTextMatcher
{
    private readonly string _expected;

    /// <summary>
    /// Creates the expected-text matcher.
    /// </summary>
    /// <param name="originalDocument">Full content of the captured range.</param>
    /// <param name="start">Start of the selected text.</param>
    /// <param name="end">Exclusive end of the selected text.</param>
    /// <param name="translation">Text expected after the replacement.</param>
    public ExpectedTextMatcher(string originalDocument, int start, int end, string translation)
    {
        // start and end index the raw document before normalization; for "ab\r\ncd" with start 0,
        // end 2 and "X", the expected text is "X\ncd".
        _expected = SelectionProbe.NormalizeLines(
            originalDocument.AsSpan(0, start).ToString() +
            translation +
            originalDocument.AsSpan(end).ToString());
    }

    /// <summary>
    /// Compares the native document with the expected one.
    /// </summary>
    /// <param name="nativeDocument">Native document to compare.</param>
    /// <returns><see langword="true" /> if the values are identical; otherwise, <see langword="false" />.</returns>
    internal bool Matches(string nativeDocument) =>
        string.Equals(
            _expected,
            SelectionProbe.NormalizeLines(nativeDocument),
            StringComparison.Ordinal);
}
