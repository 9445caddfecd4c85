/*
 * Holds the browser side of the main page: a PIN gate for leaving the app, an activation panel
 * that shows this client's UUID as a QR code beside a grid of device settings, and the WebView2
 * setup. ConfigureBrowserAsync locks down browser features, wires event handlers and injects a
 * script into every document. That script blocks user input in watch-only mode, sends link clicks
 * and media state to the host as web messages, and pauses video while playback is blocked.
 * ApplyBrowserPolicyAsync pushes the two flags the script reads into the current page. It has no
 * effect until ConfigureBrowserAsync has created the CoreWebView2.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using QRCoder;
using Windows.Storage.Streams;
using UiImage = Microsoft.UI.Xaml.Controls.Image;

namespace GalveRel.Client;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Returns true when the exit may proceed: no whitelist requires a PIN, or the entered PIN
    /// matches. A mismatch leaves restriction and the whitelist untouched.
    /// </summary>
    private async Task<bool> AuthorizeExitAsync()
    {
        // A null whitelist counts as needing no PIN, so the exit goes ahead with no prompt.
        if (_state.Whitelist == null || !PinPolicy.RequiresPin(_state.Whitelist)) return true;
        var pin = new PasswordBox { Header = "PIN", PlaceholderText = "Enter the PIN to exit" };
        // Cancel, or closing the dialog any other way, returns false with no error message,
        // because only the primary button continues.
        if (await CreateDialog("Exit TubeWhitelist", pin, "Exit", "Cancel").ShowAsync() != ContentDialogResult.Primary) return false;
        if (PinPolicy.CanExit(_state.Whitelist, pin.Password)) return true;
        // There is no retry loop here, so each further attempt needs a new call.
        ShowError("Incorrect PIN. TubeWhitelist will continue running.");
        return false;
    }

    private async Task<StackPanel> BuildActivatedPanelAsync()
    {
        // PNG bytes: error correction level Q, 8 pixels per module, drawing the quiet zone. The "D"
        // format gives the hyphenated 36-character UUID, the same text shown below.
        var png = PngByteQRCodeHelper.GetQRCode(_clientUuid.ToString("D"), QRCodeGenerator.ECCLevel.Q, 8, true);
        // The PNG bytes have to sit in a WinRT stream because BitmapImage.SetSourceAsync takes an
        // IRandomAccessStream, not a byte array.
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(png);
            // DataWriter buffers its writes, so without StoreAsync the bytes would never reach the
            // stream and the bitmap would load nothing. The inner using block finishes this before
            // the stream is read.
            await writer.StoreAsync();
        }

        var bitmap = new BitmapImage();
        await bitmap.SetSourceAsync(stream);
        var panel = new StackPanel { Spacing = 12 };
        // The QR image is scaled to a fixed 100 by 100 display size, whatever the PNG's pixel size
        // is from 8 pixels per module.
        panel.Children.Add(new UiImage { Source = bitmap, Width = 100, Height = 100, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = $"client UUID: {_clientUuid:D}", IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Add a client in the web admin, scan the client UUID, and select a whitelist.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "API address", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        // NoWrap inside a horizontal-only ScrollViewer keeps a long endpoint URL on one line and
        // lets it scroll rather than break mid-address.
        panel.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = new TextBlock { Text = _state.EndpointUrl, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.NoWrap } });

        // Two-column grid: intent and device identity pair together; wide facts span both
        // columns. The layout is fixed (not reflowed by window width) to keep the codebase lean.
        var grid = new Grid { ColumnSpacing = 24, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        int row = 0, column = 0;
        // Each item's Label, Value and FullWidth flag decide its cell, so the order Create yields
        // sets the layout.
        foreach (var setting in DeviceSettingsDetails.Create(_state.Whitelist, _playlists))
        {
            // A full-width item that arrives while a row is half filled moves to a new row and
            // leaves column 1 of the previous row empty.
            if (setting.FullWidth && column == 1) { row++; column = 0; }
            while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each cell is a dimmed small label stacked over a selectable, wrapping value.
            var cell = new StackPanel { Spacing = 2 };
            cell.Children.Add(new TextBlock { Text = setting.Label, FontSize = 12, Opacity = 0.65 });
            cell.Children.Add(new TextBlock { Text = setting.Value, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap });
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            // For example, take items A (half), B (full), C (half) and D (half). A lands at row 0,
            // column 0. B finds column 1, moves to row 1 and spans both columns. C and D then fill
            // row 2, columns 0 and 1. Rows are added on demand by the while loop above, each
            // auto-sized.
            if (setting.FullWidth) { Grid.SetColumnSpan(cell, 2); row++; column = 0; }
            else if (++column == 2) { row++; column = 0; }
            grid.Children.Add(cell);
        }
        panel.Children.Add(grid);
        // The shortcut protection message closes the panel in small text below the settings grid.
        panel.Children.Add(new TextBlock { Text = _shortcutProtectionMessage, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        return panel;
    }

    /// <summary>
    /// EnsureCoreWebView2Async must finish first, since CoreWebView2 and its Settings are null
    /// until then. In the injected script, each video element is tagged with a data attribute so
    /// its listeners attach only once. Media state is reported from video events, from a
    /// MutationObserver on the whole document and from a 2-second timer, so the host receives
    /// repeated messages. An unavailable report is sent once per URL, and the flag resets when
    /// location.href changes. Embed URLs without a v parameter are reported as watch URLs built
    /// from the player's videoId, with any list parameter kept.
    /// </summary>
    private async Task ConfigureBrowserAsync()
    {
        await Browser.EnsureCoreWebView2Async();
        var settings = Browser.CoreWebView2.Settings;
        // With accelerator keys off, browser shortcut keys no longer act on the page.
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsStatusBarEnabled = false;
        // With the built-in error page off, a failed navigation shows no browser error page.
        settings.IsBuiltInErrorPageEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        // Blocking host objects means page script cannot reach native objects. The page talks to
        // the host only through postMessage.
        settings.AreHostObjectsAllowed = false;
        Browser.NavigationStarting += Browser_NavigationStarting;
        Browser.NavigationCompleted += Browser_NavigationCompleted;
        Browser.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
        // The injected script posts two kinds of message here. Those with source 'galverel-link'
        // carry the clicked link's href and a title of at most 512 characters. Those with source
        // 'galverel-media' carry state, currentTime, duration, readyState, title, url, videoId,
        // channelId and reason.
        Browser.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
        Browser.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
        Browser.CoreWebView2.DOMContentLoaded += CoreWebView2_DOMContentLoaded;
        Browser.CoreWebView2.SourceChanged += CoreWebView2_SourceChanged;
        Browser.CoreWebView2.HistoryChanged += CoreWebView2_HistoryChanged;
        // Only Autoplay requests from an absolute URI that IsYoutube accepts are set to Allow.
        // Every other request, including one whose URI fails to parse, keeps its default state.
        Browser.CoreWebView2.PermissionRequested += (_, args) =>
        {
            // Let YouTube pages autoplay without prompting.
            if (args.PermissionKind == CoreWebView2PermissionKind.Autoplay
                && Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)
                && IsYoutube(uri))
                args.State = CoreWebView2PermissionState.Allow;
        };
        // Injected into every document before page scripts run. Native code sets
        // window.galverelWatchOnly and window.galverelPlaybackBlocked later through
        // ApplyBrowserPolicyAsync. The script starts the watch-only flag as false, so input is not
        // blocked until that call runs. Only trusted (user) events are cancelled, and links are
        // posted to the host instead of followed. The host decides whether to navigate.
        await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("""
(() => {
    window.galverelWatchOnly = false;
    const blockInteraction = event => {
        if (window.galverelWatchOnly && event.isTrusted) {
            event.preventDefault(); event.stopImmediatePropagation();
        }
    };
    ['pointerdown', 'pointerup', 'mousedown', 'mouseup', 'click', 'dblclick', 'auxclick', 'keydown', 'keyup', 'touchstart', 'wheel']
        .forEach(type => document.addEventListener(type, blockInteraction, {capture: true, passive: false}));
    // Route links through the native allowlist, including YouTube SPA links.
    const interceptLink = (event) => {
        if (!event.isTrusted) return;
        const link = event.composedPath().find(node => node instanceof HTMLAnchorElement);
        if (!link) return;
        event.preventDefault();
        event.stopImmediatePropagation();
        const card = link.closest('ytd-rich-item-renderer, ytd-video-renderer, ytd-grid-video-renderer, ytd-compact-video-renderer, yt-lockup-view-model');
        const title = card?.querySelector('#video-title, #video-title-link, h3 a')?.textContent?.trim()
            || link.getAttribute('title') || link.textContent?.trim() || link.getAttribute('aria-label');
        window.chrome.webview.postMessage({ source: 'galverel-link', url: link.href, title: title?.slice(0, 512) });
    };
    document.addEventListener('click', interceptLink, true);
    document.addEventListener('auxclick', interceptLink, true);
    const send = (state, video, reason) => {
        if (window.galverelPlaybackBlocked && video && !video.paused) { video.pause(); return; }
        let details = null;
        try {
            details = document.getElementById('movie_player')?.getPlayerResponse?.()?.videoDetails
                ?? window.ytInitialPlayerResponse?.videoDetails;
        } catch (_) { }
        let displayUrl = location.href;
        try {
            const current = new URL(location.href);
            if (details?.videoId && !current.searchParams.get('v') && current.pathname.startsWith('/embed/')) {
                displayUrl = `https://www.youtube.com/watch?v=${encodeURIComponent(details.videoId)}`;
                if (current.searchParams.get('list')) displayUrl += `&list=${encodeURIComponent(current.searchParams.get('list'))}`;
            }
        } catch (_) { }
        try {
            window.chrome.webview.postMessage({
                source: 'galverel-media',
                state,
                currentTime: Number.isFinite(video?.currentTime) ? video.currentTime : 0,
                duration: Number.isFinite(video?.duration) ? video.duration : 0,
                readyState: video?.readyState ?? 0,
                title: document.querySelector('ytd-watch-metadata h1 yt-formatted-string, #title h1 yt-formatted-string, .ytp-title-link')?.textContent?.trim()
                    || document.title.replace(/ - YouTube$/, ''),
                url: displayUrl,
                videoId: details?.videoId ?? null,
                channelId: details?.channelId ?? null,
                reason: reason ?? null
            });
        } catch (_) { }
    };
    let unavailableReported = false;
    let lastUrl = location.href;
    const attach = () => {
        document.querySelectorAll('video').forEach((video) => {
            if (video.dataset.galverelObserved === '1') return;
            video.dataset.galverelObserved = '1';
            video.addEventListener('playing', () => send('playing', video));
            video.addEventListener('timeupdate', () => { if (!video.paused) send('playing', video); });
            video.addEventListener('pause', () => { if (!video.ended) send('paused', video); });
            video.addEventListener('waiting', () => send('waiting', video));
            video.addEventListener('stalled', () => send('waiting', video, 'media stalled'));
            video.addEventListener('ended', () => send('ended', video));
            video.addEventListener('error', () => send('error', video, `media error ${video.error?.code ?? 0}`));
            if (!video.paused && !video.ended) send('playing', video);
        });
    };
    const inspect = () => {
        if (location.href !== lastUrl) {
            lastUrl = location.href;
            unavailableReported = false;
        }
        attach();
        const video = document.querySelector('video');
        // An error can occur before DOMContentLoaded or before native navigation completes.
        // Report its persistent state as well; the native monitor deduplicates terminal events.
        if (video?.error) send('error', video, `media error ${video.error.code}`);
        if (video && !video.paused && !video.ended) send(video.readyState < 3 ? 'waiting' : 'playing', video);
        const errorRoot = document.querySelector(
            'yt-playability-error-supported-renderers, #error-screen, .ytp-error, .ytp-offline-slate, .ytp-error-content-wrap');
        const errorVisible = errorRoot && errorRoot.getClientRects().length > 0
            && getComputedStyle(errorRoot).visibility !== 'hidden';
        const errorText = errorVisible ? (errorRoot.innerText ?? '').trim() : '';
        const bodyText = (document.body?.innerText ?? '').slice(0, 2500);
        const knownError = /video unavailable|this video is unavailable|removed by the uploader|private video|\u64ad\u653e\u51fa\u9519|\u89c6\u9891\u65e0\u6cd5\u64ad\u653e|\u65e0\u6cd5\u89c2\u770b\u6b64\u89c6\u9891|\u5f71\u7247\u7121\u6cd5\u64ad\u653e/i;
        if (!unavailableReported && (errorText || knownError.test(bodyText))) {
            unavailableReported = true;
            send('unavailable', video, errorText || 'YouTube reported unavailable');
        }
    };
    const start = () => {
        new MutationObserver(inspect).observe(document.documentElement, { childList: true, subtree: true });
        inspect();
        setInterval(inspect, 2000);
    };
    if (document.documentElement) start(); else document.addEventListener('DOMContentLoaded', start, { once: true });
})();
""");
    }

    /// <summary>
    /// The flags are set on the current document only. Each new document starts with watch-only
    /// false and playback-blocked undefined, so neither input blocking nor pausing applies there
    /// until this runs again.
    /// </summary>
    private async Task ApplyBrowserPolicyAsync()
    {
        // A script failure is logged as browser.policy_failed and swallowed, so callers carry on
        // even if the page was left with its previous flags.
        try
        {
            // Playback is unblocked only when the whitelist is active and the restriction panel is
            // not visible. A null whitelist, an inactive one or a shown panel each give true. For
            // example, an active whitelist with the panel visible sets galverelPlaybackBlocked =
            // true. When CoreWebView2 is still null the call does nothing.
            if (Browser.CoreWebView2 != null)
                await Browser.CoreWebView2.ExecuteScriptAsync($"window.galverelWatchOnly = {(CanUserNavigate() ? "false" : "true")}; window.galverelPlaybackBlocked = {(_state.Whitelist?.IsActive == true && RestrictionPanel.Visibility != Visibility.Visible ? "false" : "true")};");
        }
        catch (Exception ex) { await AppLogger.WriteExceptionAsync("browser.policy_failed", ex); }
    }
}
