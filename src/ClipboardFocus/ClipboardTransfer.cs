/*
 * Runs clipboard operations through an out-of-process input helper. Each operation sends one
 * request with `InputHelperHost.SendRequestAsync` and reads the response. A caller holds the
 * single-entry gate from `AcquireGate` while it captures a snapshot, writes text with `SetText`
 * and later hands the returned sequence number to `RestoreSnapshot`. `SetText` records a random
 * owner token under the sequence number that the helper reports. `RestoreSnapshot` takes that
 * token back out, so the helper can refuse a restore when the clipboard has changed hands since
 * then.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using QuickTranslate.Services;

namespace ClipboardFocus;

internal static class ClipboardTransfer
{
    /// <summary>
    /// Allows one holder at a time, so capture, write and restore steps from different callers
    /// cannot interleave.
    /// </summary>
    private static readonly SemaphoreSlim TransactionGate = new(1, 1);
    /// <summary>
    /// Maps each sequence number returned by `SetText` to the owner token sent with that write. It
    /// is shared across threads, so every access locks on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<uint, string> Owners = new();

    public static uint SequenceNumber => ClipboardSnapshot.SequenceNumber;

    /// <summary>
    /// The caller must dispose the returned object to free the gate. If the token is cancelled
    /// while waiting, `WaitAsync` throws before the gate is taken, so nothing needs releasing.
    /// </summary>
    public static async Task<IDisposable> AcquireGate(
        CancellationToken cancellationToken = default)
    {
        await TransactionGate.WaitAsync(cancellationToken);
        return new GateReleaser();
    }

    private sealed class GateReleaser : IDisposable
    {
        // Defensively idempotent: an accidental double-dispose can never release
        // the gate twice and corrupt its semaphore count.
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                TransactionGate.Release();
            }
        }
    }

    public static async Task<ClipboardSnapshot> CaptureSnapshot(
        CancellationToken cancellationToken = default)
    {
        InputHelperResponse response = await InputHelperHost.SendRequestAsync(
            new InputHelperRequest { Operation = "capture" },
            2200,
            cancellationToken);
        // A response without a snapshot becomes an exception, so callers never receive null.
        return response.Snapshot
            ?? throw new InvalidOperationException("Не удалось сохранить буфер обмена.");
    }

    public static async Task<uint> SetText(
        string text,
        ClipboardSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        // A fresh 32-hex-digit token, unique to this write, that later restores present as proof
        // of ownership.
        string owner = Guid.NewGuid().ToString("N");
        try
        {
            // RequireSequenceMatch lets the helper refuse the write rather than
            // blindly overwrite a clipboard a foreign writer changed after capture.
            InputHelperResponse response = await InputHelperHost.SendRequestAsync(
                new InputHelperRequest
                {
                    Operation = "set",
                    Text = text,
                    Owner = owner,
                    Sequence = snapshot.CapturedSequence,
                    RequireSequenceMatch = true
                },
                2200,
                cancellationToken);

            lock (Owners)
            {
                // Bounds the map by clearing it wholesale. When the 129th write arrives, all 128
                // earlier entries are dropped, and a later restore for any of them sends a null
                // owner.
                if (Owners.Count >= 128)
                {
                    Owners.Clear();
                }
                Owners[response.Sequence] = owner;
            }
            return response.Sequence;
        }
        catch (Exception exception)
        {
            // The write may or may not have reached the clipboard: put the
            // captured snapshot back without honouring the caller's cancellation.
            try
            {
                // Sequence 0 is sent here in place of the captured sequence, while the owner token
                // of this attempt is still sent.
                await InputHelperHost.SendRequestAsync(
                    new InputHelperRequest
                    {
                        Operation = "restore",
                        Snapshot = snapshot,
                        Owner = owner,
                        Sequence = 0
                    },
                    2200,
                    CancellationToken.None);
            }
            catch (Exception cleanupException)
            {
                Logger.Info("Clipboard uncertain-write cleanup failed: " + cleanupException.GetType().Name + ".");
            }
            // Preserve the original fault/cancellation classification.
            ExceptionDispatchInfo.Capture(exception).Throw();
            return 0;
        }
    }

    public static async Task RestoreSnapshot(
        ClipboardSnapshot snapshot,
        uint expectedSequence,
        CancellationToken cancellationToken = default,
        uint expectedOwnerProcessId = 0)
    {
        string? owner;
        lock (Owners)
        {
            // The entry is removed before the request is sent, so it is gone even if the restore
            // fails or is skipped. An unknown sequence leaves `owner` null.
            Owners.Remove(expectedSequence, out owner);
        }

        InputHelperResponse response = await InputHelperHost.SendRequestAsync(
            new InputHelperRequest
            {
                Operation = "restore",
                Snapshot = snapshot,
                Sequence = expectedSequence,
                Owner = owner,
                OwnerProcessId = expectedOwnerProcessId
            },
            2200,
            cancellationToken);

        // A declined restore is only logged; callers get no exception and cannot tell it apart
        // from success.
        if (!response.Restored)
        {
            Logger.Info("Clipboard restore skipped: sequence or owner changed after FoxTranslate operation.");
        }
    }

    public static async Task<uint> CopyText(
        string text,
        CancellationToken cancellationToken = default)
    {
        // Unlike `SetText`, this takes no snapshot and records no owner, so its sequence number
        // has no entry in `Owners`.
        InputHelperResponse response = await InputHelperHost.SendRequestAsync(
            new InputHelperRequest
            {
                Operation = "copy-text",
                Text = text
            },
            2200,
            cancellationToken);
        return response.Sequence;
    }
}
