using System.Threading;
using System.Windows.Forms;

namespace CalvoNex.Agent;

internal static class Program
{
    /// <summary>
    /// Single tray app per workstation session.
    /// </summary>
    private const string MutexName = @"Local\CalvoNex.Agent.SingleInstance";

    /// <summary>A named event a second launch signals to make the running instance open Settings.</summary>
    private const string ShowEventName = @"Local\CalvoNex.Agent.ShowSettings";

    /// <summary>A named event a second launch signals to make the running instance check for an
    /// agent update now.</summary>
    private const string CheckEventName = @"Local\CalvoNex.Agent.CheckUpdate";

    [STAThread]
    private static int Main(string[] args)
    {
        bool checkNow = args.Contains("--check-update-now");
        // Background launches (startup entry / scheduled task) pass --background: the first-run
        // Settings window must not pop up for those.
        bool background = args.Contains("--background");
        // The "Local\" prefix scopes the mutex to the session, so each signed-in user gets their
        // own tray instance.
        using var mutex = new Mutex(true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            // A second launch normally means "the user wants the settings window" (Start menu /
            // double-click) — but an "Update now" launch while the tray is already running
            // must not pop the window open over the user's desktop.
            string? signal = checkNow ? CheckEventName : (background ? null : ShowEventName);
            if (signal is not null)
                try { using var evt = EventWaitHandle.OpenExisting(signal); evt.Set(); }
                catch (WaitHandleCannotBeOpenedException) { }
            // Exit code 0 is also returned for a duplicate launch, so startup tasks don't report a
            // failure.
            return 0;
        }

        // Per-monitor-v2 DPI, the stock app-wide UI font, plain GDI text.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Hop Windows Forms message boxes / window activation back onto the message-loop thread —
        // background workers call back into TrayApp from thread-pool callbacks.
        var syncContext = new WindowsFormsSynchronizationContext();
        // Must be installed before TrayApp is built, so anything it captures posts to this thread.
        SynchronizationContext.SetSynchronizationContext(syncContext);

        // Optional override of the update manifest URL; a broken URL is never silently treated as custom.
        int urlArg = Array.IndexOf(args, "--update-url");
        // The value after --update-url is used only when it exists; a trailing flag with no value
        // counts as no override.
        var (updateUrl, overrideKind, urlError) = Updater.ResolveManifestUrl(
            urlArg >= 0 && urlArg + 1 < args.Length ? args[urlArg + 1] : null);
        if (urlError is not null)
        {
            Updater.Log("bad_update_url", null, urlError);
            // A command-line override fails loudly; any other override falls back to the default channel.
            if (overrideKind == Updater.OverrideKind.CommandLine)
            {
                MessageBox.Show(urlError, "CalvoNex Print Agent",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Exit code 2 marks a bad command-line update URL; 1 marks a TrayApp start
                // failure.
                return 2;
            }
            updateUrl = new Uri(Updater.DefaultManifestUrl);
            overrideKind = Updater.OverrideKind.None;
        }

        TrayApp app;
        try
        {
            app = new TrayApp(syncContext,
                              args.Contains("--allow-print-to-file"),
                              !background,
                              updateUrl, overrideKind, checkNow);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "CalvoNex Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // Worker → message loop: one event per command, so an "open settings" request and an
        // "update check" request never merge into one.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        using var checkEvent = new EventWaitHandle(false, EventResetMode.AutoReset, CheckEventName);
        var showWatcher = ThreadPool.RegisterWaitForSingleObject(
            showEvent,
            (_, _) => app.ShowSettings(0),   // 0 = the sites tab
            null, Timeout.Infinite, false);
        var checkWatcher = ThreadPool.RegisterWaitForSingleObject(
            checkEvent,
            (_, _) => app.CheckForUpdateNow(),
            null, Timeout.Infinite, false);
        Application.Run(app);
        // Watchers are unregistered before the using-scoped events are disposed, so no callback
        // fires on a closed handle.
        showWatcher.Unregister(null);
        checkWatcher.Unregister(null);
        // ReleaseMutex throws if this thread does not own the mutex; that is ignored on exit.
        try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
        return 0;
    }
}
