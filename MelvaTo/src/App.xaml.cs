/*
 * Keeps the app to a single running instance and builds its main window. A launch that finds the
 * named mutex already held signals the named show-request event and exits, so the running copy can
 * surface its window. The first instance registers a thread-pool wait on that event and hands each
 * signal to the main window's dispatcher. OnLaunched builds the window with retries and keeps it
 * hidden when started with the autostart flag.
 */
using Microsoft.UI.Xaml;
using WinRT;

namespace MelvaTo;

public partial class App : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    private const string SingleInstanceMutexName = "MelvaTo.SingleInstance.Mutex";
    private const string ShowRequestEventName = "MelvaTo.SingleInstance.ShowRequest";

    private Window? _window;
    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _showRequestEvent;
    private RegisteredWaitHandle? _showRequestRegistration;

    public App()
    {
        try
        {
            // Taking initial ownership and keeping the mutex in a field holds it for the process's
            // life, so later launches see createdNew as false.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
            if (!createdNew)
            {
                try
                {
                    using var showEvent = EventWaitHandle.OpenExisting(ShowRequestEventName);
                    showEvent.Set();
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // The owning process disappeared between our mutex check and the open attempt.
                }
                // Exiting here stops the second copy before it initializes any UI or reporting.
                Environment.Exit(0);
                return;
            }
        }
        catch (Exception)
        {
            // Never gate startup on the instance check itself.
            _singleInstanceMutex = null;
        }

        JalbetorSentry.Initialize();
        this.InitializeComponent();

        // Auto-reset means each Set wakes the registered callback once, then the event returns to
        // unsignaled.
        _showRequestEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ShowRequestEventName);
        // The callback runs on a thread-pool thread, so it touches the window only through its
        // DispatcherQueue.
        _showRequestRegistration = ThreadPool.RegisterWaitForSingleObject(
            _showRequestEvent,
            (_, _) =>
            {
                // A signal that arrives before OnLaunched assigns _window is dropped.
                if (_window is MainWindow main)
                {
                    main.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, main.BringToForeground);
                }
            },
            state: null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = CreateMainWindowRidingOutAnUpdateInProgress();

        var cmdArgs = Environment.GetCommandLineArgs();
        // The flag match ignores case and may appear anywhere in the arguments.
        if (cmdArgs.Any(a => string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase)))
        {
            ((MainWindow)_window).StartHidden();
            return;
        }

        _window.Activate();
    }

    // An update in progress can make the main window fail to construct.
    // Retry a few times with a pause; the final attempt lets any error surface.
    private static MainWindow CreateMainWindowRidingOutAnUpdateInProgress()
    {
        var delay = TimeSpan.FromSeconds(3);
        // Attempts 1 to 4 each get a 3-second pause on failure, which adds up to 12 seconds at
        // most, before the unguarded fifth try.
        for (int attempt = 1; attempt < 5; attempt++)
        {
            try
            {
                return new MainWindow();
            }
            catch (Exception)
            {
                // This blocks the calling thread during the wait.
                Thread.Sleep(delay);
            }
        }
        return new MainWindow();
    }
}
