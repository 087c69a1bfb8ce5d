namespace App.Translation;

/// <summary>
/// A translation failure with a message for the user. AllowFallback says whether another service
/// may still be tried; StatusHint is the short text a cooldown shows.
/// </summary>
internal sealed class TranslationException : Exception
{
    public TranslationException(string message) : this(message, false, null)
    {
    }

    public TranslationException(string message, bool allowFallback, Exception? inner) : base(message, inner) =>
        AllowFallback = allowFallback;

    public bool AllowFallback { get; }

    public string? StatusHint { get; init; }
}
