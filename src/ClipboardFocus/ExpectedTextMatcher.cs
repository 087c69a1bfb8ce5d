namespace ClipboardFocus;

using QuickTranslate.Services;
using System;

/// <summary>
/// ExpectedTextMatcher retient le document attendu après le remplacement de la plage capturée.
/// </summary>
internal sealed class ExpectedTextMatcher
{
    private readonly string _expected;

    /// <summary>
    /// Initialise le comparateur de texte attendu.
    /// </summary>
    /// <param name="originalDocument">Contenu complet de la plage capturée.</param>
    /// <param name="start">Début du texte sélectionné.</param>
    /// <param name="end">Fin exclusive du texte sélectionné.</param>
    /// <param name="translation">Texte attendu après remplacement.</param>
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
    /// Compare le document natif au document attendu.
    /// </summary>
    /// <param name="nativeDocument">Document natif à comparer.</param>
    /// <returns><see langword="true" /> si les valeurs sont identiques; sinon, <see langword="false" />.</returns>
    internal bool Matches(string nativeDocument) =>
        string.Equals(
            _expected,
            SelectionProbe.NormalizeLines(nativeDocument),
            StringComparison.Ordinal);
}
