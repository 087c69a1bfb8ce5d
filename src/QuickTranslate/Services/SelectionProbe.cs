namespace QuickTranslate.Services;

using System;

/// <summary>
/// SelectionProbe décrit la sélection lue dans le champ texte natif.
/// </summary>
internal sealed class SelectionProbe
{
    /// <summary>
    /// Indique que la sélection a été confirmée.
    /// </summary>
    public bool Confirmed { get; set; }

    /// <summary>
    /// Indique un champ de mot de passe.
    /// </summary>
    public bool Password { get; set; }

    /// <summary>
    /// Indique que la réponse native est définitive.
    /// </summary>
    internal bool IsNativeAnswerFinal => Password || Confirmed && Text != null;

    /// <summary>
    /// Indique si le champ est en lecture seule, lorsque c'est connu.
    /// </summary>
    public bool? IsReadOnly { get; set; }

    /// <summary>
    /// Position d'ancrage à l'écran.
    /// </summary>
    public int[] ScreenAnchor { get; set; }

    /// <summary>
    /// Indique que la position de la plage est connue.
    /// </summary>
    public bool RangePositionKnown { get; set; }

    /// <summary>
    /// Indique que la sélection peut être remplacée.
    /// </summary>
    internal bool CanReplace => Confirmed && !Password && IsReadOnly == false && RangePositionKnown;

    /// <summary>
    /// Identifiant d'exécution de l'élément.
    /// </summary>
    public string RuntimeId { get; set; }

    /// <summary>
    /// Texte sélectionné.
    /// </summary>
    public string Text { get; set; }

    /// <summary>
    /// Vérifie que le texte inséré a été relu à la position attendue.
    /// </summary>
    /// <param name="position">Suffixe de position attendu.</param>
    /// <param name="observed">Texte relu.</param>
    /// <param name="expected">Texte attendu.</param>
    /// <returns><see langword="true" /> si l'insertion est confirmée; sinon, <see langword="false" />.</returns>
    internal bool ConfirmsInsertedText(string position, string observed, string expected) =>
        CanReplace &&
        !string.IsNullOrEmpty(position) &&
        (RuntimeId?.EndsWith(position, StringComparison.Ordinal) ?? false) &&
        string.Equals(observed, expected, StringComparison.Ordinal);

    /// <summary>
    /// Vérifie qu'une sonde correspond au texte et à l'identité attendus.
    /// </summary>
    /// <param name="expectedText">Texte attendu.</param>
    /// <param name="expectedIdentity">Identité attendue.</param>
    /// <param name="probe">Sonde à vérifier.</param>
    /// <returns><see langword="true" /> si la sonde correspond; sinon, <see langword="false" />.</returns>
    internal static bool SelectionMatches(string expectedText, string expectedIdentity, SelectionProbe probe) =>
        !string.IsNullOrEmpty(expectedIdentity) &&
        probe != null &&
        probe.Confirmed &&
        !probe.Password &&
        probe.Text != null &&
        string.Equals(expectedIdentity, probe.RuntimeId, StringComparison.Ordinal) &&
        string.Equals(NormalizeLines(expectedText), NormalizeLines(probe.Text), StringComparison.Ordinal);

    /// <summary>
    /// Rend un texte dont la longueur correspond aux positions natives du document.
    /// </summary>
    /// <param name="text">Texte lu.</param>
    /// <param name="documentLength">Longueur native du document.</param>
    /// <returns>Texte aligné, ou <see langword="null" /> si aucun alignement n'est possible.</returns>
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
    /// Ramène toutes les fins de ligne à <c>\n</c>.
    /// </summary>
    /// <param name="text">Texte à normaliser.</param>
    /// <returns>Texte normalisé.</returns>
    internal static string NormalizeLines(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
}
