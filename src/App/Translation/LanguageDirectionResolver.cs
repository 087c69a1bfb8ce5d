/*
 * Decides and checks the direction of RU ↔ EN translation by classifying text as Cyrillic, Latin
 * or unknown. DetectScript walks the text char by char and groups word characters into tokens.
 * FlushWord tallies each token as a Cyrillic or Latin word, while IsIgnorableToken drops Latin
 * tokens such as acronyms, identifiers, paths and technical terms so they do not outvote the
 * surrounding language. ResolveTargetLanguage and ResolveMyMemoryLanguage use that classification
 * to pick a target or source code. ValidateChunk uses it, along with length and echo heuristics,
 * to reject provider output that looks untranslated or truncated, and language codes pass through
 * NormalizeLanguageCode before comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Translation
{
    internal static class LanguageDirectionResolver
    {
        /// <summary>
        /// Supported targets, looked up after NormalizeLanguageCode has already uppercased and cut
        /// the code, so ValidateTargetLanguage accepts RU and EN with any region suffix.
        /// </summary>
        private static readonly HashSet<string> CommonTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RU",
            "EN"
        };

        /// <summary>
        /// Latin words that IsIgnorableToken excludes, so a Russian sentence mentioning docker or
        /// json still counts as Cyrillic; matched case-insensitively after TrimPunctuation strips
        /// surrounding quotes and brackets.
        /// </summary>
        private static readonly HashSet<string> DirectionNeutralLatinTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "api", "http", "https", "json", "xml", "sql", "ssh", "ssl", "tls", "tcp", "udp", "gpu", "cpu", "ram",
            "foxmt", "foxtranslate", "qwen", "docker", "nginx", "windows", "linux", "powershell", "github", "postgres",
            "postgresql", "unicode", "utf", "utf8", "emoji", "emojis"
        };

        /// <summary>
        /// Product names that DetectScript blanks out, only when the text already contains
        /// Cyrillic, so a Russian sentence naming Microsoft Excel is not pulled toward Latin; each
        /// match becomes a space so neighbouring words stay separate.
        /// </summary>
        private static readonly Regex ProductNames = new Regex(
            @"\b(?:Visual Studio(?: (?:Community|Professional|Enterprise|Code))?(?: Edition)?|Microsoft (?:Office|SQL Server|Visual Studio|Windows|Teams|Word|Excel|Edge)(?: Professional)?|Adobe (?:Acrobat|Photoshop)(?: Pro)?)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Result of DetectScript; Unknown covers text with no Latin or Cyrillic letters and mixes
        /// too balanced to call.
        /// </summary>
        private enum LanguageScript
        {
            Unknown = 0,
            Cyrillic = 1,
            Latin = 2
        }

        /// <summary>
        /// Returns the normalized code, so "ru-RU" or " en " yield "RU" or "EN"; anything else,
        /// including null, which normalizes to an empty string, throws TranslationException quoting
        /// the caller's original input.
        /// </summary>
        public static string ValidateTargetLanguage(string language)
        {
            string normalized = NormalizeLanguageCode(language);
            if (!CommonTargets.Contains(normalized))
            {
                throw new TranslationException("Неподдерживаемый язык перевода: " + language + ".");
            }

            return normalized;
        }

        /// <summary>
        /// The target is checked first, so an unsupported language is reported before an unknown
        /// provider; provider names must match exactly, including case.
        /// </summary>
        public static void ValidateProvider(string? provider, string targetLanguage)
        {
            ValidateTargetLanguage(targetLanguage);
            if (provider != "FoxTranslate AI" && provider != "MyMemory")
            {
                throw new TranslationException("Неизвестный переводчик.");
            }
        }

        /// <summary>
        /// Returns the lowercase source code MyMemory needs: Cyrillic text gives "ru", Latin gives
        /// "en", and Unknown text is assumed to be the opposite of the target. Example: Latin text
        /// with target "RU" gives "en", while Cyrillic text with target "ru-RU" gives "ru", which
        /// equals the target and throws.
        /// </summary>
        public static string ResolveMyMemoryLanguage(string sourceText, string targetLanguage)
        {
            string target = NormalizeLanguageCode(targetLanguage).ToLowerInvariant();
            if (target != "ru" && target != "en")
            {
                throw new TranslationException("MyMemory в FoxTranslate используется только для RU ↔ EN.");
            }

            LanguageScript script = DetectScript(sourceText);
            string source = script == LanguageScript.Cyrillic ? "ru" : script == LanguageScript.Latin ? "en" : target == "ru" ? "en" : "ru";
            if (source == target)
            {
                throw new TranslationException($"MyMemory определил исходный текст как {source.ToUpperInvariant()}, то есть он уже совпадает с целевым языком {target.ToUpperInvariant()}. " + "Выберите противоположный язык или включите автоматическое RU ↔ EN.");
            }

            return source;
        }

        /// <summary>
        /// With autoSwitch off the validated target is returned unchanged. With it on, text already
        /// in the target's script flips it: RU with Cyrillic text becomes EN, EN with Latin text
        /// becomes RU, and Unknown text keeps the requested target.
        /// </summary>
        public static string ResolveTargetLanguage(string sourceText, string targetLanguage, bool autoSwitch)
        {
            string result = ValidateTargetLanguage(targetLanguage);
            if (!autoSwitch || (result != "RU" && result != "EN"))
            {
                return result;
            }

            LanguageScript script = DetectScript(sourceText);
            if (result == "RU" && script == LanguageScript.Cyrillic)
            {
                return "EN";
            }

            if (result == "EN" && script == LanguageScript.Latin)
            {
                return "RU";
            }

            return result;
        }

        /// <summary>
        /// True only when autoSwitch is on and the provider's detected source, after normalization,
        /// equals a RU or EN target; "ru-RU" against "RU" gives true, and a null detection
        /// normalizes to an empty string and gives false.
        /// </summary>
        public static bool IsSourceSameAsTarget(string targetLanguage, string? detectedSourceLanguage, bool autoSwitch)
        {
            if (!autoSwitch)
            {
                return false;
            }

            string target = NormalizeLanguageCode(targetLanguage);
            string detected = NormalizeLanguageCode(detectedSourceLanguage);
            return (target == "RU" || target == "EN") && detected == target;
        }

        /// <summary>
        /// Any code other than RU, including null or an unsupported one, maps to "RU".
        /// </summary>
        public static string GetOppositeLanguage(string language)
        {
            return NormalizeLanguageCode(language) == "RU" ? "EN" : "RU";
        }

        /// <summary>
        /// Throws TranslationException when a provider's chunk looks untranslated or truncated;
        /// chunkIndex is zero-based and shown one-based in messages. A blank source passes
        /// silently, while a blank translation of a non-blank source fails. The checks then run in
        /// order: echoed common words, suspiciously short output, a normalized echo of the whole
        /// source, and a translation with no letter of the target's script.
        /// </summary>
        public static void ValidateChunk(string? sourceText, string translatedText, string targetLanguage, string? detectedSourceLanguage, string providerName, int chunkIndex, int chunkCount)
        {
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(translatedText))
            {
                throw new TranslationException($"{providerName} вернул пустой фрагмент перевода ({chunkIndex + 1}/{chunkCount}).", true, null);
            }

            // Trailing sentence punctuation is dropped so "Hello!" reaches the switch as "hello".
            string trimmedSource = sourceText.Trim().TrimEnd('.', '!', '?').ToLowerInvariant();
            bool isCommonWord;
            switch (trimmedSource)
            {
                default:
                    isCommonWord = false;
                    break;
                case "hi":
                case "no":
                case "да":
                case "hello":
                case "yes":
                case "bye":
                case "нет":
                case "thanks":
                case "привет":
                case "спасибо":
                    isCommonWord = true;
                    break;
            }

            // Example: source "Привет." and translation "привет" both reduce to "привет", and the
            // ignore-case match shows the word came back untranslated.
            if (isCommonWord && string.Equals(trimmedSource, translatedText.Trim().TrimEnd('.', '!', '?'), StringComparison.OrdinalIgnoreCase))
            {
                throw new TranslationException($"{providerName} вернул исходное слово без перевода.", true, null);
            }

            int sourceLetters = sourceText.Count(char.IsLetter);
            int translatedLetters = translatedText.Count(char.IsLetter);
            // Only sources of 120 letters or more are checked. Example: 500 source letters need at
            // least max(16, 60) = 60 translated letters; at 120 letters 14.4 truncates to 14, so
            // the floor of 16 applies.
            if (sourceLetters >= 120 && translatedLetters < Math.Max(16, (int)(sourceLetters * 0.12)))
            {
                throw new TranslationException($"{providerName} вернул подозрительно короткий фрагмент {chunkIndex + 1}/{chunkCount} " + $"({translatedLetters} букв для {sourceLetters} букв исходника).", true, null);
            }

            // Only sources with at least 18 letters and three words are compared, so short phrases
            // and names that may stay the same are not flagged; NormalizeForComparison ignores
            // case, punctuation and extra spacing, so "Hello, world  again" equals "hello world
            // again".
            if (sourceLetters >= 18 && HasThreeOrMoreWords(sourceText))
            {
                string normalizedSource = NormalizeForComparison(sourceText);
                string normalizedTranslation = NormalizeForComparison(translatedText);
                if (normalizedSource.Length >= 18 && string.Equals(normalizedSource, normalizedTranslation, StringComparison.OrdinalIgnoreCase))
                {
                    throw new TranslationException($"{providerName} вернул исходный текст без перевода во фрагменте {chunkIndex + 1}/{chunkCount}.", true, null);
                }
            }

            // These checks need at least 12 source letters and fire only when the translation has
            // no letter at all of the target script, so a partly translated chunk passes.
            string target = NormalizeLanguageCode(targetLanguage);
            LanguageScript script = DetectScript(sourceText);
            if (target == "RU" && script == LanguageScript.Latin && CountCyrillic(translatedText) == 0 && sourceLetters >= 12)
            {
                throw new TranslationException($"{providerName} не перевёл фрагмент {chunkIndex + 1}/{chunkCount} на русский язык.", true, null);
            }

            if (target == "EN" && script == LanguageScript.Cyrillic && CountLatin(translatedText) == 0 && sourceLetters >= 12)
            {
                throw new TranslationException($"{providerName} не перевёл фрагмент {chunkIndex + 1}/{chunkCount} на английский язык.", true, null);
            }
        }

        /// <summary>
        /// Single-segment variant that skips validation when either text is blank instead of
        /// throwing on an empty translation, and reports the chunk as 1/1.
        /// </summary>
        public static void ValidateSegment(string sourceText, string? translatedText, string targetLanguage, string? detectedSourceLanguage, string providerName)
        {
            if (!string.IsNullOrWhiteSpace(sourceText) && !string.IsNullOrWhiteSpace(translatedText))
            {
                ValidateChunk(sourceText, translatedText, targetLanguage, detectedSourceLanguage, providerName, 0, 1);
            }
        }

        /// <summary>
        /// Uppercases and keeps only the part before the first hyphen or underscore: " en-us "
        /// gives "EN". A separator at position 0 is not cut, so "-EN" stays "-EN"; null becomes an
        /// empty string.
        /// </summary>
        public static string NormalizeLanguageCode(string language)
        {
            string code = (language ?? string.Empty).Trim().ToUpperInvariant();
            int separator = code.IndexOfAny(new[] { '-', '_' });
            return (separator <= 0) ? code : code.Substring(0, separator);
        }

        /// <summary>
        /// Counts runs of non-whitespace characters and stops at the third; punctuation counts as a
        /// word here, so "a - b" has three words.
        /// </summary>
        private static bool HasThreeOrMoreWords(string s)
        {
            int words = 0;
            bool inWord = false;
            foreach (char c in s)
            {
                if (char.IsWhiteSpace(c))
                {
                    inWord = false;
                    continue;
                }

                if (!inWord)
                {
                    words++;
                    if (words == 3)
                    {
                        return true;
                    }

                    inWord = true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps letters and digits in lowercase and collapses each whitespace run into one space,
        /// dropping everything else; punctuation between letters without spaces joins them, so
        /// "e-mail" becomes "email".
        /// </summary>
        private static string NormalizeForComparison(string s)
        {
            StringBuilder builder = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
                else if (char.IsWhiteSpace(c) && builder.Length > 0 && builder[builder.Length - 1] != ' ')
                {
                    builder.Append(' ');
                }
            }

            return builder.ToString().Trim();
        }

        private static int CountCyrillic(string s)
        {
            // U+0400 to U+052F spans the Cyrillic and Cyrillic Supplement blocks; the same range
            // is used in DetectScript.
            return s.Count((char c) => c >= '\u0400' && c <= '\u052f');
        }

        private static int CountLatin(string s)
        {
            // Only ASCII letters count, so accented Latin letters are not Latin here.
            return s.Count((char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));
        }

        /// <summary>
        /// Decides in stages. If only one script appears at all, it wins outright; otherwise the
        /// FlushWord totals, which leave out ignorable Latin tokens, are compared by exclusivity,
        /// then by a 60 percent share of letters, then by a lead of at least two words. Example:
        /// "Запусти docker и API" mixes scripts, but both Latin tokens are ignorable, so only
        /// Cyrillic letters are counted and the result is Cyrillic.
        /// </summary>
        private static LanguageScript DetectScript(string s)
        {
            if (s.Any((char c) => c >= '\u0400' && c <= '\u052f'))
            {
                s = ProductNames.Replace(s, " ");
            }

            int rawCyrillic = 0;
            int rawLatin = 0;
            int cyrillicLetters = 0;
            int latinLetters = 0;
            int cyrillicWords = 0;
            int latinWords = 0;
            int wordCyrillic = 0;
            int wordLatin = 0;
            StringBuilder word = new StringBuilder();
            foreach (char c in s)
            {
                // Underscore, equals, slashes, dot, colon and backtick stay inside tokens so
                // paths, URLs and identifiers reach IsIgnorableToken whole; any other
                // non-alphanumeric char, including spaces and hyphens, ends the token.
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '=' && c != '/' && c != '\\' && c != '.' && c != ':' && c != '`')
                {
                    FlushWord(ref cyrillicLetters, ref latinLetters, ref cyrillicWords, ref latinWords, ref wordCyrillic, ref wordLatin, ref word);
                    continue;
                }

                word.Append(c);
                if (c >= '\u0400' && c <= '\u052f')
                {
                    rawCyrillic++;
                    wordCyrillic++;
                }
                else if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    rawLatin++;
                    wordLatin++;
                }
            }

            FlushWord(ref cyrillicLetters, ref latinLetters, ref cyrillicWords, ref latinWords, ref wordCyrillic, ref wordLatin, ref word);
            if (rawCyrillic > 0 && rawLatin == 0)
            {
                return LanguageScript.Cyrillic;
            }

            if (rawLatin > 0 && rawCyrillic == 0)
            {
                return LanguageScript.Latin;
            }

            if (rawCyrillic == 0 && rawLatin == 0)
            {
                return LanguageScript.Unknown;
            }

            if (cyrillicLetters > 0 && latinLetters == 0)
            {
                return LanguageScript.Cyrillic;
            }

            if (latinLetters > 0 && cyrillicLetters == 0)
            {
                return LanguageScript.Latin;
            }

            int letters = cyrillicLetters + latinLetters;
            if (letters == 0)
            {
                return LanguageScript.Unknown;
            }

            // Example: 7 Cyrillic and 3 Latin counted letters give 0.7, so Cyrillic; 5 and 5 fall
            // through to the word comparison, where three Cyrillic words against one Latin word
            // still give Cyrillic.
            if ((double)cyrillicLetters / letters >= 0.6)
            {
                return LanguageScript.Cyrillic;
            }

            if ((double)latinLetters / letters >= 0.6)
            {
                return LanguageScript.Latin;
            }

            if (cyrillicWords >= latinWords + 2)
            {
                return LanguageScript.Cyrillic;
            }

            if (latinWords >= cyrillicWords + 2)
            {
                return LanguageScript.Latin;
            }

            return LanguageScript.Unknown;
        }

        internal static bool IsAcronym(string s)
        {
            // Needs 2 to 24 letters, all uppercase, ignoring non-letters, so "HTTP2" qualifies
            // while a single-letter token does not.
            char[] letters = s.Where(char.IsLetter).ToArray();
            if (letters.Length >= 2 && letters.Length <= 24)
            {
                return letters.All(char.IsUpper);
            }

            return false;
        }

        internal static bool IsCamelCase(string s)
        {
            // Needs a lowercase letter anywhere and an uppercase letter after the first char, so
            // "iPhone" and "getValue" match but "Hello" and "HELLO" do not.
            if (s.Length < 3)
            {
                return false;
            }

            return s.Any(char.IsLower) && s.Skip(1).Any(char.IsUpper);
        }

        internal static string TrimPunctuation(string s)
        {
            return s.Trim('`', '\'', '"', '(', ')', '[', ']', '{', '}', '<', '>', ',', '.', ';', ':', '!', '?');
        }

        /// <summary>
        /// A token is ignorable when, after trimming surrounding punctuation, it is empty, a
        /// neutral term, an acronym, camelCase, contains a digit, or contains a path or code
        /// separator such as "file.txt".
        /// </summary>
        internal static bool IsIgnorableToken(string s)
        {
            string token = TrimPunctuation(s);
            if (token.Length == 0)
            {
                return true;
            }

            if (DirectionNeutralLatinTerms.Contains(token))
            {
                return true;
            }

            if (IsAcronym(token))
            {
                return true;
            }

            if (IsCamelCase(token))
            {
                return true;
            }

            if (token.Any(char.IsDigit))
            {
                return true;
            }

            if (token.Contains('_') || token.Contains('=') || token.Contains('/') || token.Contains('\\') || token.Contains('.') || token.Contains(':'))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Closes the current token: the script with more letters claims it as one word and adds
        /// its letters, but a Latin-majority token accepted by IsIgnorableToken adds nothing. A
        /// tie, such as "abвг" or a digit-only token, adds its letters to both totals without
        /// counting a word. The per-token counters and buffer are then reset.
        /// </summary>
        private static void FlushWord(ref int cyrillicLetters, ref int latinLetters, ref int cyrillicWords, ref int latinWords, ref int wordCyrillic, ref int wordLatin, ref StringBuilder word)
        {
            if (wordCyrillic > wordLatin && wordCyrillic > 0)
            {
                cyrillicWords++;
                cyrillicLetters += wordCyrillic;
            }
            else if (wordLatin > wordCyrillic && wordLatin > 0)
            {
                if (!IsIgnorableToken(word.ToString()))
                {
                    latinWords++;
                    latinLetters += wordLatin;
                }
            }
            else
            {
                cyrillicLetters += wordCyrillic;
                latinLetters += wordLatin;
            }

            wordCyrillic = 0;
            wordLatin = 0;
            word.Clear();
        }
    }
}
