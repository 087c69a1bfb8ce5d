/*
 * Loads and saves application settings as indented JSON under ApplicationData, preferring the
 * current directory over a legacy one. Before reading, LoadSettings deletes obsolete
 * translation-memory files, calls CredentialStore.Delete and strips retired keys from the legacy
 * file. The chosen file is read both as a raw JsonObject, for key checks, and as a typed
 * AppSettings. A plaintext ProxyPassword is moved into CredentialStore. Old versions, the legacy
 * path or retired keys trigger a rewrite through SaveSettings or an in-place strip, and every
 * write goes through a temp file that is then moved over the target.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClipboardFocus;
using QuickTranslate.Models;

namespace App.Translation;

internal sealed class SettingsStore
{
    private const int CurrentSettingsVersion = 27;
    private readonly string _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FoxTranslate");
    private readonly string _legacyDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuickTranslate");
    private string SettingsPath => Path.Combine(_directory, "settings.json");
    private string LegacySettingsPath => Path.Combine(_legacyDirectory, "settings.json");

    public AppSettings LoadSettings()
    {
        try
        {
            CleanupTranslationMemoryFiles();
            try { CredentialStore.Delete(); }
            catch (Exception ex) { Logger.Error("Could not remove obsolete translator credential.", ex); }
            MigratePasswordFile(LegacySettingsPath);
            var path = FirstExistingSettingsPath();
            if (path is null)
                return new AppSettings { ProxyPassword = CredentialStore.LoadProxyPassword() };
            var json = File.ReadAllText(path);
            // Anything other than a JSON object throws into the recovery path below.
            var root = JsonNode.Parse(json) as JsonObject ?? throw new JsonException("Expected settings object.");
            var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            settings.ProxyPassword = CredentialStore.LoadProxyPassword();
            var strippedLegacyKeys = RemoveLegacyKeys(root);
            var foundMachinePassword = root.TryGetPropertyValue("ProxyPassword", out var legacyPasswordNode);
            var passwordMigrationComplete = true;
            // A non-empty string ProxyPassword in the file is saved to CredentialStore and
            // overrides the stored one. If that save fails, the flag below blocks the full
            // rewrite, so the password stays in the file for the next attempt.
            if (foundMachinePassword && legacyPasswordNode is JsonValue legacyPasswordValue && legacyPasswordValue.TryGetValue(out string? legacyPassword)
                    && !string.IsNullOrEmpty(legacyPassword))
            {
                try
                {
                    CredentialStore.SaveProxyPassword(legacyPassword);
                    settings.ProxyPassword = legacyPassword;
                }
                catch (Exception ex)
                {
                    passwordMigrationComplete = false;
                    Logger.Error("Proxy password migration deferred.", ex);
                }
            }
            var migrationRequired = settings.SettingsVersion < CurrentSettingsVersion || path != SettingsPath
                || foundMachinePassword || root.ContainsKey("FoxMtBaseUrl") || root.ContainsKey("FoxMtCertificateSha256")
                || root.ContainsKey("FoxMtAllowTraining") || root.ContainsKey("FoxMtAllowMemory") || root.ContainsKey("LocalTranslationMemoryEnabled")
                || root.ContainsKey("TargetLanguage") || root.ContainsKey("AutoReverseRuEn");
            if (migrationRequired || strippedLegacyKeys)
            {
                try
                {
                    // Once the password is migrated, SaveSettings writes the typed settings to the
                    // current path. Otherwise only the retired keys are stripped from the file
                    // that was read, and ProxyPassword stays in it. If migration is needed but no
                    // retired keys were found, nothing is written and the check repeats on the
                    // next load.
                    if (migrationRequired && passwordMigrationComplete)
                        SaveSettings(settings);
                    else if (strippedLegacyKeys)
                        WriteTextAtomically(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
                catch (Exception ex) { Logger.Error("Settings migration will be retried on next load.", ex); }
            }
            return settings;
        }
        catch (Exception ex)
        {
            // A corrupt profile stays untouched until the user explicitly saves
            // a replacement.
            Logger.Error("Could not load settings; automatic translation paused until settings are saved.", ex);
            // SaveSettings does nothing while ProfileNeedsRecovery is set, so routine saves cannot
            // overwrite the unreadable file. Mouse selection and fallback stay off meanwhile.
            return new AppSettings { ProfileNeedsRecovery = true, MouseSelectionEnabled = false, FoxMtFallbackEnabled = false };
        }
    }

    public void SaveSettings(AppSettings settings)
    {
        if (settings.ProfileNeedsRecovery) return;
        Directory.CreateDirectory(_directory);
        // The version and both language settings are forced to fixed values on every save,
        // whatever the caller set.
        settings.SettingsVersion = CurrentSettingsVersion;
        settings.TargetLanguage = "RU";
        settings.AutoReverseRuEn = true;
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        WriteTextAtomically(SettingsPath, json);
    }

    private static void WriteTextAtomically(string path, string content)
    {
        // The temp file sits beside the target with a unique suffix, so the move stays within one
        // directory and concurrent writers do not share a temp name.
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, content, new UTF8Encoding(false));
            // The target is replaced by a move rather than written in place, so a failed write
            // leaves the old file intact. The delete in finally removes a leftover temp file and
            // has nothing to remove after a successful move.
            File.Move(tempPath, path, overwrite: true);
        }
        finally { File.Delete(tempPath); }
    }

    internal static bool RemoveLegacyKeys(JsonObject root)
    {
        // Names are collected into an array first because the JsonObject cannot be modified while
        // it is being enumerated. Matching ignores case.
        var removed = root.Select(item => item.Key).Where(name => name.Equals("TranslateSelectionShortcut", StringComparison.OrdinalIgnoreCase)
            || name.Equals("ShowSourceText", StringComparison.OrdinalIgnoreCase) || name.Equals("DeepLApiKey", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Provider", StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach (var name in removed) root.Remove(name);
        return removed.Length > 0;
    }

    private static void MigratePasswordFile(string path)
    {
        try
        {
            // This only strips retired keys from the legacy file, rewriting it when any were
            // found. Parse and IO errors are logged, and loading continues.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root && RemoveLegacyKeys(root))
                WriteTextAtomically(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Logger.Error("Could not clean old settings file.", ex); }
    }

    private void CleanupTranslationMemoryFiles()
    {
        foreach (var directory in new[] { _directory, _legacyDirectory })
        {
            // Each directory has its own try, so a failure on one still lets the other be cleaned.
            try
            {
                var path = Path.Combine(directory, "translation-memory.json");
                if (!File.Exists(path)) continue;
                File.Delete(path);
                Logger.Info("Removed obsolete local translation memory file: " + path);
            }
            catch (Exception ex) { Logger.Info("Could not remove obsolete local translation memory file: " + ex.Message); }
        }
    }

    /// <summary>
    /// The current path wins when both files exist, so the legacy file is read only until a save
    /// creates the new one.
    /// </summary>
    private string? FirstExistingSettingsPath() => File.Exists(SettingsPath) ? SettingsPath : File.Exists(LegacySettingsPath) ? LegacySettingsPath : null;
}
