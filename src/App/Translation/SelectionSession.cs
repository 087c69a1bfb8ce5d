using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using ClipboardFocus;
using QuickTranslate.Services;

namespace App.Translation
{
    sealed partial class SelectionSession : IDisposable
    {
        internal const string HelperSwitch = "--fox-selection-session";
        const int ProbeTimeoutMs = 2200;
        readonly Process _process;
        readonly ChildProcessJob _job;
        readonly FocusSnapshot _source;
        int _lost;
        readonly SemaphoreSlim _pipe = new(1, 1);
        internal SelectionProbe Initial { get; private set; } = new();
        SelectionSession(Process process, ChildProcessJob job, FocusSnapshot source)
        {
            _process = process; _job = job; _source = source;
        }
        internal static Task<SelectionSession> StartSession(
            FocusSnapshot source, CancellationToken token,
            bool selectEntireField = false, string? replacementText = null, bool includeAnchor = false)
            => Task.Run(async () =>
            {
                token.ThrowIfCancellationRequested();
                var startInfo = InputHelperHost.CreateHelperStartInfo(HelperSwitch);
                startInfo.RedirectStandardError = false;
                var process = new Process { StartInfo = startInfo };
                ChildProcessJob? job = null; bool started = false;
                using var ownedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                try
                {
                    started = process.Start();
                    if (!started) throw new InvalidOperationException("Не удалось начать чтение выделения.");
                    job = ChildProcessJob.AttachAssigned(process);
                    var session = new SelectionSession(process, job, source);
                    ownedCts.CancelAfter(ProbeTimeoutMs);
                    var cancelable = ownedCts.Token;
                    using var helperCancelRegistration = cancelable.Register(job.Dispose);
                    var request = InputHelperRequest.ForSelection(source, selectEntireField);
                    request.Text = replacementText; request.IncludeAnchor = includeAnchor;
                    var encoded = JsonSerializer.Serialize(request);
                    await process.StandardInput.WriteLineAsync(encoded.AsMemory(), ownedCts.Token)
                        .ConfigureAwait(false);
                    var line = await process.StandardOutput.ReadLineAsync(ownedCts.Token)
                        .ConfigureAwait(false);
                    cancelable.ThrowIfCancellationRequested();
                    if (line == null) throw new ReplacementIOException("", null);
                    var response = JsonSerializer.Deserialize<InputHelperResponse>(line);
                    if (response == null || !response.Success || response.Probe == null)
                        throw response?.CreateException("selection") ?? new SelectionExpiredException();
                    session.Initial = response.Probe;
                    cancelable.ThrowIfCancellationRequested();
                    return session;
                }
                catch (Exception ex)
                {
                    if (job != null) job.Dispose();
                    else if (started) try { process.Kill(); } catch (InvalidOperationException) { }
                    process.Dispose();
                    token.ThrowIfCancellationRequested();
                    if (ownedCts.IsCancellationRequested) throw new TimeoutException("Источник не ответил при чтении выделения.", ex);
                    if (ex is IOException or JsonException) throw new ReplacementIOException("", ex);
                    throw;
                }
            }, token);
        internal async Task RunCheck(CancellationToken token, bool requireWritable = false)
        {
            if (!await SendCommandAsync(requireWritable ? "check-write" : "check", token)
                    .ConfigureAwait(false))
                throw new SelectionExpiredException();
        }
        internal async Task<bool> RunReadBack(CancellationToken token)
        {
            try { return await SendCommandAsync("read-back", token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is TimeoutException or ReplacementIOException or SelectionExpiredException) { return false; }
        }
        internal static void RunHelper()
        {
            try
            {
                var line = Console.ReadLine();
                if (line == null) return;
                var request = JsonSerializer.Deserialize<InputHelperRequest>(line);
                if (request == null || request.Operation != "selection") return;
                var identity = new FocusSnapshot((nint)request.TopLevel, (nint)request.Focus,
                    request.ThreadId, request.ProcessId);
                AutomationElement? originalField = null; TextPatternRange? originalRange = null;
                TextPattern? originalPattern = null; ExpectedTextMatcher? nativeProof = null;
                AutomationElement? sourceElement;
                SelectionProbe probe;
                if (request.SelectEntireField)
                {
                    probe = InputHelperHost.CaptureWebFieldSelection(identity, out sourceElement,
                        (pattern, range, focused) =>
                        { originalField = focused; originalRange = range; originalPattern = pattern; });
                }
                else probe = InputHelperHost.ProbeSelection(identity, out sourceElement, false,
                    (pattern, range, focused) =>
                    { originalField = focused; originalRange = range; originalPattern = pattern; },
                    request.Text == null ? null : (document, start, end) =>
                        nativeProof = new ExpectedTextMatcher(document, start, end, request.Text));
                Task<int[]?>? anchorTask = null;
                if (request.IncludeAnchor && originalRange != null)
                {
                    anchorTask = Task.Run(() => ScreenAnchorOf(originalRange));
                    if (anchorTask.Wait(35)) probe.ScreenAnchor = anchorTask.Result;
                }
                Console.WriteLine(JsonSerializer.Serialize(new InputHelperResponse { Success = true, Probe = probe }));
                Console.Out.Flush();
                string? command;
                while ((command = Console.ReadLine()) is "check" or "check-write" or "read-back")
                {
                    if (command == "read-back")
                    {
                        bool replaced = false;
                        try
                        {
                            if (probe.CanReplace && request.Text is { Length: > 0 } inserted)
                                foreach (var delay in new[] { 0, 50, 100, 180 })
                                {
                                    if (delay > 0) Thread.Sleep(delay);
                                    if (!FocusGuard.IsProcessTokenCurrent(identity)) break;

                                    if (nativeProof is { } proof)
                                    {
                                        if (!InputHelperHost.IsTextMatchingFocus(identity, proof)) continue;
                                        replaced = true;
                                        break;
                                    }

                                    if (originalField == null || originalPattern == null ||
                                        sourceElement == null ||
                                        !Automation.Compare(originalField, AutomationElement.FocusedElement) ||
                                        originalField.Current.IsPassword ||
                                        sourceElement.Current.ProcessId != identity.ProcessId) break;
                                    if (ReadBackIsCurrent(originalPattern, probe, inserted))
                                    {
                                        replaced = true;
                                        break;
                                    }
                                }
                        }
                        catch (Exception) { }
                        Console.WriteLine(replaced ? "1" : "0");
                        Console.Out.Flush();
                        return;
                    }
                    bool identityStillValid = false;
                    try
                    {
                        TextPatternRange? liveRange = null;
                        var current = InputHelperHost.ProbeSelection(identity, out var currentElement, true,
                            (_, range, __) => liveRange = range, null);
                        // Before a write, the live selection must confirm the original range: a stale
                        // static web range is too weak a proof here.
                        identityStillValid = (command != "check-write" || (probe.CanReplace && current.CanReplace)) &&
                            probe.Text is { Length: > 0 } expected &&
                            SelectionProbe.SelectionMatches(expected, probe.RuntimeId, current) &&
                            (command != "check-write" || originalRange == null || (liveRange != null &&
                                originalRange.Compare(liveRange))) &&
                            (sourceElement == null
                                ? currentElement == null
                                : currentElement != null &&
                                  sourceElement.Current.ProcessId == identity.ProcessId &&
                                  Automation.Compare(sourceElement, currentElement));
                    }
                    catch (ElementNotAvailableException) { }
                    catch (Exception)
                    {
                        Console.WriteLine("error"); Console.Out.Flush();
                        return;
                    }
                    Console.WriteLine(identityStillValid ? "1" : "0"); Console.Out.Flush();
                    if (!identityStillValid) break;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Console.WriteLine(JsonSerializer.Serialize(InputHelperResponse.FromException(ex))); Console.Out.Flush();
                }
                catch (IOException) { }
            }
        }
        static int[]? ScreenAnchorOf(TextPatternRange range)
        {
            try
            {
                var bounds = range.Clone();
                bounds.MoveEndpointByRange(TextPatternRangeEndpoint.End, bounds, TextPatternRangeEndpoint.Start);
                bounds.MoveEndpointByUnit(TextPatternRangeEndpoint.End,
                    System.Windows.Automation.Text.TextUnit.Character, 1);
                var rectangle = bounds.GetBoundingRectangles().FirstOrDefault();
                if (!rectangle.IsEmpty && rectangle.Width > 0 && rectangle.Height > 0 &&
                    double.IsFinite(rectangle.X) && double.IsFinite(rectangle.Y))
                    return checked(new[]
                    {
                        (int)Math.Floor(rectangle.X), (int)Math.Floor(rectangle.Y),
                        (int)Math.Ceiling(rectangle.Width), (int)Math.Ceiling(rectangle.Height)
                    });
            }
            catch (Exception) { }
            return null;
        }
        static bool ReadBackIsCurrent(
            TextPattern pattern, SelectionProbe probe, string inserted)
        {
            var ranges = pattern.GetSelection();
            if (ranges.Length != 1) return false;
            var selection = ranges[0]; var start = TextPatternRangeEndpoint.Start; var end = TextPatternRangeEndpoint.End;
            bool collapsed = selection.CompareEndpoints(start, selection, end) == 0;
            if (collapsed)
            {
                var around = selection.Clone();
                around.MoveEndpointByUnit(start, System.Windows.Automation.Text.TextUnit.Character, -inserted.Length);
                var selected = string.Equals(around.GetText(inserted.Length + 1), inserted, StringComparison.Ordinal)
                    ? around : around.FindText(inserted, true, false);
                if (selected == null || selected.CompareEndpoints(end, selection, end) != 0) return false;
                selection = selected;
            }
            var position = InputHelperHost.DescribeRangeStart(pattern, selection);
            return probe.ConfirmsInsertedText(position, selection.GetText(inserted.Length + 1), inserted);
        }
        public void Dispose()
        {
            Interlocked.Exchange(ref _lost, 1);
            _job.Dispose();
            _process.Dispose();
        }
    }
}
