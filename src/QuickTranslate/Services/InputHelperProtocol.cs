/*
 * Defines the messages exchanged with an input helper and converts failures in both directions.
 * ForSelection builds a selection request from a focus snapshot. FromException turns a caught
 * exception into a failed response. CreateException turns a failed response back into an
 * exception. Coded failures are rebuilt as their own types only when the error code matches the
 * operation: "capture" for an unportable format, "set" for a changed clipboard.
 */
namespace QuickTranslate.Services;

using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

using ClipboardFocus;

/// <summary>
/// Request sent to the input helper.
/// </summary>
internal sealed class InputHelperRequest
{
    public string Operation { get; set; } = "";
    public bool IncludeAnchor { get; set; }
    public bool SelectEntireField { get; set; }
    public string? Text { get; set; }
    public string? Owner { get; set; }
    public uint Sequence { get; set; }
    public bool RequireSequenceMatch { get; set; }
    public uint OwnerProcessId { get; set; }
    public ClipboardSnapshot? Snapshot { get; set; }
    public long TopLevel { get; set; }
    public long Focus { get; set; }
    public uint ThreadId { get; set; }
    public uint ProcessId { get; set; }

    /// <summary>
    /// Fills only the operation, the entire-field flag and the four focus identifiers from the
    /// snapshot. Text, Owner, Snapshot and Sequence keep their defaults, and RequireSequenceMatch
    /// stays false.
    /// </summary>
    public static InputHelperRequest ForSelection(
        FocusSnapshot focus,
        bool selectEntireField = false) => new()
    {
        SelectEntireField = selectEntireField,
        Operation = "selection",
        TopLevel = focus.TopLevelWindow,
        Focus = focus.FocusWindow,
        ThreadId = focus.ThreadId,
        ProcessId = focus.ProcessId,
    };
}

/// <summary>
/// Response from the input helper. ErrorCode identifies the kind of failure.
/// </summary>
internal sealed class InputHelperResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? ErrorCode { get; set; }
    public uint? ClipboardFormatId { get; set; }
    public string? ClipboardFormatName { get; set; }
    public string? ClipboardReasonCode { get; set; }
    public ClipboardSnapshot? Snapshot { get; set; }
    public string? Text { get; set; }
    public uint Sequence { get; set; }
    public bool Restored { get; set; }
    public SelectionProbe? Probe { get; set; }

    /// <summary>
    /// Only ClipboardChangedException and UnportableFormatException get an ErrorCode;
    /// every other failure leaves it null, so CreateException turns it into
    /// InvalidOperationException.
    /// </summary>
    internal static InputHelperResponse FromException(Exception exception) => exception switch
    {
        ClipboardChangedException => new()
        {
            Error = exception.Message,
            ErrorCode = ClipboardChangedException.ErrorCode,
        },
        UnportableFormatException notPortable => new()
        {
            Error = notPortable.Message,
            ErrorCode = UnportableFormatException.ErrorCode,
            ClipboardFormatId = notPortable.FormatId,
            ClipboardFormatName = notPortable.FormatName,
            ClipboardReasonCode = notPortable.ReasonCode,
        },
        _ => new()
        {
            Error = exception is Win32Exception or InvalidOperationException
                ? exception.Message
                : "Не удалось безопасно прочитать выделение или буфер обмена.",
        },
    };

    /// <summary>
    /// The operation name must match the error code for the specific type to come back. For
    /// example, an unportable-format code with operation "set" falls through to
    /// InvalidOperationException carrying the same message.
    /// </summary>
    internal Exception CreateException(string operation)
    {
        // A response with no Error text still gets a readable message.
        string message = Error ?? "Помощник ввода завершился с ошибкой.";
        if (!Success && operation == "capture"
            && ErrorCode == UnportableFormatException.ErrorCode)
        {
            // Passes the format id, name and reason code from the response so the caller can tell
            // which clipboard format could not be carried over.
            return new UnportableFormatException(
                message,
                ClipboardFormatId,
                ClipboardFormatName,
                ClipboardReasonCode);
        }
        if (!Success && operation == "set"
            && ErrorCode == ClipboardChangedException.ErrorCode)
        {
            // Builds the exception with its parameterless constructor, so the helper's Error text
            // is not passed on.
            return new ClipboardChangedException();
        }
        return new InvalidOperationException(message);
    }
}
