/*
 * Holds one clipboard format identifier with its raw bytes, empty by default.
 */
namespace QuickTranslate.Services;

internal sealed class ClipboardFormatData
{
    public uint Format { get; set; }
    public byte[] Data { get; set; } = [];
}
