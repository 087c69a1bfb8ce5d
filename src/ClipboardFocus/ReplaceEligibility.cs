namespace ClipboardFocus;

using App.Translation;
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// ReplaceEligibility vérifie qu'une session de sélection peut encore recevoir le remplacement.
/// </summary>
internal static class ReplaceEligibility
{
    /// <summary>
    /// Exécute l'opération demandée.
    /// </summary>
    /// <param name="session">Session de sélection capturée.</param>
    /// <param name="current">Référence permettant de vérifier si l'action ne doit plus être appliquée.</param>
    /// <param name="token">Demande d'annulation.</param>
    /// <returns>Tâche indiquant si le remplacement reste admissible.</returns>
    internal static async Task<bool> IsReplaceEligibleAsync(
        SelectionSession session,
        Func<bool> current,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The cheap checks run before the awaited check, so a stale or non-replaceable session
        // never runs it.
        if (!current() || !session.Initial.CanReplace)
        {
            return false;
        }

        try
        {
            await session.RunCheck(token, true);
        }
        catch (SelectionExpiredException)
        {
            // Only an expired selection means "not eligible"; any other exception from RunCheck
            // reaches the caller.
            return false;
        }

        // Currency is checked again because the operation may have been superseded while the check
        // was awaited.
        return current();
    }
}
