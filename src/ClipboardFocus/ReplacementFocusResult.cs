namespace ClipboardFocus;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// ReplacementFocusResult enregistre la preuve terminale de Confirmation observée par une exécution.
/// </summary>
internal readonly struct ReplacementFocusResult : IEquatable<ReplacementFocusResult>
{
    /// <summary>
    /// Initialise le résultat de focus.
    /// </summary>
    /// <param name="initial">Classification initiale.</param>
    /// <param name="final">Classification finale.</param>
    /// <param name="observed">Focus observé en dernier.</param>
    /// <param name="requestedActivation">Indique si une activation a été demandée.</param>
    public ReplacementFocusResult(
        FocusState initial,
        FocusState final,
        FocusSnapshot observed,
        bool requestedActivation)
    {
        Initial = initial;
        Final = final;
        Observed = observed;
        RequestedActivation = requestedActivation;
    }

    /// <summary>
    /// Érit Initial.
    /// </summary>
    public FocusState Initial { get; init; }

    /// <summary>
    /// Érit Final.
    /// </summary>
    public FocusState Final { get; init; }

    /// <summary>
    /// Érit Observed.
    /// </summary>
    public FocusSnapshot Observed { get; init; }

    /// <summary>
    /// Érit RequestedActivation.
    /// </summary>
    public bool RequestedActivation { get; init; }

    /// <summary>
    /// Indique que le focus final pointe le champ texte original.
    /// </summary>
    public bool Confirmed => Final == FocusState.OriginalField;

    /// <summary>
    /// Produit une représentation stable de l'évidence.
    /// </summary>
    /// <returns>Description canonique des champs.</returns>
    public override string ToString()
    {
        // The output mirrors the record-style format "ReplacementFocusResult { Initial = …, … }",
        // so log lines read the same as those of generated records.
        StringBuilder builder = new StringBuilder();
        builder.Append(nameof(ReplacementFocusResult));
        builder.Append(" { ");

        // PrintMembers always returns true here, so a space always precedes the closing brace.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Initial = ");
        builder.Append(Initial);
        builder.Append(", Final = ");
        builder.Append(Final);
        builder.Append(", Observed = ");
        builder.Append(Observed);
        builder.Append(", RequestedActivation = ");
        builder.Append(RequestedActivation);
        // Confirmed is printed but is derived from Final, so it adds no separate state to the
        // text.
        builder.Append(", Confirmed = ");
        builder.Append(Confirmed);
        return true;
    }

    /// <summary>
    /// Compare les valeurs de Finalité.
    /// </summary>
    /// <param name="left">Première valeur.</param>
    /// <param name="right">Deuxième valeur.</param>
    /// <returns><see langword="true" /> si les valeurs diffèrent; sinon, <see langword="false" />.</returns>
    public static bool operator !=(ReplacementFocusResult left, ReplacementFocusResult right) => !(left == right);
    /// <summary>
    /// Compare les valeurs de Finalité.
    /// </summary>
    /// <param name="left">Première valeur.</param>
    /// <param name="right">Deuxième valeur.</param>
    /// <returns><see langword="true" /> si les valeurs sont identiques; sinon, <see langword="false" />.</returns>
    public static bool operator ==(ReplacementFocusResult left, ReplacementFocusResult right) => left.Equals(right);
    /// <summary>
    /// Produit le code de distribution de Finalité.
    /// </summary>
    /// <returns>Code de distribution calculé à partir des champs de la valeur.</returns>
    public override int GetHashCode()
    {
        // Confirmed is left out of the hash because it follows from Final; equal values therefore
        // still hash alike.
        int hash = EqualityComparer<FocusState>.Default.GetHashCode(Initial);
        // Multiplication is unchecked by default, so overflow wraps instead of throwing; keep the
        // field order, since the result depends on it.
        hash = hash * -1521134295 + EqualityComparer<FocusState>.Default.GetHashCode(Final);
        hash = hash * -1521134295 + EqualityComparer<FocusSnapshot>.Default.GetHashCode(Observed);
        hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(RequestedActivation);
        return hash;
    }

    /// <summary>
    /// Vérifie si la valeur de Finalité est égale à un autre objet.
    /// </summary>
    /// <param name="obj">Objet à comparer.</param>
    /// <returns><see langword="true" /> si les valeurs sont identiques; sinon, <see langword="false" />.</returns>
    public override bool Equals(object obj) => obj is ReplacementFocusResult other && Equals(other);
    /// <summary>
    /// Compare les valeurs de Finalité.
    /// </summary>
    /// <param name="other">Valeur à comparer.</param>
    /// <returns><see langword="true" /> si les valeurs sont identiques; sinon, <see langword="false" />.</returns>
    public bool Equals(ReplacementFocusResult other) =>
        EqualityComparer<FocusState>.Default.Equals(Initial, other.Initial) &&
        EqualityComparer<FocusState>.Default.Equals(Final, other.Final) &&
        EqualityComparer<FocusSnapshot>.Default.Equals(Observed, other.Observed) &&
        EqualityComparer<bool>.Default.Equals(RequestedActivation, other.RequestedActivation);

    /// <summary>
    /// Décompose Finalité en ses composants.
    /// </summary>
    /// <param name="Initial">Composant Initial.</param>
    /// <param name="Final">Composant Final.</param>
    /// <param name="Observed">Composant Observed.</param>
    /// <param name="RequestedActivation">Composant RequestedActivation.</param>
    public void Deconstruct(
        out FocusState Initial,
        out FocusState Final,
        out FocusSnapshot Observed,
        out bool RequestedActivation)
    {
        // The parameters shadow the properties, so "this." is needed to read the properties
        // instead of assigning the parameters to themselves.
        Initial = this.Initial;
        Final = this.Final;
        Observed = this.Observed;
        RequestedActivation = this.RequestedActivation;
    }
}
