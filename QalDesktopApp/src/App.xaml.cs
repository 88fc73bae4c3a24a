/*
 * Shows a login dialog before the main overlay. Startup and ReturnToLogin both switch to explicit
 * shutdown, so closing windows does not end the process. Only a dialog result of true replaces
 * MainWindow with an OverlayWindow; after that, closing the overlay ends the app.
 */
using QalDesktop.Core;

namespace QalDesktop.App;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        ShowLoginGate();
    }

    public void ReturnToLogin()
    {
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        // The window list is copied first because closing each window removes it from the
        // collection being iterated.
        foreach (var window in Windows.Cast<System.Windows.Window>().ToArray())
            window.Close();
        ShowLoginGate();
    }

    private void ShowLoginGate()
    {
        var store = new SettingsStore();
        var settings = store.Load();
        QalLocalization.CurrentLanguage = settings.UiLanguage;
        var login = new LoginWindow(store, settings);
        MainWindow = login;
        if (login.ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var overlay = new OverlayWindow();
        MainWindow = overlay;
        // This is set only once the overlay is the main window, so closing the login dialog
        // earlier could not end the app.
        ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
        overlay.Show();
    }
}
