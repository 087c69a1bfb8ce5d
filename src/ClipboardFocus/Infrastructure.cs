/*
 * Defines outcome and mode enums shared by clipboard, focus and insertion code, plus two helpers
 * that treat a fixed-size struct as a run of T elements. Both helpers reinterpret the struct's own
 * storage without copying it and without bounds checks, so callers must keep length and index
 * within the number of T elements the struct holds.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using QuickTranslate.Models;
using QuickTranslate.Services;

namespace ClipboardFocus
{
    internal enum InsertOutcome
    {
        NotApplicable,
        Delivered,
        Uncertain,
        SelectionChanged,
        Rejected
    }

    internal enum TextInputMode
    {
        None,
        NativeText,
        UnicodeInput
    }

    internal enum PasteMode
    {
        None,
        DirectWmPaste,
        UnicodeInput,
        DirectTextReplacement
    }

    internal enum ReplaceResult
    {
        AppliedOrReported,
        CannotReplace,
        Empty,
        KeysHeld,
        Unavailable,
        Stopped
    }

    internal enum UnicodeSendResult
    {
        NotSent,
        Complete,
        Uncertain
    }

    internal enum ClipboardState
    {
        Empty,
        Captured
    }

    internal enum SelectionProbeResult
    {
        Selected,
        Shown,
        Ready,
        NoReadableSelection,
        Filtered,
        FocusChanged,
        SourceUnavailable,
        Superseded,
        Unavailable,
        TimedOut,
        Failed
    }

    internal enum FocusState
    {
        OriginalField,
        Popup,
        OtherField,
        OtherWindow,
        Unavailable,
        Stale
    }
}

namespace App.Translation
{
    internal static class InlineArrayHelper
    {
        /// <summary>
        /// Reinterprets a readonly reference to the struct as a reference to its first T and builds
        /// a span from there; for a struct holding four ints, length 4 covers it all.
        /// </summary>
        internal static ReadOnlySpan<T> AsReadOnlySpan<TStruct, T>(in TStruct buffer, int length)
                => MemoryMarshal.CreateReadOnlySpan(
                    in Unsafe.As<TStruct, T>(ref Unsafe.AsRef(in buffer)), length);

        /// <summary>
        /// Offsets index elements of T from the struct's start and returns that slot by reference,
        /// so writing through the result changes the buffer in place; index 2 of an int buffer
        /// lands 8 bytes in.
        /// </summary>
        internal static ref T ElementRef<TStruct, T>(ref TStruct buffer, int index)
                => ref Unsafe.Add(ref Unsafe.As<TStruct, T>(ref buffer), index);
    }
}
