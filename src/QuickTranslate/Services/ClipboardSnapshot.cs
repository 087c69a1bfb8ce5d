/*
 * Takes a portable snapshot of the Windows clipboard, writes translated text with an optional
 * owner marker, and later puts the snapshot back only if the clipboard still holds what this code
 * wrote. Capture lists every format, rejects any that is not on a fixed allowlist or is too large,
 * and copies each payload into managed byte arrays. SetText and RestoreIfOwned both go through
 * WriteFormats, which stages every global memory block before emptying the clipboard. Each
 * clipboard access runs inside Open, which creates a hidden owner window and closes the clipboard
 * and destroys that window on dispose. Sequence numbers tie a write to a later restore.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using ClipboardFocus;

namespace QuickTranslate.Services
{
// Every item is a global memory object; never free clipboard-owned handles or
// retain pointers after the clipboard is closed.
internal sealed class ClipboardSnapshot
{
    /// <summary>
    /// Name of the registered format whose payload is the null-terminated UTF-16 owner string;
    /// SetText and RestoreIfOwned compare it to detect their own writes.
    /// </summary>
    internal const string OwnershipFormatName = "FoxTranslate.InputSafety.Owner.v1";
    /// <summary>
    /// Case-insensitive allowlist of registered format names; Capture throws
    /// UnportableFormatException for any registered format whose name is not here.
    /// </summary>
    private static readonly HashSet<string> PortableRegisteredFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        OwnershipFormatName,
        "Rich Text Format",
        "Rich Text Format Without Objects",
        "HTML Format",
        "UniformResourceLocator",
        "UniformResourceLocatorW",
        "Csv",
        "text/plain",
        "text/html",
        "text/plain;charset=utf-8",
        "text/uri-list",
        "UTF8_STRING",
        "Chromium internal source url",
        "Web Custom MIME Data Format",
        "Chromium Web Custom MIME Data Format",
        "CanIncludeInClipboardHistory",
        "CanUploadToCloudClipboard",
        "ExcludeClipboardContentFromMonitorProcessing"
    };
    /// <summary>
    /// Registered formats whose payload must be exactly four bytes; Capture rejects any other size
    /// with reason code unsupported_metadata.
    /// </summary>
    private static readonly HashSet<string> DwordMetadataFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "CanIncludeInClipboardHistory",
        "CanUploadToCloudClipboard",
        "ExcludeClipboardContentFromMonitorProcessing"
    };

    private const uint UnicodeText = 13;
    private const uint GmemMoveable = 2;
    /// <summary>
    /// 16 MiB (16,777,216 bytes), used both as the cap for a single format and for the running
    /// total of a whole snapshot.
    /// </summary>
    private const int MaxBytes = 16 * 1024 * 1024;

    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint hWnd);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint handle);
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern int GetClipboardFormatName(uint format, StringBuilder name, int count);
    [DllImport("user32.dll")] private static extern nint GetClipboardOwner();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nuint GlobalSize(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalLock(nint handle);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint handle);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint CreateWindowEx(uint exStyle, string className, string title, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint parameter);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);

    internal static bool IsPortableRegisteredFormat(string name) => PortableRegisteredFormats.Contains(name);

    public ClipboardState State { get; set; }
    public uint CapturedSequence { get; set; }
    public List<ClipboardFormatData> Formats { get; set; } = [];

    public static uint SequenceNumber => GetClipboardSequenceNumber();

    /// <summary>
    /// Holds the clipboard open for the whole method, so the enumeration, the reads and the final
    /// sequence number all come from the same clipboard contents.
    /// </summary>
    public static ClipboardSnapshot Capture()
    {
        using var lifetime = Open();
        var snapshot = new ClipboardSnapshot();
        var total = 0;
        var enumerated = new List<uint>();
        uint format = 0;
        while (true)
        {
            // EnumClipboardFormats returns 0 both at the end of the list and on failure, so the
            // last error is cleared first; after a 0 result, an error of 0 means the list is done.
            Marshal.SetLastPInvokeError(0);
            format = EnumClipboardFormats(format);
            if (format == 0)
            {
                var error = Marshal.GetLastPInvokeError();
                if (error == 0) break;
                throw new Win32Exception(error);
            }
            // The check runs before each add, so at most 64 formats are accepted and a 65th throws
            // too_many_formats.
            if (enumerated.Count >= 64) throw new UnportableFormatException("Буфер содержит слишком много форматов для переносимого снимка.", null, null, "too_many_formats");
            enumerated.Add(format);
        }
        // dib is 17 if that format was listed, otherwise 8 if it is available, otherwise 0; when
        // it is nonzero, formats 2 and 9 are skipped and dib is captured in their place.
        var dib = enumerated.Contains(17) ? 17u : IsClipboardFormatAvailable(8) ? 8u : 0u;
        if (enumerated.Contains(2) && dib != 0 && !enumerated.Contains(dib)) enumerated.Add(dib);
        foreach (var enumeratedFormat in enumerated) { format = enumeratedFormat;
            if ((format == 2 || format == 9) && dib != 0) continue;
            string? name = null;
            // Ids from 0xC000 upward are registered formats, so their names are looked up and
            // checked against the allowlist; lower ids must be in the fixed set below.
            if (format >= 0xC000)
            {
                var builder = new StringBuilder(256);
                if (GetClipboardFormatName(format, builder, builder.Capacity) == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось определить формат буфера обмена.");
                if (!IsPortableRegisteredFormat(builder.ToString())) throw new UnportableFormatException("Специальный формат буфера нельзя сохранить в переносимом снимке.", format, builder.ToString(), "unsupported_format");
                name = builder.ToString();
            }
            else if (format is not (UnicodeText or 1 or 7 or 16 or 4 or 5 or 6 or 15 or 17 or 8 or 129))
                throw new UnportableFormatException("Графический или специальный формат буфера нельзя сохранить в переносимом снимке.", format, null, "unsupported_format");
            // captureForReplacement makes an empty or oversized payload throw
            // UnportableFormatException with a reason code instead of a plain
            // InvalidOperationException.
            var formatData = ReadFormat(format, captureForReplacement: true, name);
            if (name != null && DwordMetadataFormats.Contains(name) && formatData.Length != sizeof(uint)) throw new UnportableFormatException("Метаданные буфера обмена имеют неподдерживаемый размер.", format, name, "unsupported_metadata");
            // checked arithmetic throws on int overflow rather than wrapping past the size test
            // below.
            total = checked(total + formatData.Length);
            if (total > MaxBytes) throw new UnportableFormatException("Буфер обмена превышает допустимый размер переносимого снимка.", format, name, "snapshot_too_large");
            snapshot.Formats.Add(new ClipboardFormatData { Format = format, Data = formatData });
        }
        snapshot.CapturedSequence = SequenceNumber;
        // A clipboard with no formats gives the Empty state; restoring such a snapshot empties the
        // clipboard and sets no data.
        snapshot.State = snapshot.Formats.Count == 0 ? ClipboardState.Empty : ClipboardState.Captured;
        return snapshot;
    }

    /// <summary>
    /// Builds the marker entry (only when owner is given) and then the text entry, both as UTF-16
    /// with a trailing null; for example, "hi" becomes 6 bytes.
    /// </summary>
    internal static List<ClipboardFormatData> BuildTextFormats(string text, string? owner, uint markerFormat)
    {
        // A null character would make Unicode-text readers truncate the translation.
        if (text.Contains('\0'))
            throw new InvalidOperationException("Перевод содержит недопустимый для буфера нулевой символ.");
        var formats = new List<ClipboardFormatData>();
        if (owner is not null)
            formats.Add(new ClipboardFormatData { Format = markerFormat, Data = Encoding.Unicode.GetBytes(owner + "\0") });
        formats.Add(new ClipboardFormatData { Format = UnicodeText, Data = Encoding.Unicode.GetBytes(text + "\0") });
        return formats;
    }

    public static uint SetText(string text, string? owner, uint? expectedSequence = null)
    {
        // The marker id is registered before the clipboard is opened; with no owner it stays 0,
        // and BuildTextFormats then adds no marker entry.
        uint marker = owner is null ? 0 : RegisterClipboardFormat(OwnershipFormatName);
        var formats = BuildTextFormats(text, owner, marker);
        using (Open())
        {
            // The sequence test runs with the clipboard held open, so nothing can change it
            // between the check and WriteFormats.
            if (expectedSequence.HasValue && SequenceNumber != expectedSequence.Value)
                throw new ClipboardChangedException();
            WriteFormats(formats);
        }
        if (owner is null) return SequenceNumber;
        // Reopens the clipboard to read back what was written: the owner window must be absent or
        // belong to this process, and both the marker and the text must match exactly; otherwise
        // ClipboardChangedException is thrown.
        using var confirmation = Open();
        var clipboardOwner = GetClipboardOwner();
        GetWindowThreadProcessId(clipboardOwner, out var ownerProcessId);
        if ((clipboardOwner != 0 && (int)ownerProcessId != Environment.ProcessId) ||
            !IsClipboardFormatAvailable(marker) || DecodeUnicode(ReadFormat(marker)) != owner ||
            !IsClipboardFormatAvailable(UnicodeText) || DecodeUnicode(ReadFormat(UnicodeText)) != text)
            throw new ClipboardChangedException();
        var confirmedSequence = SequenceNumber;
        // Zero is treated as a failed confirmation, so callers never get 0 as a valid sequence.
        if (confirmedSequence == 0)
            throw new InvalidOperationException("Не удалось подтвердить запись в буфер обмена.");
        return confirmedSequence;
    }

    /// <summary>
    /// Writes this snapshot's Formats back only if the clipboard is still this code's own write. A
    /// nonzero expectedSequence must match the current sequence; zero skips that test but requires
    /// no owner window. Ownership is proven by the marker text when expectedOwner is non-empty, or
    /// else by the owner window's process id when both the sequence and the process id are nonzero.
    /// Returns false without writing in every other case.
    /// </summary>
    public bool RestoreIfOwned(uint expectedSequence, string? expectedOwner, uint expectedOwnerProcessId)
    {
        using var lifetimeOwner = Open();
        if (expectedSequence != 0 && SequenceNumber != expectedSequence) return false;
        if (expectedSequence == 0 && GetClipboardOwner() != 0) return false;
        var owned = false;
        if (!string.IsNullOrEmpty(expectedOwner))
        {
            var marker = RegisterClipboardFormat(OwnershipFormatName);
            owned = IsClipboardFormatAvailable(marker) && DecodeUnicode(ReadFormat(marker)) == expectedOwner;
        }
        else if (expectedSequence != 0 && expectedOwnerProcessId != 0)
        {
            GetWindowThreadProcessId(GetClipboardOwner(), out var currentOwnerProcessId);
            owned = currentOwnerProcessId == expectedOwnerProcessId;
        }
        if (!owned) return false;
        WriteFormats(Formats);
        return true;
    }

    private static string DecodeUnicode(byte[] bytes)
    {
        // An odd byte count drops its last byte (7 bytes decode as 6), and the text is cut at the
        // first null, so padding after the terminator is ignored.
        var text = Encoding.Unicode.GetString(bytes, 0, bytes.Length & ~1);
        var terminator = text.IndexOf('\0');
        return terminator < 0 ? text : text[..terminator];
    }

    /// <summary>
    /// The handle belongs to the clipboard, so it is only locked, copied and unlocked, never freed,
    /// and the caller must have the clipboard open.
    /// </summary>
    private static byte[] ReadFormat(uint format, bool captureForReplacement = false, string? formatName = null)
    {
        var handle = GetClipboardData(format);
        if (handle == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось прочитать формат буфера обмена.");
        nuint size = GlobalSize(handle);
        // The size is checked before the cast to int below, so that cast cannot overflow.
        if (size == 0 || size > (nuint)MaxBytes)
        {
            if (captureForReplacement) throw new UnportableFormatException("Формат буфера не имеет переносимого содержимого или превышает допустимый размер снимка.", format, formatName, size == 0 ? "unsupported_payload" : "format_too_large");
            throw new InvalidOperationException("Неподдерживаемый или слишком большой формат буфера обмена.");
        }
        var pointer = GlobalLock(handle);
        if (pointer == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var data = new byte[(int)size];
            Marshal.Copy(pointer, data, 0, data.Length);
            return data;
        }
        finally { GlobalUnlock(handle); }
    }

    /// <summary>
    /// Requires an open clipboard. Every block is allocated and filled before EmptyClipboard, so a
    /// bad item or a failed allocation leaves the old contents in place. Handles still listed as
    /// pending are freed in the finally block.
    /// </summary>
    private static void WriteFormats(IReadOnlyList<ClipboardFormatData> formats)
    {
        var pending = new List<(uint Format, nint Handle)>();
        try
        {
            foreach (var item in formats)
            {
                // An empty or zero-id entry is rejected, since there would be nothing to place and
                // no valid id to place it under.
                if (item.Format == 0 || item.Data.Length == 0 || item.Data.Length > MaxBytes) throw new InvalidOperationException("Некорректный снимок буфера обмена.");
                var handle = GlobalAlloc(GmemMoveable, (nuint)item.Data.Length);
                if (handle == 0) throw new OutOfMemoryException();
                pending.Add((item.Format, handle));
                var pointer = GlobalLock(handle);
                if (pointer == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                try { Marshal.Copy(item.Data, 0, pointer, item.Data.Length); }
                finally { GlobalUnlock(handle); }
            }
            // Once the clipboard is emptied, a SetClipboardData failure partway through leaves
            // only the formats already set; the rest are freed.
            if (!EmptyClipboard()) throw new Win32Exception(Marshal.GetLastWin32Error());
            for (var i = 0; i < pending.Count; i++)
            {
                var (format, handle) = pending[i];
                if (SetClipboardData(format, handle) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                // Zeroing the entry keeps the finally block from freeing memory the clipboard now
                // holds.
                pending[i] = (format, 0); // The clipboard owns the handle on success.
            }
        }
        finally
        {
            foreach (var (_, handle) in pending) if (handle != 0) GlobalFree(handle);
        }
    }

    private static IDisposable Open()
    {
        // Anchor clipboard ownership to a short-lived message-only window that is
        // destroyed when the clipboard is closed.
        var owner = CreateWindowEx(0, "STATIC", "", 0, 0, 0, 0, 0, new nint(-3), 0, 0, 0);
        if (owner == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        // Another process may hold the clipboard, so opening is tried up to 8 times, 15 ms apart
        // (about 120 ms in all), before giving up.
        for (var i = 0; i < 8; i++)
        {
            if (OpenClipboard(owner)) return new ClipboardScope(owner);
            Thread.Sleep(15);
        }
        // The owner window is destroyed on failure, since no scope exists yet to do it.
        DestroyWindow(owner);
        throw new Win32Exception(Marshal.GetLastWin32Error(), "Буфер обмена занят другим приложением.");
    }
    /// <summary>
    /// Disposal closes the clipboard first and then destroys the owner window, so the window is
    /// never destroyed while the clipboard is still open.
    /// </summary>
    private sealed class ClipboardScope(nint owner) : IDisposable
    {
        public void Dispose()
        {
            CloseClipboard();
            DestroyWindow(owner);
        }
    }
}
}

namespace ClipboardFocus
{
    /// <summary>
    /// Carries the rejected format id, its name and a reason code such as unsupported_format,
    /// snapshot_too_large or format_too_large alongside a shared ErrorCode.
    /// </summary>
    internal sealed class UnportableFormatException : InvalidOperationException
    {
        public const string ErrorCode = "clipboard_snapshot_not_portable";
        public uint? FormatId { get; }
        public string? FormatName { get; }
        public string? ReasonCode { get; }

        public UnportableFormatException(string message, uint? formatId = null, string? formatName = null, string? reasonCode = null) : base(message)
        {
            FormatId = formatId;
            // Blank names become null; other names keep at most 256 characters, with control
            // characters replaced by spaces.
            FormatName = string.IsNullOrWhiteSpace(formatName) ? null : new string(formatName.Take(256).Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray());
            ReasonCode = reasonCode;
        }
    }

    internal sealed class ClipboardChangedException : InvalidOperationException
    {
        internal const string ErrorCode = "clipboard_changed";
        /// <summary>
        /// Thrown when the sequence number or the read-back contents differ from what this code
        /// expects.
        /// </summary>
        public ClipboardChangedException() : base("Буфер обмена изменился до вставки.") { }
    }
}
