/*
 * Runs the application as a tray program. Startup takes one of three routes: it hands the command
 * line to the input helper mode, runs a release self-test, or takes the single-instance mutexes
 * and builds the main window, tray icon and menu. Every exit request goes through one shared
 * asynchronous task. That task hides the tray, closes secondary windows, awaits the main window's
 * shutdown, flushes the logger within a time bound and calls Shutdown, which leads to OnExit for
 * final disposal and mutex release. The _shutdownRequested flag is set the moment exit is
 * requested and suppresses tray notices, double-click settings and error dialogs from then on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using ClipboardFocus;

namespace QuickTranslate
{
    public partial class App : System.Windows.Application
    {
        private MainWindow _mainWindow;
        private System.Windows.Forms.NotifyIcon _trayIcon;
        private System.Drawing.Icon _trayAppIcon;
        /// <summary>
        /// Holds every mutex handle opened during lock acquisition, owned or not, so each one is
        /// disposed on release.
        /// </summary>
        private readonly List<System.Threading.Mutex> _instanceMutexes = new();
        /// <summary>
        /// Holds only the mutexes this process created and therefore owns; ReleaseMutex is called
        /// just on these.
        /// </summary>
        private readonly List<System.Threading.Mutex> _ownedInstanceMutexes = new();
        /// <summary>
        /// Set when the input helper consumed the command line; OnExit then skips tray, runtime and
        /// mutex cleanup, none of which was set up.
        /// </summary>
        private bool _inputSafetyHelperMode;
        private bool _shutdownRequested;
        /// <summary>
        /// Stores the single exit task so repeated exit requests share it instead of starting a
        /// second shutdown.
        /// </summary>
        private Task _exitTask;

        // The public FoxTranslate name keeps the compatibility mutex so the
        // previous QuickTranslate build cannot run beside this release.
        private static readonly string[] SingleInstanceMutexNames =
        {
            @"Local\QuickTranslate.SingleInstance.2026",
            @"Local\FoxTranslate.SingleInstance.2026"
        };

        internal void ShowShortcutNotice(string message, Func<bool> current = null)
        {
            // Posts to the dispatcher so any thread can call this; both checks run when the posted
            // action executes, not at call time.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A null predicate means always show. A predicate returning false drops a notice
                // that is stale by the time it runs. 2500 is the balloon timeout in milliseconds.
                if (!_shutdownRequested && (current?.Invoke() ?? true))
                    _trayIcon?.ShowBalloonTip(2500, "FoxTranslate", message, System.Windows.Forms.ToolTipIcon.Info);
            }));
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // When the helper handles the arguments, the process exits at once without
            // base.OnStartup, logging handlers, locks or tray.
            if (InputHelperHost.HandleCommandLine(e.Args))
            {
                _inputSafetyHelperMode = true;
                Shutdown(0);
                return;
            }

            RegisterGlobalErrorHandlers();
            Logger.Info($"FoxTranslate starting. process={RuntimeInformation.ProcessArchitecture}, os={RuntimeInformation.OSArchitecture}, 64bitOS={System.Environment.Is64BitOperatingSystem}, INPUT={SendInput.InputStructSize} bytes.");

            // The self-test runs before lock acquisition, so it works while another instance holds
            // the mutexes; its return value becomes the process exit code.
            if (e.Args.Any(arg => arg.Equals("--self-test", StringComparison.OrdinalIgnoreCase)))
            {
                base.OnStartup(e);
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown(SelfTestRunner.RunReleaseSelfTest());
                return;
            }

            // Runs before any window or tray icon exists, so a blocked second instance leaves
            // nothing to clean up except what the lock method already released.
            if (!TryAcquireSingleInstanceLocks(out string conflictingMutex))
            {
                Logger.Info("Second FoxTranslate instance blocked by mutex: " + conflictingMutex);
                MessageBox.Show("FoxTranslate уже запущен.\n\nПроверьте системный трей и закройте старую версию перед запуском новой. Одновременно может работать только один FoxTranslate.", "FoxTranslate", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            Logger.Info("Single-instance compatibility locks acquired for current and legacy FoxTranslate builds.");

            base.OnStartup(e);
            // Closing windows no longer ends the app; only the explicit Shutdown calls in this
            // class do.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            try
            {
                _mainWindow = new MainWindow();
                // Creates the native window handle without showing the window.
                new WindowInteropHelper(_mainWindow).EnsureHandle();

                var trayMenu = new System.Windows.Forms.ContextMenuStrip();
                // Disabled, display-only item whose text is recomputed each time the menu opens,
                // so it reflects the current shortcut state.
                var shortcutStatus = trayMenu.Items.Add(_mainWindow.ReplacementShortcutStatus());
                shortcutStatus.Enabled = false;
                trayMenu.Opening += (_, _) => shortcutStatus.Text = _mainWindow.ReplacementShortcutStatus();
                trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                trayMenu.Items.Add("Настройки", null, (_, _) => _mainWindow.OpenSettings());
                trayMenu.Items.Add("Показать", null, (_, _) => _mainWindow.ShowLastResult());
                trayMenu.Items.Add("Открыть лог", null, (_, _) => OpenLogFile());
                trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                // Every exit click awaits the same task, so clicking again while shutdown runs
                // starts nothing new.
                trayMenu.Items.Add("Выход", null, async (_, _) => await RequestExitAsync());

                _trayAppIcon = AppIcons.LoadTrayIcon();

                _trayIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = _trayAppIcon,
                    Text = "FoxTranslate",
                    Visible = true,
                    ContextMenuStrip = trayMenu
                };
                // Ignored once exit has begun, so settings cannot reopen during shutdown.
                _trayIcon.DoubleClick += (_, _) => { if (!_shutdownRequested) _mainWindow.OpenSettings(); };

                Logger.Info("FoxTranslate v0.10.59 r1 started successfully. Nonblocking bounded runtime shutdown and detached foreign input queues are ready.");
            }
            catch (Exception ex)
            {
                Logger.Error("Startup failed.", ex);
                MessageBox.Show("FoxTranslate не удалось запустить. Подробности записаны в:\n" + Logger.LogPath + "\n\n" + ex.Message,
                    "FoxTranslate — ошибка запуска", MessageBoxButton.OK, MessageBoxImage.Error);
                // A failed startup leaves the app alive under explicit shutdown mode, so it exits
                // through the normal path; that path null-checks the tray icon and main window.
                _ = RequestExitAsync();
            }
        }

        private Task RequestExitAsync()
        {
            if (_exitTask != null)
                return _exitTask;

            // Set before the task starts so notices, double-clicks and error dialogs stop
            // immediately.
            _shutdownRequested = true;
            return _exitTask = ExitCoreAsync();
        }

        private async Task ExitCoreAsync()
        {
            // Lets the calling menu handler return before any shutdown work runs; the rest
            // continues as a later dispatcher callback.
            await Task.Yield();
            Logger.Info("Tray exit requested. Starting asynchronous runtime shutdown.");

            try
            {
                var menu = _trayIcon?.ContextMenuStrip;
                if (menu != null)
                    menu.Enabled = false;
                if (_trayIcon != null)
                    _trayIcon.Visible = false;

                // Main window shutdown is started first and awaited only after the other windows
                // are closed.
                var mainShutdown = _mainWindow?.ExitApplicationAsync() ?? Task.CompletedTask;

                // Close UI surfaces before awaiting the worker/process cleanup.
                foreach (Window window in Windows.OfType<Window>().ToArray())
                {
                    // The main window is left out here because its own shutdown task is still
                    // running.
                    if (!ReferenceEquals(window, _mainWindow))
                    {
                        try { window.Close(); }
                        catch (Exception ex) { Logger.Error("Secondary window shutdown warning.", ex); }
                    }
                }

                await mainShutdown;
            }
            catch (Exception ex)
            {
                Logger.Error("Application shutdown warning.", ex);
            }
            finally
            {
                Logger.Info("FoxTranslate exiting. Asynchronous shutdown finished.");
                // Gives pending log writes at most 750 ms before the app shuts down.
                await Logger.ShutdownAsync(TimeSpan.FromMilliseconds(750));
                // Runs even after a failure above, so the process always reaches OnExit.
                Shutdown();
            }
        }

        private void RegisterGlobalErrorHandlers()
        {
            DispatcherUnhandledException += (_, args) =>
            {
                Logger.Error("Unhandled WPF dispatcher exception.", args.Exception);
                // Marking it handled keeps the dispatcher and the app running after the error.
                args.Handled = true;
                // No dialog once exit has begun; the error is only logged.
                if (_shutdownRequested)
                    return;

                try
                {
                    MessageBox.Show(
                        "Произошла ошибка, но FoxTranslate продолжает работу.\n\n" + args.Exception.Message + "\n\nЛог: " + Logger.LogPath,
                        "FoxTranslate",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                catch
                {
                    // Logging is the primary diagnostic. The application remains alive after a recoverable user-input failure.
                }
            };

            // This handler only logs; it cannot keep the process alive.
            System.AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception exception)
                    Logger.Error("Unhandled AppDomain exception.", exception);
                else
                    Logger.Info($"Unhandled AppDomain object: {args.ExceptionObject}");
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Logger.Error("Unobserved task exception.", args.Exception);
                // Marked observed after logging so the exception is not escalated further.
                args.SetObserved();
            };
        }

        private bool TryAcquireSingleInstanceLocks(out string conflictingMutex)
        {
            conflictingMutex = null;
            foreach (string mutexName in SingleInstanceMutexNames)
            {
                System.Threading.Mutex mutex = null;
                try
                {
                    // Asks for initial ownership. createdNew is false when another process already
                    // has the name, and then this process does not own the mutex.
                    mutex = new System.Threading.Mutex(true, mutexName, out bool createdNew);
                    // Added before the createdNew check so a non-owned handle still gets disposed
                    // by the release method.
                    _instanceMutexes.Add(mutex);
                    // The first name already present stops the loop, and any mutex this call
                    // already acquired is given up.
                    if (!createdNew)
                    {
                        conflictingMutex = mutexName;
                        ReleaseSingleInstanceLocks();
                        return false;
                    }
                    _ownedInstanceMutexes.Add(mutex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Disposes the mutex if construction had returned before the exception.
                    mutex?.Dispose();
                    conflictingMutex = mutexName;
                    Logger.Error("Could not acquire single-instance mutex " + mutexName + "; another integrity-level copy may already be running.", ex);
                    ReleaseSingleInstanceLocks();
                    return false;
                }
                catch
                {
                    mutex?.Dispose();
                    ReleaseSingleInstanceLocks();
                    throw;
                }
            }

            return true;
        }

        private void ReleaseSingleInstanceLocks()
        {
            // Releases in reverse order of acquisition; ReleaseMutex throws if the calling thread
            // does not own the mutex, and that is ignored.
            for (var i = _ownedInstanceMutexes.Count - 1; i >= 0; i--)
            {
                try { _ownedInstanceMutexes[i].ReleaseMutex(); }
                catch { } // Dispose gives abandoned mutex semantics to other processes.
            }
            _ownedInstanceMutexes.Clear();

            // Disposes owned and non-owned handles alike, then clears both lists so a second call
            // does nothing.
            foreach (var mutex in _instanceMutexes)
            {
                try { mutex.Dispose(); } catch { }
            }
            _instanceMutexes.Clear();
        }

        private static void OpenLogFile()
        {
            try
            {
                // Creates the folder and a one-line file so the shell always has a file to open.
                Directory.CreateDirectory(Path.GetDirectoryName(Logger.LogPath));
                if (!File.Exists(Logger.LogPath))
                    File.WriteAllText(Logger.LogPath, "FoxTranslate log\r\n");
                // UseShellExecute opens the log with the program registered for its file type; any
                // failure is only logged.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Logger.LogPath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("Could not open log file.", ex);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Helper mode set up none of the resources below, so only the base handler runs.
            if (_inputSafetyHelperMode)
            {
                base.OnExit(e);
                return;
            }

            // The returned task is not awaited here.
            _mainWindow?.StopRuntimeAsync();
            Logger.Info("FoxTranslate OnExit reached.");
            // Hidden before disposal so the icon leaves the notification area; its Icon is
            // disposed only after the NotifyIcon that uses it.
            if (_trayIcon != null) { _trayIcon.Visible = false; _trayIcon.Dispose(); }
            _trayAppIcon?.Dispose();
            _trayAppIcon = null;

            // Lets another instance start as soon as this process reaches exit.
            ReleaseSingleInstanceLocks();

            // Returns at once when ExitCoreAsync already gave the logger its bounded flush; the
            // self-test and second-instance exits get that flush here.
            Logger.Shutdown();
            base.OnExit(e);
        }
    }
}
