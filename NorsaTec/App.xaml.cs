using System.Windows;
using System.Windows.Threading;

namespace NorsaTec;

/// <summary>
/// The start. One instance at a time: a second start signals the first one's show event, which
/// brings its window back, and exits.
/// </summary>
public partial class App : Application
{
    private const string ShowEventName = @"Local\NorsaTec.Show";
    private EventWaitHandle? _showEvent;
    private MainWindow? _window;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out bool createdNew);
        if (!createdNew)
        {
            _showEvent.Set();
            Shutdown();
            return;
        }

        AppLog.BeginRun();
        DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception) Report(exception);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Report(args.Exception);
            args.SetObserved();
        };

        ThemeState.Install();
        bool startMinimized = e.Args.Any(arg => string.Equals(arg, "--minimized", StringComparison.OrdinalIgnoreCase));
        _window = new MainWindow(startMinimized, _showEvent);
        // The window hides itself to the tray instead of closing; its Exit item closes it for real.
        _window.Closed += (_, _) => Shutdown();
        _window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Only the instance that set the marker clears it.
        if (_window is not null) AppLog.EndRun();
        _showEvent?.Dispose();
        base.OnExit(e);
    }

    private void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs args)
    {
        Report(args.Exception);
        // The window stays up and says what happened, rather than vanishing.
        args.Handled = true;
    }

    private void Report(Exception exception)
    {
        AppLog.Crash(exception);
        try { _window?.ReportCrash(exception); }
        catch (Exception ex) { AppLog.Write("The crash could not be shown: " + ex.Message); }
    }
}
