namespace App.Translation;

/// <summary>
/// Collects translated parts in source order. Each part keeps the spacing around its source piece,
/// and the whole may not grow past four times the source length plus 64 characters.
/// </summary>
internal sealed class BoundedResponseBuilder(int sourceLength, int parts)
{
    private readonly string?[] _parts = new string?[parts];
    private readonly long _limit = 4L * sourceLength + 64;
    private long _length;

    internal void SetPart(int index, string source, string translated)
    {
        var part = WhitespacePreserver.Preserve(source, translated);
        _length += part.Length - (_parts[index]?.Length ?? 0);
        if (_length > _limit)
        {
            throw new TranslationException("Сервис перевода вернул ответ намного длиннее исходного текста.", true, null);
        }
        _parts[index] = part;
    }

    internal string Join() =>
        Array.IndexOf(_parts, null) < 0
            ? string.Concat(_parts)
            : throw new TranslationException("Сервис перевода вернул не все части перевода.", true, null);
}
