/*
 * Fills the controls from the given or stored settings, switches between three sections, and on
 * Save builds a new settings object from the controls, stores the credentials and settings, hands
 * the object to the callback and closes. The translator key check runs once on load and again on
 * demand, and the proxy test on demand. Both run through RunGuarded under their own guard, and
 * both guards are closed when the window closes, so a check still running then is cancelled and
 * its result dropped.
 */
using App.Translation;
using ClipboardFocus;
using QuickTranslate.Models;
using Translators;

namespace QuickTranslate.Views;

/// <summary>
/// The settings: FoxMT key and fallback, proxy, mouse translation and shortcuts. Save hands the
/// new settings to the window that opened this one; the key check and the proxy test end with it.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The response body, trimmed, is shown as the external address that the test reached through
    /// the proxy.
    /// </summary>
    private const string IpEchoUrl = "https://api.ipify.org";
    /// <summary>
    /// The position in this array picks the section in ShowSection: 0 Translator, 1 Proxy, 2
    /// Hotkeys. The section list's items carry these names as their Tag.
    /// </summary>
    private static readonly string[] SectionNames = ["Translator", "Proxy", "Hotkeys"];
    /// <summary>
    /// A stored type that is not one of these is shown as the first entry, and ReadProxy falls back
    /// to the first entry too.
    /// </summary>
    private static readonly string[] ProxyTypes = ["HTTP", "SOCKS4", "SOCKS5"];
    private readonly SettingsStore _store;
    private readonly AppSettings _settings;
    private readonly Action<AppSettings>? _saved;
    /// <summary>
    /// Each guard lets only one check of its kind run at a time.
    /// </summary>
    private readonly ShutdownGuard _keyCheck = new();
    private readonly ShutdownGuard _proxyTest = new();

    /// <summary>
    /// Without settings they are loaded from the store; saved is told the settings once stored.
    /// </summary>
    internal SettingsWindow(SettingsStore store, AppSettings? settings, Action<AppSettings>? saved)
    {
        InitializeComponent();
        _store = store;
        // _settings is kept for the values Save copies unchanged and for the proxy that the key
        // check uses.
        _settings = settings ?? store.LoadSettings();
        _saved = saved;
        Icon = AppIcons.LoadWindowImage();
        // Both key lists share one array. A combo index equals an index into KeyCodes.Keys, which
        // ShowShortcut and ShortcutOf rely on.
        var keyNames = KeyCodes.Keys.Select(KeyCodes.KeyName).ToArray();
        SelectKey.ItemsSource = keyNames;
        ReplaceKey.ItemsSource = keyNames;
        ProxyTypeCombo.ItemsSource = ProxyTypes;

        FoxMtFallbackCheck.IsChecked = _settings.FoxMtFallbackEnabled;
        MouseSelectionCheck.IsChecked = _settings.MouseSelectionEnabled;
        MouseFullViewCheck.IsChecked = _settings.MouseSelectionFullView;
        SelectAndTranslate.IsChecked = _settings.FieldSelectionAlsoTranslates;
        UnicodeFallbackCheck.IsChecked = _settings.UnicodePasteFallbackEnabled;
        ShowShortcut(SelectKey, SelectMods, _settings.SelectFieldShortcut);
        ShowShortcut(ReplaceKey, ReplaceMods, _settings.ReplaceShortcut);
        ProxyEnabledCheck.IsChecked = _settings.ProxyEnabled;
        ProxyTypeCombo.SelectedItem = ProxyTypes.Contains(_settings.ProxyType) ? _settings.ProxyType : ProxyTypes[0];
        ProxyHostBox.Text = _settings.ProxyHost;
        // Port 0 means unset and shows as an empty box. ReadProxy turns an empty or invalid entry
        // back into 0.
        ProxyPortBox.Text = _settings.ProxyPort == 0 ? "" : _settings.ProxyPort.ToString();
        ProxyUserBox.Text = _settings.ProxyUsername;
        ProxyPasswordBox.Password = _settings.ProxyPassword;
        // Runs after the checkboxes and shortcuts are filled in, because it reads them.
        UpdateFullViewAvailability();
        ShowSection("Translator");
        // An empty typed key makes CheckFoxMtKey use the stored key.
        Loaded += (_, _) => CheckFoxMtKey("");
        Closed += (_, _) =>
        {
            _keyCheck.Close();
            _proxyTest.Close();
        };
    }

    internal void ShowSection(string name)
    {
        // A name that is not listed gives -1, which collapses all three sections and clears the
        // list's selection.
        var index = Array.IndexOf(SectionNames, name);
        TranslatorSection.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        ProxySection.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        HotkeysSection.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
        SectionList.SelectedIndex = index;
        SectionsScroll.ScrollToTop();
    }

    private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SectionList.SelectedItem is ListBoxItem { Tag: string name }) ShowSection(name);
    }

    /// <summary>
    /// The full translator only shows translations of a mouse selection or of a field shortcut
    /// that translates.
    /// </summary>
    private void UpdateFullViewAvailability() =>
        MouseFullViewCheck.IsEnabled = MouseSelectionCheck.IsChecked == true ||
            (SelectKey.SelectedIndex > 0 && SelectAndTranslate.IsChecked == true);

    private void FullViewRule_Changed(object sender, RoutedEventArgs e) => UpdateFullViewAvailability();

    private void SelectKey_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The modifier selected now is passed as the preferred one, so it survives a change of key
        // if it still makes a valid chord.
        RefreshModifiers(SelectKey, SelectMods, ModifiersOf(SelectMods));
        UpdateFullViewAvailability();
    }

    private void ReplaceKey_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RefreshModifiers(ReplaceKey, ReplaceMods, ModifiersOf(ReplaceMods));

    private static void ShowShortcut(ComboBox key, ComboBox modifiers, int shortcut)
    {
        // A stored key that is not in the list gives -1, which is clamped to 0.
        key.SelectedIndex = Math.Max(0, Array.IndexOf(KeyCodes.Keys, KeyCodes.GetKey(shortcut)));
        RefreshModifiers(key, modifiers, KeyCodes.GetModifiers(shortcut));
    }

    /// <summary>
    /// Lists only the modifiers that make a valid chord with the chosen key, keeping the preferred
    /// one when it is among them.
    /// </summary>
    private static void RefreshModifiers(ComboBox key, ComboBox modifiers, int preferred)
    {
        // The clamp covers a SelectedIndex of -1 when nothing is selected.
        var virtualKey = KeyCodes.Keys[Math.Max(0, key.SelectedIndex)];
        modifiers.Items.Clear();
        // The loop index is both a modifier mask and an index into ModifierLabels. Starting at 1
        // means label 0 is never listed.
        for (var mask = 1; mask < KeyCodes.ModifierLabels.Length; mask++)
        {
            if (virtualKey != 0 && KeyCodes.IsValidChord(KeyCodes.Combine(mask, virtualKey)))
                modifiers.Items.Add(KeyCodes.ModifierLabels[mask]);
        }
        // ElementAtOrDefault returns null when preferred is out of range. For preferred 0 it
        // returns a label that was never added, so in both cases the first listed modifier is
        // selected.
        var label = KeyCodes.ModifierLabels.ElementAtOrDefault(preferred);
        modifiers.SelectedItem = label != null && modifiers.Items.Contains(label) ? label
            : modifiers.Items.Count > 0 ? modifiers.Items[0] : null;
        // With no valid modifier the box is disabled and nothing is selected, so ModifiersOf gives
        // 0.
        modifiers.IsEnabled = modifiers.Items.Count > 0;
    }

    private static int ModifiersOf(ComboBox modifiers) =>
        modifiers.SelectedItem is string label ? Array.IndexOf(KeyCodes.ModifierLabels, label) : 0;

    private static int ShortcutOf(ComboBox key, ComboBox modifiers) =>
        KeyCodes.Combine(ModifiersOf(modifiers), KeyCodes.Keys[Math.Max(0, key.SelectedIndex)]);

    private AppSettings ReadProxy(AppSettings target)
    {
        target.ProxyType = ProxyTypeCombo.SelectedItem as string ?? ProxyTypes[0];
        target.ProxyHost = ProxyHostBox.Text.Trim();
        // Text that is not a number, or a number outside 1 to 65535, becomes 0, which Save rejects
        // when the proxy is enabled.
        target.ProxyPort = int.TryParse(ProxyPortBox.Text.Trim(), out var port) && port is > 0 and <= 65535 ? port : 0;
        target.ProxyUsername = ProxyUserBox.Text.Trim();
        target.ProxyPassword = ProxyPasswordBox.Password;
        return target;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectShortcut = ShortcutOf(SelectKey, SelectMods);
            var replaceShortcut = ShortcutOf(ReplaceKey, ReplaceMods);
            // Anything thrown in this block lands in the catch below, which shows the message, and
            // nothing that follows the throw is stored.
            KeyCodes.EnsureDistinct(selectShortcut, replaceShortcut);
            // A new object is built rather than editing _settings. Text size and the pin state and
            // position are not edited here and are copied over from _settings.
            var saved = ReadProxy(new AppSettings
            {
                FoxMtFallbackEnabled = FoxMtFallbackCheck.IsChecked == true,
                MouseSelectionEnabled = MouseSelectionCheck.IsChecked == true,
                MouseSelectionFullView = MouseFullViewCheck.IsChecked == true,
                SelectFieldShortcut = selectShortcut,
                TranslateAfterFieldSelection = SelectAndTranslate.IsChecked == true,
                ReplaceShortcut = replaceShortcut,
                UnicodePasteFallbackEnabled = UnicodeFallbackCheck.IsChecked == true,
                TranslationTextSize = _settings.TranslationTextSize,
                PopupPinned = _settings.PopupPinned,
                PopupLeft = _settings.PopupLeft,
                PopupTop = _settings.PopupTop,
                ProxyEnabled = ProxyEnabledCheck.IsChecked == true,
            });
            // This is checked before anything is stored, so a rejected proxy leaves the
            // credentials and the settings file untouched.
            if (saved.ProxyEnabled && (saved.ProxyHost.Length == 0 || saved.ProxyPort == 0))
                throw new InvalidOperationException("Укажите адрес и порт прокси (1–65535).");
            // An empty key box keeps the stored key; only the delete button removes it.
            if (FoxMtKeyBox.Password.Trim() is { Length: > 0 } key) CredentialStore.SaveFoxMtKey(key);
            // Credentials are stored before the settings file, so if the settings fail to save,
            // the credentials already stored stay stored.
            CredentialStore.SaveProxyPassword(saved.ProxyPassword);
            _store.SaveSettings(saved);
            // The callback receives the same object that was just stored.
            _saved?.Invoke(saved);
            Close();
        }
        catch (Exception exception)
        {
            Logger.Error("Settings were not saved.", exception);
            MessageBox.Show(this, exception.Message, "FoxTranslate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CheckFoxMtKey_Click(object sender, RoutedEventArgs e) => CheckFoxMtKey(FoxMtKeyBox.Password.Trim());

    /// <summary>
    /// Asks the FoxMT server about the typed key, or the stored one when none is typed.
    /// </summary>
    private void CheckFoxMtKey(string typedKey)
    {
        string key;
        // Loading the stored key can throw; its message is then shown as the key status.
        try { key = typedKey.Length > 0 ? typedKey : CredentialStore.LoadFoxMtKey(); }
        catch (Exception exception)
        {
            ShowKeyInfo("● " + exception.Message, null);
            return;
        }
        if (key.Length == 0)
        {
            ShowKeyInfo("Ключ не задан", null);
            return;
        }
        RunGuarded(_keyCheck, () => ShowKeyInfo("Проверяем ключ…", null), async token =>
        {
            // This uses the proxy of the settings the window opened with, not the unsaved fields,
            // unlike the proxy test.
            using var client = new HttpClient(TranslationService.CreateHandler(_settings, _settings.ProxyPassword));
            var info = await new FoxMtTranslator(client, key).GetKeyInfoAsync(token);
            return () => ShowKeyInfo("● Ключ активен", info);
        }, exception => () => ShowKeyInfo("● " + exception.Message, null));
    }

    private void ShowKeyInfo(string status, FoxMtKeyInfo? info)
    {
        FoxMtKeyStatus.Text = status;
        FoxMtKeyInfoPanel.Visibility = info is null ? Visibility.Collapsed : Visibility.Visible;
        if (info is null) return;
        // A missing expiry or limit is shown as unlimited. The expiry is converted to local time.
        FoxMtInfoExpiryText.Text = info.ExpiresAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "Бессрочно";
        FoxMtInfoCharactersText.Text = info.CharacterLimit is { } limit ? $"{limit:N0}" : "Без ограничений";
        FoxMtInfoUsageText.Text = $"{info.CharactersUsed:N0} символов";
        FoxMtInfoRateText.Text = info.RequestsPerMinute is { } rate ? $"{rate} запросов / мин" : "Без ограничений";
    }

    private void DeleteFoxMtKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CredentialStore.DeleteFoxMtKey();
            FoxMtKeyBox.Clear();
            ShowKeyInfo("Ключ не задан", null);
        }
        catch (Exception exception)
        {
            ShowKeyInfo("● " + exception.Message, null);
        }
    }

    /// <summary>
    /// Asks a public IP echo service through the proxy as it is filled in, saved or not.
    /// </summary>
    private void TestProxy_Click(object sender, RoutedEventArgs e)
    {
        // A copy read from the fields, marked enabled whatever the checkbox says. Nothing here is
        // stored.
        var proxy = ReadProxy(new AppSettings { ProxyEnabled = true });
        RunGuarded(_proxyTest, () => ProxyTestStatus.Text = "Проверяем прокси…", async token =>
        {
            using var client = new HttpClient(TranslationService.CreateHandler(proxy, proxy.ProxyPassword))
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
            var address = (await client.GetStringAsync(IpEchoUrl, token)).Trim();
            return () => ProxyTestStatus.Text = "Прокси работает. Внешний IP: " + address;
        }, exception => () => ProxyTestStatus.Text = "Прокси не работает: " + exception.Message);
    }

    /// <summary>
    /// Runs one check at a time under its guard. Closing the window cancels it and drops its
    /// result; a failure shows what failed.
    /// </summary>
    private static async void RunGuarded(
        ShutdownGuard guard, Action started, Func<CancellationToken, Task<Action>> check, Func<Exception, Action> failed)
    {
        // Returns without any effect when the guard refuses, for example while a check of the same
        // kind is still running.
        if (!guard.TryBegin(out var token)) return;
        try
        {
            started();
            Action show;
            try { show = await check(token); }
            catch (Exception exception) when (!token.IsCancellationRequested) { show = failed(exception); }
            // The result goes through the guard with the token, so it is dropped once the window
            // has closed.
            guard.Run(token, show);
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        finally { guard.EndOperation(); }
    }
}
