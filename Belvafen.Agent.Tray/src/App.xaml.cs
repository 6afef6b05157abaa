/*
 * Keeps a single tray process per session and lets later launches ask it to show its status. The
 * named mutex decides which launch runs; a losing launch sets the named show event only when given
 * "--show", then shuts down. The winning launch attaches the theme, starts the tray icon and the
 * foreground reporter, and then creates the show event, so a launch that arrives before that step
 * finds no event and its request is dropped. OnExit tears these down and releases the mutex only
 * when this instance started the tray.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;
using Belvafen.Agent.Core;

namespace Belvafen.Agent.Tray;

public partial class App : Application
{
    private static readonly string SingleInstanceMutexName = AgentInstance.Suffixed(@"Local\Belvafen.Agent.Tray", ".");
    private static readonly string ShowSignalName = AgentInstance.Suffixed(@"Local\Belvafen.Agent.Tray.Show", ".");

    private Mutex? _singleInstance;
    private EventWaitHandle? _showSignal;
    private RegisteredWaitHandle? _showWait;
    private TrayIcon? _tray;
    private ForegroundReporter? _foreground;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The flag is matched in any letter case, so "--SHOW" also counts.
        var showRequested = e.Args.Contains("--show", StringComparer.OrdinalIgnoreCase);

        // Only one tray icon, even when Windows starts a second one at sign-in while the
        // first is still there. A second launch hands over if it can and gets out.
        _singleInstance = new Mutex(true, SingleInstanceMutexName, out var first);
        if (!first)
        {
            if (showRequested && EventWaitHandle.TryOpenExisting(ShowSignalName, out var existing))
            {
                using (existing)
                {
                    existing.Set();
                }
            }
            Shutdown();
            return;
        }

        HighContrastTheme.Attach(Resources);

        _tray = new TrayIcon();
        _tray.Start();

        _foreground = new ForegroundReporter();
        _foreground.Start();

        // Auto-reset, so each Set wakes the registered wait once and then the event closes again
        // by itself.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignalName);
        _showWait = ThreadPool.RegisterWaitForSingleObject(
            _showSignal,
            (_, _) => Dispatcher.BeginInvoke(() => _tray?.ShowStatus()),
            state: null,
            millisecondsTimeOutInterval: -1,
            executeOnlyOnce: false);

        if (showRequested)
        {
            _tray.ShowStatus();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _foreground?.Dispose();
        // Unregistering comes before disposing the event so the wait no longer holds a handle that
        // is being closed.
        _showWait?.Unregister(null);
        _showSignal?.Dispose();
        _tray?.Dispose();

        if (_singleInstance is not null)
        {
            // A non-null tray marks the instance that got past the first-instance check and so
            // owns the mutex.
            if (_tray is not null)
            {
                // ReleaseMutex throws for a mutex this instance does not own.
                _singleInstance.ReleaseMutex();
            }
            _singleInstance.Dispose();
        }

        base.OnExit(e);
    }
}
