/*
 * Writes log lines to a file under the user's application-data folder, off the caller's thread.
 * `Write` timestamps each message and puts it on a bounded queue. One background thread drains the
 * queue and appends each line to disk, rotating the file when it grows large. `Shutdown` stops new
 * entries and waits briefly for the writer to finish. `ShutdownAsync` waits on a completion source
 * instead, which the writer sets when it exits.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ClipboardFocus;

internal static class Logger
{
    private const long MaxLogBytes = 5 * 1024 * 1024;
    private const int MaxQueuedEntries = 4096;
    /// <summary>
    /// Holds at most 4096 pending lines. When it is full, `Write` discards the oldest line instead
    /// of blocking.
    /// </summary>
    private static readonly BlockingCollection<string> Queue = new(MaxQueuedEntries);
    private static readonly Thread WriterThread;
    private static readonly TaskCompletionSource WriterStopped =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static int _stopping;

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FoxTranslate",
        "foxtranslate.log");

    /// <summary>
    /// Runs on first use of `Logger`, so the writer thread starts then. As a background thread, it
    /// cannot keep the process alive.
    /// </summary>
    static Logger()
    {
        WriterThread = new Thread(Run)
        {
            IsBackground = true,
            Name = "FoxTranslate.LogWriter"
        };
        WriterThread.Start();
    }

    private static string BackupPath => LogPath + ".1";

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception exception)
        => Write("ERROR", $"{message}{Environment.NewLine}{exception}");

    public static void Shutdown(TimeSpan? wait = null)
    {
        // Only the first call proceeds. Once the flag is set, `Write` also drops every new
        // message.
        if (Interlocked.Exchange(ref _stopping, 1) != 0)
        {
            return;
        }

        try
        {
            Queue.CompleteAdding();
        }
        catch
        {
            // A reentrant logger means the writer may already be stopping.
        }

        try
        {
            // A writer thread that joined itself would block for the whole timeout, hence the
            // current-thread check.
            if (WriterThread.IsAlive && WriterThread != Thread.CurrentThread)
            {
                WriterThread.Join(wait ?? TimeSpan.FromMilliseconds(750));
            }
        }
        catch
        {
            // Logging must never keep the shutdown path from finishing.
        }
    }

    public static async Task ShutdownAsync(TimeSpan wait)
    {
        // A zero wait makes `Shutdown` return at once. The caller's budget then applies only to
        // the asynchronous wait below.
        Logger.Shutdown(TimeSpan.Zero);
        try
        {
            await Logger.WriterStopped.Task.WaitAsync(wait).ConfigureAwait(false);
        }
        catch
        {
            // The finite shutdown budget wins.
        }
    }

    private static void Write(string level, string message)
    {
        if (Volatile.Read(ref _stopping) != 0)
        {
            return;
        }

        try
        {
            string line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] [{level}] {message}{Environment.NewLine}";
            // If another thread refills the queue between `TryTake` and the second `TryAdd`, this
            // line is lost. A `TryAdd` made after `CompleteAdding` throws, and the catch below
            // swallows it.
            if (!Queue.TryAdd(line))
            {
                // Keep the newest diagnostics by discarding the oldest queued entry.
                Queue.TryTake(out _);
                Queue.TryAdd(line);
            }
        }
        catch
        {
            // A lost diagnostic line is preferable to slowing the clipboard path.
        }
    }

    private static void Run()
    {
        try
        {
            // The enumeration ends only after `CompleteAdding` has been called and the queue is
            // empty, so lines already queued are still written before `WriterStopped` is set.
            foreach (string line in Queue.GetConsumingEnumerable())
            {
                WriteToDisk(line);
            }
        }
        catch
        {
        }
        finally
        {
            WriterStopped.TrySetResult();
        }
    }

    private static void WriteToDisk(string line)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // Rotation is checked before each append, so the file can pass 5 MiB by one line
            // before it moves.
            RotateIfNeeded();
            File.AppendAllText(LogPath, line);
            // Also mirror to stdout for interactive debugging (no-op when detached).
            try
            {
                Console.Write(line);
            }
            catch
            {
            }
        }
        catch
        {
            // Diagnostics must never affect the clipboard path.
        }
    }

    private static void RotateIfNeeded()
    {
        try
        {
            FileInfo info = new(LogPath);
            if (!info.Exists || info.Length < MaxLogBytes)
            {
                return;
            }

            // Only one backup is kept; the previous backup is deleted before the current log takes
            // its name.
            if (File.Exists(BackupPath))
            {
                File.Delete(BackupPath);
            }

            File.Move(LogPath, BackupPath);
        }
        catch
        {
            // Diagnostics must never affect the clipboard path.
        }
    }
}
