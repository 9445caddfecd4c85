/*
 * Runs the whitelist-application flow for the embedded browser. When content is not whitelisted,
 * it builds request candidates for a video, playlist or channel and shows a timed prompt. It
 * submits the chosen candidate to the server and pages through the list of applications already
 * submitted. Most async methods capture the API client, whitelist id, page origin or a version
 * counter before awaiting, then compare them afterwards. They drop the result if the client was
 * replaced, the device was rebound or the user moved on. A guarded timer tick runs device
 * synchronization, sharing one in-flight sync between callers, and reloads content when the bound
 * whitelist changes.
 */
using System.Runtime.InteropServices;
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using WinRT;
using Microsoft.UI.Content;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using WinRT.Interop;
using global::Windows.System;
using global::Windows.UI.Core;
using global::Windows.UI;
using global::Windows.UI.WindowManagement;

namespace GalveRel.Client;

public sealed partial class MainPage : Page
{
    private bool _applicationsLoading;
    /// <summary>
    /// Incremented for every list load and on reset. A response is applied only if this still
    /// equals the value its load captured.
    /// </summary>
    private int _applicationLoadVersion;
    /// <summary>
    /// Last page loaded successfully; 0 after a reset, so the next load asks for page 1.
    /// </summary>
    private int _applicationPage;
    /// <summary>
    /// Playback request version recorded when autoplay is requested while another start is running.
    /// The running start replays it when it finishes, if the version is still current.
    /// </summary>
    private int? _pendingAutomaticRequest;
    /// <summary>
    /// Sequence number of shortcut-status reads; only the newest read may store its message.
    /// </summary>
    private int _shortcutStatusRequest;
    private string? _highlightUrl;
    private YoutubeVideoContext? _visualPlaybackContext;
    private Guid _clientUuid;
    /// <summary>
    /// In-flight device sync, shared by callers that arrive before it completes.
    /// </summary>
    private Task<bool>? _deviceSyncTask;
    /// <summary>
    /// Keeps timer ticks from overlapping while a previous tick is still awaiting.
    /// </summary>
    private bool _deviceTickRunning;
    private bool _automaticPlayback;
    private bool _advancingAutomatic;
    private readonly MixPlaylistSyncQueue _mixSyncQueue;
    /// <summary>
    /// Incremented when policy, binding or user choice invalidates playback work. Awaited playback
    /// steps compare it with their captured value and stop on mismatch.
    /// </summary>
    private int _playbackRequestVersion;
    private int _userNavigationVersion;
    private string? _activePlaybackRequestId;
    private int? _advancingSequenceRequest;
    private bool _playlistSequenceActive;
    private SafeTubeApiClient? _api;
    private bool _initialized;
    private bool _appNavigation;
    private bool _refreshing;
    private bool _sidebarCollapsed;
    private bool _mediaPlaying;
    private bool _acceptMediaMessages;
    private bool _playbackRecordedForCurrent;
    private bool _loginInProgress;
    private bool _policyTickRunning;
    private VideoItem? _currentVideo;
    private double _usageFractionalSeconds;
    private double _secondsSinceStateSave;
    private long _trustedClockTimestamp;
    private DateTimeOffset _trustedUtcBase;
    private TimeSpan _trustedLocalOffset;
    private bool _shutdownFinalCountdown;

    private void InitializeVideoApplications()
    {
        VideoApplicationsList.ItemsSource = _videoApplications;
        // The timer polls the prompt state against the current tick count and hides the prompt
        // once the state reports it has expired.
        _videoApplicationTimer.Tick += (_, _) =>
        {
            if (_videoApplicationPrompt.Expire(Environment.TickCount64)) DismissVideoApplication();
        };
    }

    private void ShowWhitelistApplicationPrompt(IReadOnlyList<VideoApplicationCandidate> candidates)
    {
        // Nothing is shown when the user may not interact (for example a restriction is visible)
        // or there is no candidate.
        if (!CanUserNavigate() || candidates.Count == 0) return;
        _videoApplicationPrompt.Show(candidates, Environment.TickCount64);
        VideoApplicationPromptText.Text =
            "This content is not in the whitelist. Choose what to request:";
        WhitelistApplicationChoices.ItemsSource = _videoApplicationPrompt.Choices;
        VideoApplicationPrompt.Visibility = Visibility.Visible;
        // Slides the prompt in by animating its Y offset from 100 to 0 over 220 ms. The expiry
        // timer starts only after the prompt state has its start tick.
        var animation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = 100,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(220)
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, VideoApplicationPromptOffset);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, "Y");
        var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();
        _videoApplicationTimer.Start();
    }

    private async Task OfferVideoApplicationsAsync(
        Uri uri,
        YoutubeVideoContext? context,
        string? pageTitle,
        Func<bool> isCurrent)
    {
        if (_api is null || _state.Whitelist is not { } device) return;
        YoutubeTargetContext? playlist = null;
        var playlistId = VideoApplicationPromptState
            .PlaylistId(uri);
        // Playlist metadata is looked up only when the URL carries a playlist id. A lookup failure
        // is logged and the video is still offered without playlist data.
        if (playlistId is not null)
        {
            try { playlist = await _api.GetWhitelistTargetAsync(
                    device.Id, "https://www.youtube.com/playlist?list=" +
                        playlistId, "playlist"); }
            catch (Exception ex) { await AppLogger.WriteExceptionAsync(
                "whitelist_application.playlist_metadata_failed", ex); }
        }
        // The caller's check runs after the await, so a prompt for a page the user has already
        // left is never shown.
        if (!isCurrent()) return;
        ShowWhitelistApplicationPrompt(VideoApplicationPromptState.ForVideo(
            device.Id, _clientUuid, _state.EndpointUrl, uri, context,
            pageTitle, playlist));
    }

    private async Task OfferPageApplicationsAsync(Uri uri, int request,
        string requestId, string source)
    {
        if (_api is null || _state.Whitelist is not { } device ||
            !IsYoutube(uri)) return;
        // The trimmed path "/playlist" or "/embed/videoseries" means a playlist. A path starting
        // with "/@", "/channel/" or "/user/" means a channel, e.g. "/@name/videos" → channel. Any
        // other path offers nothing.
        var path = uri.AbsolutePath; var targetType =
            path.TrimEnd('/') is "/playlist" or "/embed/videoseries" ? "playlist" :
            path.StartsWith("/@") || path.StartsWith("/channel/") || path.StartsWith("/user/") ? "channel" : null;
        if (targetType is null) return;
        var api = _api; var origin = Browser.Source?.AbsoluteUri;
        try
        {
            var target = await api.GetWhitelistTargetAsync(
                device.Id, uri.AbsoluteUri, targetType);
            // The result is dropped if a newer playback request was made, the client or whitelist
            // changed, or the browser moved to another page during the lookup.
            if (request != _playbackRequestVersion || api != _api ||
                device.Id != _state.Whitelist?.Id ||
                origin != Browser.Source?.AbsoluteUri) return;
            // A resolved target that is already allowed is opened directly instead of prompting.
            if (IsAllowed(new Uri(target.Url)))
                NavigateFromPageLink(new Uri(target.Url), requestId, source);
            else ShowWhitelistApplicationPrompt(VideoApplicationPromptState
                .ForTarget(device.Id, _clientUuid, _state.EndpointUrl, target));
        }
        catch (Exception ex)
        {
            await AppLogger.WriteExceptionAsync(
                "whitelist_application.page_metadata_failed", ex);
        }
    }

    private void DismissVideoApplication()
    {
        _videoApplicationPrompt.Dismiss();
        _videoApplicationTimer.Stop();
        VideoApplicationPrompt.Visibility = Visibility.Collapsed;
    }

    private void DismissVideoApplication_Click(object sender, RoutedEventArgs e)
    {
        DismissVideoApplication();
    }

    private async Task SubmitWhitelistApplicationAsync(string? type = null)
    {
        // The candidate is taken out of the prompt state, possibly filtered by type, and the
        // prompt is dismissed whether or not one was returned.
        var candidate = _videoApplicationPrompt.Take(Environment.TickCount64, type);
        DismissVideoApplication();
        // The candidate is rejected if the whitelist or endpoint it was built for is no longer the
        // current one.
        if (candidate is null || !CanUserNavigate() || _api is null ||
            candidate.WhitelistId != _state.Whitelist?.Id ||
            candidate.Endpoint != _state.EndpointUrl) return;
        var api = _api; var origin = Browser.Source?.AbsoluteUri;
        // Page origin and playback version are captured so a failed submit can offer a retry only
        // on the same page.
        var playbackRequest = _playbackRequestVersion;
        StatusText.Text = "Submitting whitelist application…";
        try
        {
            await api.ApplyVideoAsync(
                candidate.WhitelistId, candidate.ClientUuid,
                candidate.Url, candidate.Title, candidate.TargetType);
            // A success that arrives after the client or whitelist changed updates nothing.
            if (api != _api || candidate.WhitelistId != _state.Whitelist?.Id)
                return;
            StatusText.Text =
                "Application submitted. Waiting for administrator review.";
            await RefreshVideoApplicationsAsync();
        }
        catch (Exception error)
        {
            if (api == _api && candidate.WhitelistId == _state.Whitelist?.Id)
            {
                ShowError(FriendlyMessage(error,
                    "Could not submit the application. Please try again."));
                // The same candidate is shown again for retry only if the user can still interact,
                // has not started new playback and is on the same page.
                if (CanUserNavigate() && playbackRequest == _playbackRequestVersion &&
                    origin == Browser.Source?.AbsoluteUri)
                {
                    ShowWhitelistApplicationPrompt([candidate]);
                    VideoApplicationPromptText.Text =
                        "The request could not be confirmed. You can retry it:";
                }
            }
            await AppLogger.WriteExceptionAsync("video_application.submit_failed", error);
        }
    }

    private async void RefreshVideoApplications_Click(object sender, RoutedEventArgs e)
    {
        await RefreshVideoApplicationsAsync(false);
    }

    private async void MoreVideoApplications_Click(object sender, RoutedEventArgs e)
    {
        await RefreshVideoApplicationsAsync(true);
    }

    private void ResetVideoApplications()
    {
        DismissVideoApplication();
        // Bumping the version makes any in-flight load discard its result. Its finally block then
        // leaves the loading flag alone, so the flag is cleared here.
        _applicationLoadVersion++;
        _applicationsLoading = false;
        _applicationPage = 0;
        _videoApplications.Clear();
        VideoApplicationMoreButton.Visibility = Visibility.Collapsed;
        VideoApplicationListStatus.Text = string.Empty;
    }

    private async Task RefreshVideoApplicationsAsync(bool more = false)
    {
        // Only one load runs at a time; a call during a load is ignored rather than queued.
        if (_applicationsLoading || _api is null || _state.Whitelist is not { } device) return;
        var api = _api;
        var version = ++_applicationLoadVersion;
        // A "more" load asks for the page after the last one loaded, e.g. page 3 after page 2;
        // otherwise it starts again at page 1.
        var page = more ? _applicationPage + 1 : 1;
        _applicationsLoading = true;
        VideoApplicationListStatus.Text = "Refreshing…";
        try
        {
            var result = await api.GetVideoApplicationsAsync(
                device.Id, _clientUuid, page);
            if (version != _applicationLoadVersion || api != _api ||
                device.Id != _state.Whitelist?.Id) return;
            if (!more) _videoApplications.Clear();
            // Items whose ApplyId is already listed are skipped, so overlapping pages do not add
            // duplicates.
            foreach (var item in result.Items)
                if (!_videoApplications.Any(existing => existing.ApplyId == item.ApplyId))
                    _videoApplications.Add(item);
            _applicationPage = page;
            VideoApplicationMoreButton.Visibility = result.HasMore
                ? Visibility.Visible
                : Visibility.Collapsed;
            VideoApplicationListStatus.Text = _videoApplications.Count == 0
                ? "No applications"
                : $"{_videoApplications.Count} applications";
        }
        catch (Exception error)
        {
            if (version == _applicationLoadVersion)
                VideoApplicationListStatus.Text =
                    "Could not refresh applications. Please try again.";
            await AppLogger.WriteExceptionAsync("video_application.list_failed", error);
        }
        finally
        {
            // A superseded load leaves the flag alone, because the newer load or a reset owns it.
            if (version == _applicationLoadVersion) _applicationsLoading = false;
        }
    }

    private void UpdatePlaybackHighlights(string? url = null)
    {
        _highlightUrl = url;
        PlaybackHighlightPolicy.Apply(_channels, _playlists, _playlistVideos,
            url, _currentVideo, _visualPlaybackContext);
    }

    private void UpdatePlaybackToggle()
    {
        // The icon, tooltip and automation name all follow the current playing flag.
        TogglePlaybackIcon.Glyph = _mediaPlaying ? "\uE769" : "\uE768";
        var label = _mediaPlaying ? "Pause" : "Play";
        ToolTipService.SetToolTip(TogglePlaybackButton, label);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(
            TogglePlaybackButton, label);
    }

    public async void ReportShortcutHookStatus(bool active)
    {
        // Reads may finish out of order. Only the one started last stores its message, and a
        // failure is logged instead of escaping the async void method.
        var request = ++_shortcutStatusRequest;
        try
        {
            var message = await ShortcutProtectionStatusReader.ReadAsync(
                _state.Whitelist?.BlockSystemShortcuts == true, active,
                _state.EndpointUrl, _clientUuid);
            if (request == _shortcutStatusRequest)
                _shortcutProtectionMessage = message;
        }
        catch (Exception error)
        {
            await AppLogger.WriteExceptionAsync("shortcuts.status_failed", error);
        }
    }

    private async void DeviceTimer_Tick(object? sender, object e)
    {
        if (_deviceTickRunning) return;
        _deviceTickRunning = true;
        try
        {
            // The whitelist id is taken before syncing to detect a rebind caused by this sync.
            var profile = _state.Whitelist?.Id;
            if (!await SynchronizeDeviceAsync()) return;
            // After a rebind to a whitelist, content is reloaded. Initial content opens only if
            // the user has not navigated since the captured version.
            if (profile != _state.Whitelist?.Id && _state.Whitelist != null)
            {
                var navigationVersion = _userNavigationVersion;
                await RefreshContentAsync();
                NavigateInitialContentIfIdle(navigationVersion);
            }
        }
        finally
        {
            _deviceTickRunning = false;
            // Runs even when the sync failed, keeping a visible applications tab current.
            if (ContentTabs.SelectedItem == VideoApplicationsTab)
                _ = RefreshVideoApplicationsAsync();
        }
    }

    private Task<bool> SynchronizeDeviceAsync()
    {
        var active = _deviceSyncTask;
        // Callers that arrive during a sync get the same unfinished task, so only one server
        // resolve runs at a time.
        if (active is { IsCompleted: false }) return active;
        return _deviceSyncTask = SynchronizeDeviceCoreAsync();
    }
}
