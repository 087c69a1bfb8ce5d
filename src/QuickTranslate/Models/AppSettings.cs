/*
 * Holds user preferences that System.Text.Json stores and loads; members marked JsonIgnore, such
 * as the target language and proxy password, stay out of the stored form and keep their in-code
 * values after loading.
 */
namespace QuickTranslate.Models;

using System.Text.Json;
using System.Text.Json.Serialization;
using QuickTranslate.Services;

public sealed class AppSettings
{
    [JsonIgnore]
    public string Provider => "FoxTranslate AI";

    [JsonIgnore]
    internal bool ProfileNeedsRecovery { get; set; }

    [JsonIgnore]
    public string TargetLanguage { get; set; } = "RU";

    [JsonIgnore]
    public bool AutoReverseRuEn { get; set; } = true;

    public bool FoxMtFallbackEnabled { get; set; } = true;

    public bool MouseSelectionEnabled { get; set; } = true;
    public bool MouseSelectionFullView { get; set; } = false;

    public int SelectFieldShortcut { get; set; } = 0;
    public bool? TranslateAfterFieldSelection { get; set; }

    /// <summary>
    /// An explicit TranslateAfterFieldSelection wins; when it is null the answer follows whether a
    /// field-selection shortcut is set, so null with shortcut 0 gives false and null with any
    /// nonzero shortcut gives true.
    /// </summary>
    [JsonIgnore]
    internal bool FieldSelectionAlsoTranslates =>
        TranslateAfterFieldSelection ?? SelectFieldShortcut != 0;

    public int ReplaceShortcut { get; set; } = 0;
    public bool UnicodePasteFallbackEnabled { get; set; } = true;

    private int _translationTextSize = 16;

    public const int MinTextSize = 14;

    public const int MaxTextSize = 22;

    public int TranslationTextSize
    {
        get => _translationTextSize;
        // Out-of-range sizes are pulled to the nearest bound instead of rejected, so 30 is stored
        // as 22 and 10 as 14, including values arriving from the stored settings.
        set => _translationTextSize = Math.Clamp(value, MinTextSize, MaxTextSize);
    }

    public bool PopupPinned { get; set; } = false;
    public double? PopupLeft { get; set; }
    public double? PopupTop { get; set; }

    public bool ProxyEnabled { get; set; } = false;
    public string ProxyType { get; set; } = "HTTP";
    public string ProxyHost { get; set; } = string.Empty;
    public int ProxyPort { get; set; } = 0;
    public string ProxyUsername { get; set; } = string.Empty;

    [JsonIgnore]
    public string ProxyPassword { get; set; } = string.Empty;

    public int SettingsVersion { get; set; } = 27;
}
