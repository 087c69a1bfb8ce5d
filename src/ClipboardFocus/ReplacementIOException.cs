namespace ClipboardFocus;

using System;
using System.IO;

/// <summary>
/// ReplacementIOException signale qu'une protection locale a refusé ou rendu indéterminable une écriture.
/// </summary>
internal sealed class ReplacementIOException : IOException
{
    /// <summary>
    /// Initialise l'exception de remplacement.
    /// </summary>
    /// <param name="message">Message à associer à l'exception.</param>
    /// <param name="inner">Exception d'origine à publier par `InnerException`.</param>
    public ReplacementIOException(string message, Exception inner = null)
        : base(message, inner)
    {
    }
}
