namespace ClipboardFocus;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// ReplacementFocusResult records where focus ended up after a replacement, and whether that confirms the original field.
/// </summary>
internal readonly struct ReplacementFocusResult : IEquatable<ReplacementFocusResult>
{
    /// <summary>
    /// Creates the focus result.
    /// </summary>
    /// <param name="initial">Initial classification.</param>
    /// <param name="final">Final classification.</param>
    /// <param name="observed">Focus observed last.</param>
    /// <param name="requestedActivation">Whether an activation was requested.</param>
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
    /// Initial focus classification.
    /// </summary>
    public FocusState Initial { get; init; }

    /// <summary>
    /// Final focus classification.
    /// </summary>
    public FocusState Final { get; init; }

    /// <summary>
    /// Focus observed last.
    /// </summary>
    public FocusSnapshot Observed { get; init; }

    /// <summary>
    /// Whether an activation was requested.
    /// </summary>
    public bool RequestedActivation { get; init; }

    /// <summary>
    /// Tells that the final focus is on the original text field.
    /// </summary>
    public bool Confirmed => Final == FocusState.OriginalField;

    /// <summary>
    /// Gives a stable description of the result.
    /// </summary>
    /// <returns>Canonical description of the fields.</returns>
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
    /// Compares two results.
    /// </summary>
    /// <param name="left">First value.</param>
    /// <param name="right">Second value.</param>
    /// <returns><see langword="true" /> if the values differ; otherwise, <see langword="false" />.</returns>
    public static bool operator !=(ReplacementFocusResult left, ReplacementFocusResult right) => !(left == right);
    /// <summary>
    /// Compares two results.
    /// </summary>
    /// <param name="left">First value.</param>
    /// <param name="right">Second value.</param>
    /// <returns><see langword="true" /> if the values are identical; otherwise, <see langword="false" />.</returns>
    public static bool operator ==(ReplacementFocusResult left, ReplacementFocusResult right) => left.Equals(right);
    /// <summary>
    /// Gives the hash code of the result.
    /// </summary>
    /// <returns>Hash code computed from the value's fields.</returns>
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
    /// Tells whether the result equals another object.
    /// </summary>
    /// <param name="obj">Object to compare.</param>
    /// <returns><see langword="true" /> if the values are identical; otherwise, <see langword="false" />.</returns>
    public override bool Equals(object obj) => obj is ReplacementFocusResult other && Equals(other);
    /// <summary>
    /// Compares two results.
    /// </summary>
    /// <param name="other">Value to compare.</param>
    /// <returns><see langword="true" /> if the values are identical; otherwise, <see langword="false" />.</returns>
    public bool Equals(ReplacementFocusResult other) =>
        EqualityComparer<FocusState>.Default.Equals(Initial, other.Initial) &&
        EqualityComparer<FocusState>.Default.Equals(Final, other.Final) &&
        EqualityComparer<FocusSnapshot>.Default.Equals(Observed, other.Observed) &&
        EqualityComparer<bool>.Default.Equals(RequestedActivation, other.RequestedActivation);

    /// <summary>
    /// Splits the result into its components.
    /// </summary>
    /// <param name="Initial">Initial component.</param>
    /// <param name="Final">Final component.</param>
    /// <param name="Observed">Observed component.</param>
    /// <param name="RequestedActivation">RequestedActivation component.</param>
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
