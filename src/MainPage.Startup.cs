/*
 * Runs the page's startup once: initializes WebView2, loads the installation id and saved state,
 * and starts every run signed out. It then shows cached content, starts the three timers and
 * refreshes from the network. A later Loaded after Unloaded only restores the client and timers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace GalveRel.Client;

public sealed partial class MainPage : Page
{
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once for the same page; the flag keeps setup to a single run. A
        // page re-attached after Unloaded gets back the API client and timers that Unloaded released.
        if (_initialized) { if (_resumeOnLoad) { _resumeOnLoad = false; RecreateApiClient(); _deviceTimer.Start(); _refreshTimer.Start(); _playbackTimer.Start(); } return; } _initialized = true; SetBusy("initialization", "Initializing TubeWhitelist…");
        try
        {
            // The WebView2 core must exist before the browser configuration that follows.
            await Browser.EnsureCoreWebView2Async();
            // The startup log write is not awaited, so it does not delay initialization.
            _ = AppLogger.WriteAsync("app.started", null);
            await ConfigureBrowserAsync();
            _clientUuid = await ClientInstallation.GetOrCreateAsync(LocalDataProtection.GetPath("installation-id.txt"));
            _state = await _stateStore.LoadAsync();
            ApplyTheme();
            // A saved whitelist is dropped unless it is bound to this installation's UUID.
            if (!DevicePlaybackPolicy.HasClientBinding(_state.Whitelist, _clientUuid)) _state.Whitelist = null;
            // Every start is signed out, and the cleared identity is saved so no earlier token
            // stays on disk.
            _state.User = null; _state.Family = null; _state.Token = null;
            await _stateStore.SaveAsync(_state);
            // Carries a minute count over to seconds only when no seconds are stored yet; for
            // example, 15 minutes becomes 900 seconds.
            if (_state.UsageSeconds == 0 && _state.UsageMinutes > 0) _state.UsageSeconds = _state.UsageMinutes * 60L;
            InitializeTrustedClock();
            RecreateApiClient(); UpdateIdentityAndPolicy(); await LoadCachedContentAsync(); SetBusy("initialization", null);
            _ = CheckForUpdateAsync();
            _deviceTimer.Start(); _refreshTimer.Start(); _playbackTimer.Start(); await EnforceTimePolicyAsync();
            // Records the navigation version after cached content is shown and before the network
            // refresh, and passes it to NavigateInitialContentIfIdle.
            var navigationVersionAfterCache = _userNavigationVersion;
            await RefreshContentAsync(); NavigateInitialContentIfIdle(navigationVersionAfterCache);
            if (_state.Whitelist is null)
                StatusText.Text = "Open Settings to show the client UUID QR code, then bind this client to a whitelist in the web admin.";
        }
        catch (Exception error)
        {
            await AppLogger.WriteExceptionAsync("app.initialization_failed", error);
            ShowError(FriendlyMessage(error, "TubeWhitelist could not start. Please restart the application."));
        }
        finally { SetBusy("initialization", null); }
    }
}
