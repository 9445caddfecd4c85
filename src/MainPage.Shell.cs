using System.Text.Json;
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace GalveRel.Client;

/// <summary>
/// The page's shared helpers, the browser events ConfigureBrowserAsync hooks and the handlers of
/// the buttons in MainPage.xaml.
/// </summary>
public sealed partial class MainPage
{
    /// <summary>
    /// Each operation shows its message while it runs; the overlay stays until every operation
    /// has cleared its own.
    /// </summary>
    private void SetBusy(string operation, string? message)
    {
        if (message is null) _busyOperations.Remove(operation);
        else _busyOperations[operation] = message;
        BusyPanel.Visibility = _busyOperations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BusyText.Text = _busyOperations.Values.LastOrDefault() ?? string.Empty;
    }

    private void ShowError(string message) => Show(ErrorPanel, message);

    private void ShowNotice(string message) => Show(NoticePanel, message);

    private static void Show(InfoBar panel, string message)
    {
        panel.Message = message;
        panel.IsOpen = true;
        panel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The API client's failures carry texts meant for the user; anything else shows the caller's
    /// fallback, with a hint when the server could not be reached.
    /// </summary>
    private static string FriendlyMessage(Exception exception, string fallback) => exception switch
    {
        InvalidOperationException or ArgumentException => exception.Message,
        HttpRequestException or TaskCanceledException => fallback + " The server could not be reached. Check the network and the API address in Settings.",
        _ => fallback
    };

    private ContentDialog CreateDialog(string title, object content, string primaryButtonText, string closeButtonText) => new()
    {
        XamlRoot = XamlRoot,
        Title = title,
        Content = content,
        PrimaryButtonText = primaryButtonText,
        CloseButtonText = closeButtonText,
        DefaultButton = ContentDialogButton.Primary
    };

    private static bool IsYoutube(Uri uri) => ClientPolicy.IsYoutubeHost(uri);

    /// <summary>
    /// Navigations the app starts itself are marked so Browser_NavigationStarting lets them pass.
    /// </summary>
    private void NavigateFromApp(Uri uri)
    {
        _appNavigation = true;
        if (Browser.CoreWebView2 is { } core) core.Navigate(uri.AbsoluteUri);
        else Browser.Source = uri;
    }

    /// <summary>
    /// Opens an allowed page: it leaves the queued playback, so the next video comes from the page
    /// and not from the previous queue.
    /// </summary>
    private void NavigateFromPageLink(Uri uri, string requestId, string source, YoutubeVideoContext? context = null)
    {
        LogPlaybackEvent("playback.started", requestId, source, uri.AbsoluteUri, "page_link", context);
        _activePlaybackRequestId = requestId;
        _activePlaybackSource = source;
        _automaticPlayback = false;
        _playlistSequenceActive = false;
        if (_currentVideo?.PlaybackStatus == VideoPlaybackStatus.Playing) SetPlaybackStatus(_currentVideo, VideoPlaybackStatus.NotPlayed);
        _currentVideo = null;
        _visualPlaybackContext = context;
        _playbackRecordedForCurrent = false;
        _mediaMonitor.Reset(GetMonotonicSeconds());
        UpdateCurrentVideo(context?.Title ?? uri.AbsoluteUri, uri.AbsoluteUri);
        NavigateFromApp(ClientPolicy.CreatePlaybackUri(uri));
    }

    /// <summary>
    /// YouTube itself when the allow list is off; otherwise the default playlist, else the first
    /// whitelisted channel or playlist page; null when nothing is whitelisted.
    /// </summary>
    private Uri? GetHomeUri()
    {
        if (!ClientPolicy.IsAllowListEnabled(_state)) return new Uri("https://www.youtube.com/");
        var defaultId = _state.Whitelist?.DefaultPlaylistId?.ToString();
        var candidates = _playlists.Where(p => string.Equals(p.Id, defaultId, StringComparison.OrdinalIgnoreCase)).Select(p => p.Url)
            .Concat(_channels.Select(c => c.Url ?? (c.ChannelId is null ? null : "https://www.youtube.com/channel/" + c.ChannelId)))
            .Concat(_playlists.Select(p => p.Url));
        foreach (var candidate in candidates)
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
                return uri;
        return null;
    }

    private void LogPlaybackEvent(string eventName, string requestId, string source, string? target, string? reason = null,
        YoutubeVideoContext? context = null, bool cachedContext = false, string? sourcePlaylistId = null, string? playlistId = null)
        => _ = AppLogger.WriteEventAsync(eventName, ("requestId", requestId), ("source", source),
            ("target", target is null ? null : DiagnosticLogFormatter.SafeUrl(target)), ("reason", reason),
            ("videoId", context?.VideoId), ("channelId", context?.ChannelId), ("cachedContext", cachedContext ? "true" : null),
            ("sourcePlaylistId", sourcePlaylistId), ("playlistId", playlistId));

    /// <summary>
    /// Loads a playlist's videos unless they are loaded already (or force asks again); callers
    /// asking for a playlist that is loading share that one load.
    /// </summary>
    private async Task<bool> EnsurePlaylistVideosAsync(PlaylistItem playlist, bool force = false,
        string? diagnosticRequestId = null, bool enforcePlaybackBoundary = false)
    {
        if (playlist.Id is not { } id || _api is null || _state.Whitelist is null) return false;
        if (!force && _playlistVideos.ContainsKey(id)) return true;
        if (_playlistLoads.TryGetValue(id, out var running)) return await running;
        var load = FetchPlaylistVideosAsync(playlist, force, diagnosticRequestId ?? Guid.NewGuid().ToString("N"), enforcePlaybackBoundary);
        _playlistLoads[id] = load;
        try { return await load; }
        finally { if (_playlistLoads.GetValueOrDefault(id) == load) _playlistLoads.Remove(id); }
    }

    private bool IsCurrentRefresh(SafeTubeApiClient api, Guid whitelistId, Guid? userId, string endpoint)
        => ReferenceEquals(api, _api) && IsUserSelectionCurrent(whitelistId, userId, endpoint);

    private bool IsUserSelectionCurrent(Guid whitelistId, Guid? userId, string endpoint)
        => _state.Whitelist?.Id == whitelistId && _state.User?.Id == userId && endpoint == _state.EndpointUrl;

    private async void RefreshTimer_Tick(object? sender, object e) => await RefreshContentAsync();

    private void ApplyTheme() => RequestedTheme = _state.Settings.Theme switch
    {
        "Light" => ElementTheme.Light,
        "Dark" => ElementTheme.Dark,
        _ => ElementTheme.Default
    };

    private void Home_Click(object sender, RoutedEventArgs e)
    {
        if (CanUserNavigate() && GetHomeUri() is { } uri)
            NavigateFromPageLink(uri, BeginPlaybackLog("home_button", uri.AbsoluteUri), "home_button");
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private async void DeviceSettings_Click(object sender, RoutedEventArgs e) => await OpenSettingsAsync();

    private async void RestrictionClose_Click(object sender, RoutedEventArgs e)
    {
        if (await AuthorizeExitAsync()) CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A video picked in the sidebar starts its playlist's sequence at that video.
    /// </summary>
    private void Video_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not VideoItem { SourcePlaylistId: { } playlistId } video) return;
        _playbackRequestVersion++;
        StartPlaylistSequence(playlistId, video, BeginPlaybackLog("sidebar_video", video.Url ?? string.Empty), "sidebar_video");
    }

    private void CoreWebView2_ProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs args)
    {
        _ = AppLogger.WriteEventAsync("browser.process_failed", ("kind", args.ProcessFailedKind.ToString()), ("reason", args.Reason.ToString()));
        _mediaPlaying = false;
        UpdatePlaybackToggle();
        StatusText.Text = "The page stopped responding. Reloading…";
        if (args.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            sender.Reload();
    }

    // A new document starts from the injected defaults, so the flags are pushed again at once.
    private void CoreWebView2_DOMContentLoaded(CoreWebView2 sender, CoreWebView2DOMContentLoadedEventArgs args) => _ = ApplyBrowserPolicyAsync();

    // YouTube moves between videos inside one document; the shown address and highlights follow it.
    private void CoreWebView2_SourceChanged(CoreWebView2 sender, CoreWebView2SourceChangedEventArgs args) => UpdateCurrentVideo(sender.DocumentTitle, sender.Source);

    private void CoreWebView2_HistoryChanged(CoreWebView2 sender, object args) => _ = ApplyBrowserInteractionPolicyAsync();

    /// <summary>
    /// The injected script's messages: links go through the allow list, media reports through the
    /// playback monitor, the latter only while the app accepts media messages.
    /// </summary>
    private void CoreWebView2_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        using var message = JsonDocument.Parse(args.WebMessageAsJson);
        var root = message.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var url = Text("url");
        if (Text("source") == "galverel-link")
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) _ = OpenBrowserLinkAsync(uri, "page_link", Text("title"));
            else LogInvalidBrowserLink("page_link", url ?? string.Empty);
            return;
        }
        if (!_acceptMediaMessages || Text("source") != "galverel-media") return;
        var videoId = Text("videoId");
        var decision = _mediaMonitor.Observe(videoId ?? url, Text("state"), GetJsonDouble(root, "currentTime"),
            GetJsonDouble(root, "duration"), (int)GetJsonDouble(root, "readyState"), GetMonotonicSeconds());
        var requestId = _activePlaybackRequestId ?? Guid.NewGuid().ToString("N");
        switch (decision)
        {
            case MediaPlaybackDecision.Playing:
                _mediaPlaying = true;
                UpdatePlaybackToggle();
                _visualPlaybackContext = new YoutubeVideoContext { VideoId = videoId, ChannelId = Text("channelId"), Title = Text("title") };
                UpdateCurrentVideo(Text("title") ?? url ?? string.Empty, url ?? string.Empty);
                // The play is recorded once, and only for the queued video the page really plays.
                if (_currentVideo is { } video && !_playbackRecordedForCurrent && Uri.TryCreate(video.Url, UriKind.Absolute, out var videoUri)
                    && ClientPolicy.TryGetYoutubeVideoId(videoUri, out var queuedId) && queuedId == videoId)
                {
                    _playbackRecordedForCurrent = true;
                    SetPlaybackStatus(video, VideoPlaybackStatus.Playing);
                    _ = RecordPlaybackAsync(video);
                }
                break;
            case MediaPlaybackDecision.Paused:
                _mediaPlaying = false;
                UpdatePlaybackToggle();
                break;
            case MediaPlaybackDecision.Completed:
                LogPlaybackEvent("playback.completed", requestId, _activePlaybackSource, url, "ended", _visualPlaybackContext);
                MoveToNextVideo();
                break;
            case MediaPlaybackDecision.Failed or MediaPlaybackDecision.Stalled:
                LogPlaybackEvent("playback.failed", requestId, _activePlaybackSource, url, decision + ":" + Text("reason"), _visualPlaybackContext);
                MoveToNextVideo(completed: false);
                break;
        }
    }
}
