using System;
using System.Threading;
using System.Windows;
using TimelapseStudio.Core;

namespace TimelapseStudio;

public partial class App : Application
{
    /// <summary>
    /// Kept for the whole run so the named mutex stays held; it is disposed in OnExit.
    /// </summary>
    Mutex? _mutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Gather any links / files handed to us.
        string forward = e.Args.Length > 0 ? string.Join(" ", e.Args) : "";

        // Single instance: if one is already running, hand the link to it and exit.
        _mutex = new Mutex(true, "TimelapseStudio.SingleInstance.v1", out bool first);
        // If forwarding fails, startup continues and this launch opens a second window.
        if (!first && Launch.SendToRunning(forward))
        {
            Shutdown();
            return;
        }

        // Last-resort safety net so an unexpected exception never silently kills the app.
        DispatcherUnhandledException += (_, ev) =>
        {
            Log.Error("Unhandled UI error", ev.Exception);
            MessageBox.Show("Something went wrong:\n" + ev.Exception.Message
                            + "\n\nDetails are in " + Log.FilePath,
                            "Timelapse Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking it handled keeps the app running after the message box.
            ev.Handled = true;
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            Log.Error("Unobserved task error", ev.Exception);
            ev.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
        {
            // This event cannot stop termination, so the error is only logged.
            if (ev.ExceptionObject is Exception x) Log.Error("Fatal error", x);
        };

        Log.Info($"Timelapse Studio started · {Environment.OSVersion} · .NET {Environment.Version} · {Environment.ProcessorCount} cores");

        // Register the browser link scheme and start listening for
        // links forwarded from it and from later launches.
        Launch.RegisterScheme();
        var win = new MainWindow();
        MainWindow = win;
        win.Show();

        // Started once the window exists; BeginInvoke queues each link onto the UI thread.
        Launch.StartServer(text => Dispatcher.BeginInvoke(() => win.OpenExternal(text)));

        // Anything passed at launch → open it.
        if (!string.IsNullOrWhiteSpace(forward))
            win.OpenExternal(forward);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try { _mutex?.Dispose(); } catch { }
        base.OnExit(e);
    }
}
