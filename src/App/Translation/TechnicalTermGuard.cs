/*
 * Post-edits a Russian translation so that English technical phrases from the source survive.
 * Localized renderings are turned back into the canonical phrase, but never more times than the
 * source uses that phrase. A separate rule rewrites "форма доверенности" (power-of-attorney form)
 * to a proxy-settings form when the source describes a network proxy form.
 */
using System.Text.RegularExpressions;

namespace App.Translation;

internal static class TechnicalTermGuard
{
    public static string Protect(string source, string? translation)
    {
        // Blank input returns the translation untouched, null included.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(translation)) return translation!;
        var corrected = translation;
        foreach (var phrase in ProtectedPhrases)
        {
            // Cheap substring filter; the word-bounded regex below is the strict test.
            if (!source.Contains(phrase.Canonical, StringComparison.OrdinalIgnoreCase)) continue;
            var canonical = new Regex("(?<![\\p{L}\\p{N}_])" + Regex.Escape(phrase.Canonical) + "(?![\\p{L}\\p{N}_])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            // Example: the source has the phrase twice and the translation keeps it once, so
            // available is 1 and at most one localized variant is converted.
            var available = canonical.Matches(source).Count - canonical.Matches(corrected).Count;
            // Also gives occurrences already in the translation the canonical casing.
            corrected = canonical.Replace(corrected, phrase.Canonical);
            foreach (var variation in phrase.LocalizedVariants)
            {
                if (available <= 0) break;
                // The counter drops on every match, so once it reaches zero the remaining matches
                // keep their text.
                corrected = variation.Replace(corrected, match => available-- > 0 ? phrase.Canonical : match.Value);
            }
        }
        // Needs "proxy form", a network term, and no signing or legal term; $1 keeps the inflected
        // form word.
        if (Regex.IsMatch(source, @"\bproxy form\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
            && Regex.IsMatch(source, @"\b(?:dark fields?|proxy settings|SOCKS5?|IP address|network settings|proxy port)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
            && !Regex.IsMatch(source, @"\b(?:sign(?:ed|ature)?|vot(?:e|ing)|legal|shareholders?|attorney|notary)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            corrected = Regex.Replace(corrected, @"\b(форм[аыуе]|формой)\s+доверенности\b", "$1 настроек прокси", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        return corrected;
    }

    private static readonly ProtectedPhrase[] ProtectedPhrases =
    [
        new("Translation Memory",
        [
            new Regex(@"\bпамят(?:ью|ь|и)\s+перевод(?:ов|а)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
            new Regex(@"\bпереводческ(?:ая|ой|ую)\s+памят(?:ью|ь|и)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
        ]),
        new("FoxTranslate API",
        [
            new Regex(@"\bAPI\s+FoxTranslate\b", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
            new Regex(@"\b(?:интерфейс|API-интерфейс)\s+FoxTranslate\b", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
        ]),
        new("FoxMT Server", [new Regex(@"\bсервер\s+FoxMT\b", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)])
    ];

    private sealed record ProtectedPhrase(string Canonical, Regex[] LocalizedVariants);
}
