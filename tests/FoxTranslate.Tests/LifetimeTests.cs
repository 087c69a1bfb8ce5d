/*
 * Checks settings persistence and shutdown lifetime: what saving settings writes to a redirected
 * config folder, the removal of legacy keys, a drain that runs once and stops at its timeout, and
 * a guard that admits one operation until it is closed. The tests share no state.
 */
using System.Text.Json.Nodes;
using App.Translation;
using ClipboardFocus;
using QuickTranslate.Models;
using Xunit;

namespace FoxTranslate.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void SaveWritesTheCurrentVersionWithoutSecretsOrRecoveryProfiles()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The store resolves its folder from this variable, which gives the path built on the next
        // line.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        var path = Path.Combine(folder, "FoxTranslate", "settings.json");

        // A profile flagged for recovery is not written, so no file appears.
        new SettingsStore().SaveSettings(new AppSettings { ProfileNeedsRecovery = true });
        Assert.False(File.Exists(path));

        var settings = new AppSettings { SettingsVersion = 3, TargetLanguage = "EN", ProxyPassword = "secret", TranslationTextSize = 30 };
        new SettingsStore().SaveSettings(settings);

        var saved = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // Version 3 is saved as 27 and size 30 as 22. TargetLanguage is reset to RU on the passed
        // object itself and, like the password, is left out of the file.
        Assert.Equal(27, (int)saved["SettingsVersion"]!);
        Assert.Equal(22, (int)saved["TranslationTextSize"]!);
        Assert.False(saved.ContainsKey("ProxyPassword") || saved.ContainsKey("TargetLanguage"));
        Assert.Equal("RU", settings.TargetLanguage);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void LegacyKeysAreRemovedWhateverTheirCase()
    {
        var root = JsonNode.Parse("""{"deeplapikey":"k","ShowSourceText":true,"Provider":"x","MouseSelectionEnabled":false}""")!.AsObject();
        // Keys match whatever their case. The result says whether anything was removed, so a
        // second pass returns false.
        Assert.True(SettingsStore.RemoveLegacyKeys(root));
        Assert.Equal(["MouseSelectionEnabled"], root.Select(item => item.Key));
        Assert.False(SettingsStore.RemoveLegacyKeys(root));
    }
}

public class ShutdownTests
{
    [Fact]
    public async Task DrainRunsOnceAndEndsAtItsTimeoutEvenWhenWorkHangs()
    {
        var log = new List<string>();
        var drainer = new ShutdownDrainer(TimeSpan.FromMilliseconds(50), log.Add);
        var hang = new TaskCompletionSource();
        var released = 0;

        // Prepare throws and the work never finishes. Release still runs once, and the drain ends
        // after 50 ms with both a warning and a timeout line logged.
        var first = drainer.Drain(() => throw new InvalidOperationException("prepare"), () => hang.Task, () => released++);
        var second = drainer.Drain(() => { }, () => throw new InvalidOperationException("second"));

        // A second call returns the running drain's task rather than starting its own delegates.
        Assert.Same(first, second);
        await first.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, released);
        Assert.Contains(log, line => line.StartsWith("Runtime shutdown preparation warning"));
        Assert.Contains(log, line => line.Contains("timed out"));
    }

    [Fact]
    public async Task GuardAdmitsOneOperationAndCloseCancelsIt()
    {
        var guard = new ShutdownGuard();
        Assert.True(guard.TryBegin(out var token));
        Assert.False(guard.TryBegin(out _));
        var ran = 0;
        guard.Run(token, () => ran++);

        var cancelled = new TaskCompletionSource();
        token.Register(() => cancelled.SetResult());
        // Close cancels the admitted operation's token. From then on Run throws, even though
        // EndOperation has not yet been called.
        guard.Close();
        await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Throws<OperationCanceledException>(() => guard.Run(token, () => ran++));
        guard.EndOperation();
        Assert.True(guard.IsClosed);
        Assert.False(guard.TryBegin(out _));
        Assert.Equal(1, ran);
    }
}

public class SelfTestTests
{
    [Fact]
    public void ReleaseSelfTestBehaviourContractsHold() => SelfTestRunner.VerifyBehaviourContracts();
}
