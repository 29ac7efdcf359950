using System.Windows;
using System.Windows.Threading;
using DesktopGroups.Interop;
using DesktopGroups.Services;
using DesktopGroups.Views;

namespace DesktopGroups;

/// <summary>Starts the icon layer over the desktop: one instance, one window, one service.</summary>
public partial class App : Application
{
    // Held for the whole run: the mutex is what tells a second start that this one is running.
    private Mutex? _instance;
    private AppSettings? _settings;
    private DesktopService? _service;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var instance = new Mutex(true, "DesktopGroups.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            instance.Dispose();
            MessageBox.Show(L.T("app.alreadyRunning"), L.T("app.name"), MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }
        _instance = instance;

        _settings = AppSettings.Load();
        if (_settings.HideShellIcons) DesktopHost.SetShellIconsVisible(false);

        _service = new DesktopService(_settings, Dispatcher);
        var window = new DesktopWindow(_settings, _service);
        MainWindow = window;
        window.Show();
        // After Show, so RowCapacity already reflects the screen when the first items are placed.
        _service.Start();
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(L.T("app.error", e.Exception.Message), L.T("app.name"), MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _service?.Dispose();
        // A deferred save may still be pending; this one writes the final state.
        _settings?.Save();
        if (_settings is not null) DesktopHost.SetShellIconsVisible(true);
        _instance?.Dispose();
        base.OnExit(e);
    }
}
