/*
 * Keeps a small set of global shortcut chords registered through injected register and unregister
 * delegates, each binding pairing an id, a chord and a ShortcutAction. CreateForWindow wires those
 * delegates to the Win32 hotkey calls for one window. ApplyBindings registers new chords first,
 * publishes the new set, and only then releases old ids, so a refused chord leaves the earlier
 * bindings in place. Lookups scan a snapshot of _active.
 */
using System.Runtime.InteropServices;

namespace App.Translation;

internal sealed class ShortcutReservations : IDisposable
{
    [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    private Func<int, int, bool> registerHotkey = null!;
    private Action<int> unregisterHotkey = null!;
    /// <summary>
    /// Replaced as a whole on every change and never edited in place, so each reader scans one
    /// consistent array.
    /// </summary>
    private volatile Binding[] _active;
    /// <summary>
    /// Next candidate hotkey id, cycling through 0x4100..0xBFFF.
    /// </summary>
    private int _nextId;

    public ShortcutReservations(Func<int, int, bool> registerHotkey, Action<int> unregisterHotkey)
    {
        this.registerHotkey = registerHotkey;
        this.unregisterHotkey = unregisterHotkey;
        _active = [];
        _nextId = 0x4100;
    }

    internal static ShortcutReservations CreateForWindow(nint window) => new(
        (id, chord) => RegisterHotKey(window, id, (uint)(KeyCodes.GetModifiers(chord) | 0x4000), (uint)KeyCodes.GetKey(chord)),
        id => UnregisterHotKey(window, id)
    );

    internal bool IsChordRegistered(int chord)
    {
        foreach (var binding in _active) if (binding.Chord == chord) return true;
        return false;
    }

    internal bool MatchesChord(int chord, Func<int, bool> validate)
        => IsChordRegistered(chord) && KeyCodes.GetModifiers(chord) == KeyCodes.ModifierMask(validate);

    /// <summary>
    /// Returns 0 when no binding has the action, the same value Stage treats as unbound.
    /// </summary>
    internal int GetChordForAction(ShortcutAction action)
    {
        foreach (var binding in _active)
            if (binding.Action == action) return binding.Chord;
        return 0;
    }

    /// <summary>
    /// Applies the chords in two passes, each reporting a conflict through report. The first pass
    /// sets selectField alone with replace as 0. The second pass takes the resulting SelectField
    /// chord and adds replace, so a refused replace chord does not cost the select chord.
    /// </summary>
    internal void ApplyBindings(int selectField, int replace, Action<string> report)
    {
        TryApply(selectField, 0);
        TryApply(GetChordForAction(ShortcutAction.SelectField), replace);

        void TryApply(int select, int replacement)
        {
            try { ApplyBindings(select, replacement, () => { }); } catch (ShortcutConflictException exception) { report(exception.Message); }
        }
    }

    /// <summary>
    /// Both id and chord must match; on a miss the result is false and action is SelectField.
    /// </summary>
    internal bool TryGetAction(int id, int chord, out ShortcutAction action)
    {
        foreach (var binding in _active)
            if (binding.Id == id && binding.Chord == chord) { action = binding.Action; return true; }
        action = ShortcutAction.SelectField;
        return false;
    }

    internal void ApplyBindings(int selectField, int replace, Action commit)
    {
        KeyCodes.EnsureDistinct(selectField, replace);
        var before = _active;
        var staged = new List<Binding>(2);
        var next = new List<Binding>(2);
        try
        {
            Stage(selectField, ShortcutAction.SelectField);
            Stage(replace, ShortcutAction.Replace);
            var committed = next.ToArray();
            // commit runs before the new set is published; if it throws, the catch releases only
            // this call's fresh registrations.
            commit();
            _active = committed;
        }
        catch
        {
            foreach (var binding in staged) unregisterHotkey(binding.Id);
            throw;
        }
        // Old ids are released only after the new set is live; reused bindings keep their ids and
        // are left registered.
        foreach (var old in before) if (!next.Exists(binding => binding.Id == old.Id)) unregisterHotkey(old.Id);

        void Stage(int chord, ShortcutAction action)
        {
            if (chord == 0) return;
            var existing = Array.Find(before, binding => binding.Chord == chord);
            // A chord that is already held keeps its id and registration and only takes the new
            // action, so swapping the two chords registers nothing.
            if (existing is not null) { next.Add(existing with { Action = action }); return; }
            int id;
            do
            {
                id = _nextId;
                // Example: 0xBFFF is taken as the id and _nextId wraps to 0x4100; ids already used
                // in before or staged are skipped.
                _nextId = id == 0xBFFF ? 0x4100 : id + 1;
            } while (Array.Exists(before, binding => binding.Id == id) || staged.Exists(binding => binding.Id == id));
            var registration = new Binding(id, chord, action);
            if (!registerHotkey(id, chord)) throw new ShortcutConflictException($"Windows не разрешила назначить {KeyCodes.ChordLabel(chord)}. Возможно, сочетание уже занято. Выберите другое.");
            staged.Add(registration);
            next.Add(registration);
        }
    }

    public void Dispose()
    {
        var active = _active;
        // Emptied before unregistering, so lookups stop matching at once.
        _active = [];
        foreach (var binding in active) unregisterHotkey(binding.Id);
    }

    private sealed record Binding(int Id, int Chord, ShortcutAction Action);
}
