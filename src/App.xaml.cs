/*
 * Sets a fixed en-US culture, starts logging and points WebView2 at the app's data directory
 * before the XAML loads, then opens the main window on launch.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using GalveRel.Client.Services;
using System.Globalization;

namespace GalveRel.Client;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        CultureInfo culture = CultureInfo.GetCultureInfo("en-US");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        AppLogger.Initialize();
        // This is set before any WebView2 starts, so its browser data goes under the app's local
        // data directory.
        Environment.SetEnvironmentVariable(
            "WEBVIEW2_USER_DATA_FOLDER",
            Path.Combine(LocalDataProtection.DataDirectory, "WebView2"));
        InitializeComponent();
        // The handler blocks until the log write finishes, so the exception is recorded before the
        // handler returns.
        UnhandledException += (_, args) => AppLogger.WriteExceptionAsync(
            "app.unhandled_exception", args.Exception).GetAwaiter().GetResult();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();
    }
}
