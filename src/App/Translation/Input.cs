/*
 * Handles keyboard-triggered translation input. KeyboardFeedbackController is a phase machine
 * (Hidden, Translating, Inserting, Error) keyed by an owner token, and it renders animated status
 * text each frame. KeyCodes packs a modifier mask and a virtual-key code into one int chord and
 * validates it. ShortcutPress matches a later press against a remembered one. KeyInputRouter
 * filters raw key events, registers first presses through a callback and suppresses auto-repeat.
 */
using ClipboardFocus;

namespace App.Translation;

internal readonly record struct KeyboardFeedbackState(KeyboardFeedbackPhase Phase, string Text);

internal sealed class KeyboardFeedbackController
{
    /// <summary>
    /// Values are in milliseconds: text appears DelayMs after Begin, the dots advance every StepMs
    /// through a cycle of Steps frames, and an error stays visible for ErrorMs.
    /// </summary>
    internal const int DelayMs = 160, StepMs = 180, ErrorMs = 5500, Steps = 6;

    private KeyboardFeedbackPhase _phase = KeyboardFeedbackPhase.Hidden;
    private string _error = "";
    private long _inputEpoch, _started, _failed;
    /// <summary>
    /// Token of the current operation; 0 means none. Calls that carry any other token are ignored.
    /// </summary>
    internal long Owner { get; private set; }
    /// <summary>
    /// The dot count is min(step, Steps - step), so steps 0 to 5 give 0, 1, 2, 3, 2, 1 dots.
    /// </summary>
    internal static string BuildProgressDots(int step) => new('.', Math.Min(step % Steps, Steps - step % Steps));
    /// <summary>
    /// Takes ownership unconditionally and clears any error, replacing whatever was shown.
    /// </summary>
    internal void Begin(long owner, long now, long inputEpoch = 0)
    { Owner = owner; _inputEpoch = inputEpoch; _started = now; _phase = KeyboardFeedbackPhase.Translating; _error = ""; }
    internal void MarkInserting(long owner)
    { if (Owner == owner && _phase == KeyboardFeedbackPhase.Translating) _phase = KeyboardFeedbackPhase.Inserting; }
    internal void Fail(long owner, string? text, long now)
    {
        if (Owner != owner || _phase == KeyboardFeedbackPhase.Hidden) return;
        _phase = KeyboardFeedbackPhase.Error; _error = string.IsNullOrWhiteSpace(text) ? "Не удалось выполнить команду перевода." : text.Trim(); _failed = now;
    }
    /// <summary>
    /// Errors are kept until GetFrame expires them after ErrorMs or the caller goes inactive.
    /// </summary>
    internal void DismissIfOwned(long owner) { if (Owner == owner && _phase != KeyboardFeedbackPhase.Error) Hide(); }
    internal bool DismissIfStale(long inputEpoch)
    {
        // Any input epoch other than the one given to Begin hides owned feedback and returns true.
        if (Owner == 0 || inputEpoch == _inputEpoch) return false;
        Hide();
        return true;
    }
    internal void Hide() { Owner = 0; _phase = KeyboardFeedbackPhase.Hidden; _error = ""; }
    internal KeyboardFeedbackState GetFrame(long now, bool active, bool visualsEnabled = true)
    {
        // Because && binds tighter than ||, the ErrorMs timeout applies only to the Error phase.
        if (!active || _phase == KeyboardFeedbackPhase.Error && now - _failed >= ErrorMs) Hide();
        if (_phase == KeyboardFeedbackPhase.Error) return new(_phase, _error);
        // Example: Begin at 1000 and now at 1700 give elapsed 540 and step 540 / 180 % 6 = 3, so
        // three dots follow the verb.
        var elapsed = now - _started - DelayMs;
        if (_phase == KeyboardFeedbackPhase.Hidden || elapsed < 0 || !visualsEnabled) return new(KeyboardFeedbackPhase.Hidden, "");
        var verb = _phase == KeyboardFeedbackPhase.Inserting ? "Подставляет" : "Переводит";
        return new(_phase, verb + BuildProgressDots((int)(elapsed / StepMs % Steps)));
    }
}

internal sealed class ShortcutConflictException : InvalidOperationException
{
    public ShortcutConflictException(string message) : base(message)
    {
    }
}

internal sealed record ShortcutPress(int Chord, uint Tick, FocusSnapshot Focus, long Epoch, long Sequence)
{
    /// <summary>
    /// Unsigned subtraction keeps the 1500 ms window correct across tick wraparound. A tick earlier
    /// than Tick wraps to a huge value and fails the check.
    /// </summary>
    internal bool IsChordWithinWindow(int chord, uint tick, uint now) => chord == Chord && (tick - Tick) < 1500 && (now - Tick) < 1500;
    internal bool Matches(FocusSnapshot focus, long epoch, long sequence) => epoch == Epoch && sequence == Sequence && ElementIdentity.SameElement(Focus, focus);
}

internal static class KeyCodes
{
    internal static readonly string[] ModifierLabels = ["", "Alt", "Ctrl", "Ctrl + Alt", "Shift", "Alt + Shift", "Ctrl + Shift", "Ctrl + Alt + Shift"];
    // 0 remains the disabled sentinel.
    internal static readonly int[] Keys = Enumerable.Range(0, 1).Concat(Enumerable.Range(65, 26)).Concat(Enumerable.Range(112, 11)).ToArray();

    internal static bool IsSupportedKey(int virtualKey) => (virtualKey is >= 65 and <= 90) || (virtualKey is >= 112 and <= 122);
    /// <summary>
    /// Bits 1, 2 and 4 are Alt, Ctrl and Shift, matching the ModifierLabels indices. Either Windows
    /// key adds 8, which IsValidChord never accepts.
    /// </summary>
    internal static int ModifierMask(Func<int, bool> isDown) =>
        (isDown(18) ? 1 : 0) | (isDown(17) ? 2 : 0) | (isDown(16) ? 4 : 0) | ((isDown(91) || isDown(92)) ? 8 : 0);

    /// <summary>
    /// The key goes in the high 16 bits and the modifiers in the low bits. For example, Ctrl (2)
    /// with T (84) gives 5505026. A key of 0 yields 0, the disabled chord.
    /// </summary>
    internal static int Combine(int modifiers, int key) => key != 0 ? modifiers | (key << 16) : 0;
    internal static int GetKey(int hotkey) => hotkey >> 16;
    internal static int GetModifiers(int hotkey) => hotkey & 0xFFFF;
    internal static bool IsValidChord(int hotkey)
    {
        if (hotkey == 0) return true;
        var key = GetKey(hotkey);
        var modifier = GetModifiers(hotkey);
        // Letters need Ctrl or Ctrl+Shift, with Ctrl+A, C, V and X refused. Function keys F1 to
        // F11 need a nonzero Alt/Ctrl/Shift mask, except Alt+F4 and Ctrl+F4.
        if (key is >= 65 and <= 90) return modifier is 2 or 6 && !(modifier == 2 && key is 65 or 67 or 86 or 88);
        return key is >= 112 and <= 122 && modifier is >= 1 and <= 7 && !(key == 115 && modifier is 1 or 2);
    }
    internal static string KeyName(int key) => key == 0 ? "Не назначена" : key is >= 65 and <= 90 ? ((char)key).ToString() : "F" + (key - 111);
    internal static string ChordLabel(int hotkey) => hotkey == 0 ? KeyName(0) : ModifierLabels[GetModifiers(hotkey)] + " + " + KeyName(GetKey(hotkey));
    internal static void EnsureDistinct(int manualHotkey, int autoHotkey)
    {
        if (!IsValidChord(manualHotkey) || !IsValidChord(autoHotkey))
            throw new ShortcutConflictException("Выберите доступное сочетание. Ctrl+A, Ctrl+C, Ctrl+V и Ctrl+X используются самим редактором.");
        if (manualHotkey != 0 && manualHotkey == autoHotkey)
            throw new ShortcutConflictException("Назначьте каждой команде своё сочетание.");
    }
}

internal sealed class KeyInputRouter
{
    private readonly HashSet<int> _down = [];
    private readonly HashSet<int> _registered = [];
    private readonly HashSet<int> _possiblyReleased = [];

    internal bool HasTrackedKeys => _down.Count != 0;

    internal KeyInputResult Process(int virtualKey, bool down, uint time, Func<int, uint, bool>? tryRegister)
    {
        var normal = KeyCodes.IsSupportedKey(virtualKey);
        if (!normal && !KeyEligibility.IsTrackedKey(virtualKey)) return KeyInputResult.Pass;
        // Any real event for the key cancels a pending release confirmation from ForgetReleased.
        _possiblyReleased.Remove(virtualKey);
        if (!down)
        {
            _down.Remove(virtualKey);
            _registered.Remove(virtualKey);
            return KeyInputResult.Pass;
        }
        // A second down without an up is auto-repeat, and it is suppressed only when the first
        // press was registered.
        if (!_down.Add(virtualKey))
            return _registered.Contains(virtualKey) ? KeyInputResult.SuppressRepeat : KeyInputResult.Pass;
        // Only supported keys are offered to tryRegister, and only an explicit true registers
        // them. A null callback lets every key pass.
        if (!normal || tryRegister?.Invoke(virtualKey, time) != true) return KeyInputResult.Pass;
        _registered.Add(virtualKey);
        return KeyInputResult.Registered;
    }

    internal bool HasRegisteredKey(Func<int, bool> released) => _registered.Any(key => !released(key));

    internal void ForgetReleased(Func<int, bool> released, Action<int> forget)
    {
        _down.RemoveWhere(vk =>
        {
            if (!released(vk)) { _possiblyReleased.Remove(vk); return false; }
            // A key reported released is dropped only on the second consecutive call that sees it
            // released. The first call just marks it.
            if (_possiblyReleased.Add(vk)) return false;
            _possiblyReleased.Remove(vk);
            _registered.Remove(vk);
            forget(vk);
            return true;
        });
    }
}
