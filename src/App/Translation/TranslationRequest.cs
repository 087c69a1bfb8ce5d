/*
 * Holds one finished translation with the focus snapshot it was taken from, so a later step can
 * confirm the element and selection are unchanged before acting on it.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Threading;
using ClipboardFocus;
using QuickTranslate.Models;
using QuickTranslate.Services;

namespace App.Translation;

internal sealed record TranslationRequest(
    Guid Id, string SourceText, string Translation, string SourceHash,
    FocusSnapshot Target, string Provider, bool FromMouse,
    DateTimeOffset StartedAt, DateTimeOffset CompletedAt)
{
    internal long RequestId { get; init; }

    internal string SourceIdentity { get; init; }

    internal bool SourceWritable { get; init; }

    internal bool NumbersConfirmed { get; init; } = true;

    /// <summary>
    /// Both checks must pass: ElementIdentity must see the foreground target as the captured
    /// element, and SelectionMatches must accept the probe against the recorded SourceText and
    /// SourceIdentity.
    /// </summary>
    internal bool IsStillValid(FocusSnapshot foregroundTarget, SelectionProbe probe) =>
        ElementIdentity.SameElement(Target, foregroundTarget)
        && SelectionProbe.SelectionMatches(SourceText, SourceIdentity, probe);

    /// <summary>
    /// Compares UtcNow minus CompletedAt with maxAge inclusively, so a request exactly maxAge old
    /// still counts.
    /// </summary>
    public bool CompletedWithin(TimeSpan maxAge) =>
        DateTimeOffset.UtcNow - CompletedAt <= maxAge;
}
