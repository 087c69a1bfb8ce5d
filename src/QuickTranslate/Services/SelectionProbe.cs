namespace QuickTranslate.Services;

using System;

/// <summary>
/// SelectionProbe describes the selection read from the native text field.
/// </summary>
internal sealed class SelectionProbe
{
    /// <summary>
    /// Tells that the selection was confirmed.
    /// </summary>
    public bool Confirmed { get; set; }

    /// <summary>
    /// Marks a password field.
    /// </summary>
    public bool Password { get; set; }

    /// <summary>
    /// Tells that the native answer is final.
    /// </summary>
    internal bool IsNativeAnswerFinal => Password || Confirmed && Text != null;

    /// <summary>
    /// Whether the field is read-only, when known.
    /// </summary>
    public bool? IsReadOnly { get; set; }

    /// <summary>
    /// Anchor position on screen.
    /// </summary>
    public int[] ScreenAnchor { get; set; }

    /// <summary>
    /// Tells that the range position is known.
    /// </summary>
    public bool RangePositionKnown { get; set; }

    /// <summary>
    /// Tells that the selection can be replaced.
    /// </summary>
    internal bool CanReplace => Confirmed && !Password && IsReadOnly == false && RangePositionKnown;

    /// <summary>
    /// Runtime id of the element.
    /// </summary>
    public string RuntimeId { get; set; }

    /// <summary>
    /// Selected text.
    /// </summary>
    public string Text { get; set; }

    /// <summary>
    /// Checks that the inserted text was read back at the expected position.
    /// </summary>
    /// <param name="position">Expected position suffix.</param>
    /// <param name="observed">Text read back.</param>
    /// <param name="expected">Expected text.</param>
    /// <returns><see langword="true" /> if the insertion is confirmed; otherwise, <see langword="false" />.</returns>
    internal bool ConfirmsInsertedText(string position, string observed, string expected) =>
        CanReplace &&
        !string.IsNullOrEmpty(position) &&
        (RuntimeId?.EndsWith(position, StringComparison.Ordinal) ?? false) &&
        string.Equals(observed, expected, StringComparison.Ordinal);

    /// <summary>
    /// Checks that a probe matches the expected text and identity.
    /// </summary>
    /// <param name="expectedText">Expected text.</param>
    /// <param name="expectedIdentity">Expected identity.</param>
    /// <param name="probe">Probe to check.</param>
    /// <returns><see langword="true" /> if the probe matches; otherwise, <see langword="false" />.</returns>
    internal static bool SelectionMatches(string expectedText, string expectedIdentity, SelectionProbe probe) =>
        !string.IsNullOrEmpty(expectedIdentity) &&
        probe != null &&
        probe.Confirmed &&
        !probe.Password &&
        probe.Text != null &&
        string.Equals(expectedIdentity, probe.RuntimeId, StringComparison.Ordinal) &&
        string.Equals(NormalizeLines(expectedText), NormalizeLines(probe.Text), StringComparison.Ordinal);

    /// <summary>
    /// Gives a text whose length matches the document's native positions.
    /// </summary>
    /// <param name="text">Text read.</param>
    /// <param name="documentLength">Native length of the document.</param>
    /// <returns>Aligned text, or <see langword="null" /> when no alignment is possible.</returns>
    internal static string TextForNativeOffsets(string text, int documentLength)
    {
        // Native offsets may count CRLF as a single character: "a\r\nb" (4) fits a document length
        // of 3 as "a\rb".
        if (text.Length == documentLength)
        {
            return text;
        }

        // Only CRLF pairs are collapsed; a text that still differs in length after that gives
        // null, not a partial alignment.
        string collapsed = text.Replace("\r\n", "\r", StringComparison.Ordinal);
        if (collapsed.Length != documentLength)
        {
            return null;
        }

        return collapsed;
    }

    /// <summary>
    /// Turns every line ending into <c>\n</c>.
    /// </summary>
    /// <param name="text">Text to normalize.</param>
    /// <returns>Normalized text.</returns>
    internal static string NormalizeLines(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
}
