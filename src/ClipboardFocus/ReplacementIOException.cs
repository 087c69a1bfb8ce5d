namespace ClipboardFocus;

using System;
using System.IO;

/// <summary>
/// ReplacementIOException reports that a local safeguard refused a write or left its outcome unknown.
/// </summary>
internal sealed class ReplacementIOException : IOException
{
    /// <summary>
    /// Creates the replacement exception.
    /// </summary>
    /// <param name="message">Message of the exception.</param>
    /// <param name="inner">Original exception, exposed as `InnerException`.</param>
    public ReplacementIOException(string message, Exception inner = null)
        : base(message, inner)
    {
    }
}
