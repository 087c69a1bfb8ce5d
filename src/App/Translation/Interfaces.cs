/*
 * Declares the translation contract, in which a named provider turns text into a TranslationResult
 * for a target language, plus small enums for feedback phase, shortcut action and key-handling
 * outcome.
 */
using System.Threading;
using System.Threading.Tasks;
using QuickTranslate.Models;

namespace App.Translation;

internal enum KeyboardFeedbackPhase
{
    Hidden,
    Translating,
    Inserting,
    Error
}

internal interface ITranslationProvider
{
    string Name { get; }

    Task<TranslationResult> TranslateAsync(string text, string targetLanguage, CancellationToken cancellationToken = default);
}

internal enum ShortcutAction
{
    SelectField,
    Replace
}

internal enum KeyInputResult
{
    Pass,
    Registered,
    SuppressRepeat
}
