/*
 * Manages the main page's content cache, search filtering, queued playback and the timer-driven
 * viewing policy. Content from the cache store or a refresh enters through ApplyContent, which
 * fills the shared _channels, _playlists and _playlistVideos collections; ApplyFilter then
 * projects them into the visible lists. StartQueuedVideo begins a video, and MoveToNextVideo moves
 * on within the playlist sequence, to the next playlist with videos, or into automatic playback.
 * PlaybackTimer_Tick feeds elapsed time into EnforceTimePolicyAsync, which counts usage, saves
 * state, shows or lifts restrictions and can shut the machine down. Several awaited paths re-check
 * _state or a request version afterwards, because logout, save or a new playback request may
 * change them mid-await.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using GalveRel.Client.Models;
using GalveRel.Client.Services;

namespace GalveRel.Client;

public sealed partial class MainPage
{
    /// <summary>
    /// Writes a snapshot of the in-memory content for the given whitelist, user and endpoint.
    /// Returns true only when that context matches _state both before and after the save. If it
    /// changed before the save, nothing is written; if it changed during the save, false tells the
    /// caller the saved data belongs to an earlier context.
    /// </summary>
    private async Task<bool> PersistContentCacheAsync(Guid whitelistId, Guid? userId, string endpoint)
    {
        // Serializes cache writes. The finally block releases the gate even when SaveAsync throws,
        // and the exception still reaches the caller.
        await _contentCacheWriteGate.WaitAsync();
        try
        {
            // Checked inside the gate so a caller queued behind an earlier write does not save
            // content after logout, a user switch or an endpoint change.
            if (whitelistId != _state.Whitelist?.Id || userId != _state.User?.Id || endpoint != _state.EndpointUrl)
                return false;
            // The lists and the per-playlist video lists are copied with ToList, and the versions
            // dictionary keeps its case-insensitive comparer, so the saved object does not share
            // the live collections.
            await _contentCacheStore.SaveAsync(new ClientContentCache
            {
                WhitelistId = whitelistId,
                UserId = userId,
                CachedAtUtc = GetTrustedUtcNow(),
                Channels = _channels.ToList(),
                Playlists = _playlists.ToList(),
                PlaylistVideos = _playlistVideos.ToDictionary(pair => pair.Key, pair => pair.Value.ToList()),
                PlaylistVideoVersions = new Dictionary<string, DateTimeOffset>(_playlistVideoVersions, StringComparer.OrdinalIgnoreCase)
            });
            // Re-checked because the context can change while SaveAsync is awaited.
            return whitelistId == _state.Whitelist?.Id && userId == _state.User?.Id && endpoint == _state.EndpointUrl;
        }
        finally
        {
            _contentCacheWriteGate.Release();
        }
    }

    /// <summary>
    /// Forces a reload of one mix playlist's videos. The same request id goes into the start and
    /// end events so both log entries can be matched; the end event records whether the load
    /// completed.
    /// </summary>
    private async Task SynchronizeOneMixPlaylistAsync(PlaylistItem playlist)
    {
        var requestId = Guid.NewGuid().ToString("N");
        await AppLogger.WriteEventAsync("mix.videos_sync_started", ("requestId", requestId), ("localPlaylistId", playlist.Id), ("updatedAt", playlist.UpdatedAt?.ToString("O")));
        var completed = await EnsurePlaylistVideosAsync(playlist, force: true,
            diagnosticRequestId: requestId, enforcePlaybackBoundary: true);
        await AppLogger.WriteEventAsync(completed ? "mix.videos_sync_completed" : "mix.videos_sync_incomplete",
            ("requestId", requestId), ("localPlaylistId", playlist.Id), ("updatedAt", playlist.UpdatedAt?.ToString("O")));
    }

    /// <summary>
    /// Restores offline content only when a whitelist is set and ClientContentCachePolicy.Matches
    /// accepts the cache for the current whitelist and user. Otherwise the existing content is left
    /// unchanged.
    /// </summary>
    private async Task LoadCachedContentAsync()
    {
        if (_state.Whitelist == null) return;
        var cached = await _contentCacheStore.LoadAsync();
        if (!ClientContentCachePolicy.Matches(cached, _state.Whitelist.Id, _state.User?.Id)) return;

        ApplyContent(cached.Channels, cached.Playlists, cached.PlaylistVideos, cached.PlaylistVideoVersions);
        StatusText.Text = $"Loaded offline cache ({cached.CachedAtUtc.ToLocalTime():g})";
        await AppLogger.WriteAsync("configuration.cache_loaded", cached.CachedAtUtc.ToString("O"));
    }

    /// <summary>
    /// Replaces all content and keeps what the user can see stable. Version stamps come from the
    /// argument, or from the current _playlistVideoVersions when it is null, and are kept only for
    /// playlists that appear in the new video map.
    /// </summary>
    private void ApplyContent(IEnumerable<YoutubeChannelItem> channels,
        IEnumerable<PlaylistItem> playlists,
        IReadOnlyDictionary<string, List<VideoItem>> playlistVideos,
        IReadOnlyDictionary<string, DateTimeOffset>? videoVersions = null)
    {
        // Preserve expansion only for playlists whose identity survives the refresh.
        var versions = (videoVersions ?? _playlistVideoVersions)
            .Where(pair => playlistVideos.ContainsKey(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // Read before _playlists is cleared, so the expansion state can be put back after the
        // lists are rebuilt.
        var expandedIds = _playlists.Where(item => item.IsExpanded && item.Id != null)
            .Select(item => item.Id!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var preservedChannels = NavigationListSynchronizer.ReuseUnchanged(_channels, channels, item => item.Id);
        var preservedPlaylists = NavigationListSynchronizer.ReuseUnchanged(_playlists, playlists, item => item.Id);
        _channels.Clear();
        _channels.AddRange(preservedChannels);
        _playlists.Clear();
        _playlists.AddRange(preservedPlaylists);
        _playlistVideos.Clear();
        // Safe even when versions was built from _playlistVideoVersions itself, because
        // ToDictionary already copied the pairs before this Clear.
        _playlistVideoVersions.Clear();
        foreach (var pair in versions) _playlistVideoVersions[pair.Key] = pair.Value;
        foreach (var (playlistId, videos) in playlistVideos)
        {
            // Stores the caller's lists as they are and tags each video with its playlist id.
            // SetPlaybackStatus and sequence advancing use that id to find the owning playlist.
            _playlistVideos[playlistId] = videos;
            foreach (var video in videos) video.SourcePlaylistId = playlistId;
        }
        // Playlists with a null id, and playlists that were not expanded before, end up collapsed.
        foreach (var playlist in _playlists)
            playlist.IsExpanded = playlist.Id != null && expandedIds.Contains(playlist.Id);
        // An active sequence is rebuilt from the new content. PreserveCurrentVideo relocates the
        // current video; with no current video the index is -1, and any negative index turns
        // sequence mode off.
        if (_playlistSequenceActive)
        {
            _playlistSequence.Clear();
            _playlistSequence.AddRange(PlaybackQueueBuilder.BuildPlaylistSequence(_playlists, _playlistVideos));
            _playlistSequenceIndex = _currentVideo == null ? -1
                : PlaybackQueueBuilder.PreserveCurrentVideo(_playlistSequence, _playlists, _currentVideo);
            if (_playlistSequenceIndex < 0) _playlistSequenceActive = false;
        }
        ApplyFilter();
        UpdatePlaybackHighlights(_highlightUrl);
    }


    /// <summary>
    /// Filters by the trimmed search text. An empty query matches everything, and a null value
    /// never matches a non-empty query. For example, "cat" matches "Cats" ignoring case, but a
    /// video with a null Title is hidden.
    /// </summary>
    private void ApplyFilter()
    {
        var query = SearchBox.Text.Trim();
        bool Matches(string? value) => query.Length == 0 || (value?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);
        var filteredChannels = _channels.Where(item => Matches(item.DisplayName));
        Replace(_visibleChannels, filteredChannels);
        foreach (var playlist in _playlists)
        {
            var playlistMatches = Matches(playlist.Name) || Matches(playlist.PlaylistType);
            // Null means no cached entry exists for the playlist, while 0 means a cached list that
            // is empty.
            playlist.CachedVideoCount = playlist.Id != null && _playlistVideos.TryGetValue(playlist.Id, out var cachedVideos)
                ? cachedVideos.Count : null;
            // Videos are ordered by OrderId before filtering. A playlist with no cache entry gets
            // an empty list.
            var playlistVideos = playlist.Id != null && _playlistVideos.TryGetValue(playlist.Id, out var videos)
                ? videos.OrderBy(video => video.OrderId).Where(video => Matches(video.Title)).ToList()
                : [];
            // The playlist details response is video-free. Attach only cache-completion results
            // so expanding a saved playlist never mistakes detail metadata for an empty cache.
            if (!playlist.Videos.SequenceEqual(playlistVideos)) playlist.Videos = playlistVideos;
            // A playlist that is shown only because some of its videos match is expanded so the
            // hits are visible. Clearing the query does not collapse it again.
            if (!string.IsNullOrEmpty(query) && !playlistMatches && playlist.Videos.Count > 0) playlist.IsExpanded = true;
        }
        // With an empty query every playlist is visible; otherwise a playlist is visible when its
        // name or type matches or it kept at least one matching video.
        Replace(_visiblePlaylists, _playlists.Where(playlist => Matches(playlist.Name) || Matches(playlist.PlaylistType) || playlist.Videos.Count > 0));
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
        => NavigationListSynchronizer.Apply(target, items);

    /// <summary>
    /// Refuses to play while the whitelist is inactive or a restriction is shown, and logs that as
    /// a time_restriction block. Otherwise it keeps any existing request id, demotes a
    /// still-playing previous video to NotPlayed, resets the per-video flags and the media monitor,
    /// and navigates. A URL that is not absolute skips to the next video as not completed.
    /// </summary>
    private void StartQueuedVideo(VideoItem video)
    {
        if (_state.Whitelist?.IsActive != true || RestrictionPanel.Visibility == Visibility.Visible)
        {
            LogPlaybackEvent("playback.blocked", _activePlaybackRequestId ?? Guid.NewGuid().ToString("N"), _activePlaybackSource,
                video.Url, "time_restriction", sourcePlaylistId: video.SourcePlaylistId);
            return;
        }
        _activePlaybackRequestId ??= Guid.NewGuid().ToString("N");
        LogPlaybackEvent("playback.started", _activePlaybackRequestId, _activePlaybackSource, video.Url, "queued_video",
            new YoutubeVideoContext { ChannelId = video.ChannelId }, sourcePlaylistId: video.SourcePlaylistId);
        if (_currentVideo?.PlaybackStatus == VideoPlaybackStatus.Playing)
            SetPlaybackStatus(_currentVideo, VideoPlaybackStatus.NotPlayed);
        _currentVideo = video;
        _mediaPlaying = false; UpdatePlaybackToggle();
        _playbackRecordedForCurrent = false;
        _mediaMonitor.Reset(GetMonotonicSeconds());
        // Not awaited.
        AppLogger.WriteAsync("playback.started", video.Id ?? video.Url);
        UpdateCurrentVideo(video.Title ?? "Untitled video", video.Url);
        if (Uri.TryCreate(video.Url, UriKind.Absolute, out var uri))
            NavigateFromApp(ClientPolicy.CreatePlaybackUri(uri));
        else
            MoveToNextVideo(completed: false);
    }

    /// <summary>
    /// Also sets the status on every video with the same Id in the cached list of the source
    /// playlist, so both the current item and the list entry show the same status.
    /// </summary>
    private void SetPlaybackStatus(VideoItem video, VideoPlaybackStatus status)
    {
        video.PlaybackStatus = status;
        if (video.SourcePlaylistId != null && _playlistVideos.TryGetValue(video.SourcePlaylistId, out var videos))
            foreach (var item in videos.Where(item => item.Id == video.Id)) item.PlaybackStatus = status;
    }

    /// <summary>
    /// Marks the current video Played or NotPlayed, then hands off to automatic playback if that
    /// mode is on. Otherwise it advances the sequence or starts autoplay. Within a playlist it
    /// steps to the next item only when that item comes from the same playlist: at index 3 of 5, it
    /// moves to index 4 if item 4 shares the source playlist.
    /// </summary>
    private async void MoveToNextVideo(bool completed = true)
    {
        if (_state.Whitelist?.IsActive != true || RestrictionPanel.Visibility == Visibility.Visible) return;
        if (_currentVideo != null) SetPlaybackStatus(_currentVideo,
            completed ? VideoPlaybackStatus.Played : VideoPlaybackStatus.NotPlayed);
        if (_automaticPlayback)
        {
            await AdvanceAutomaticAsync(1);
            return;
        }
        _mediaPlaying = false; UpdatePlaybackToggle();
        if (_currentVideo == null) return;
        if (_playlistSequenceActive)
        {
            // A renderer boundary reached by periodic observation and
            // navigation must advance once, not once per observation.
            if (_advancingSequenceRequest == _playbackRequestVersion) return;
            if (_playlistSequenceIndex + 1 < _playlistSequence.Count
                && _playlistSequence[_playlistSequenceIndex + 1].SourcePlaylistId == _currentVideo.SourcePlaylistId)
            {
                _playlistSequenceIndex++;
                StartQueuedVideo(_playlistSequence[_playlistSequenceIndex]);
                return;
            }
            // The captured version detects a newer playback request made while a later playlist is
            // loading; in that case this advance is abandoned.
            var request = _playbackRequestVersion;
            _advancingSequenceRequest = request;
            try
            {
                // FindIndex returns -1 for an unknown playlist, so Skip(0) searches from the first
                // playlist. ToList keeps the loop stable if ApplyContent rebuilds _playlists
                // during the awaits.
                var currentIndex = _playlists.FindIndex(item => item.Id == _currentVideo.SourcePlaylistId);
                foreach (var next in _playlists.Skip(currentIndex + 1).ToList())
                {
                    var complete = await EnsurePlaylistVideosAsync(next, enforcePlaybackBoundary: false);
                    if (request != _playbackRequestVersion || !_playlistSequenceActive) return;
                    // A playlist that cannot be fully loaded ends sequence mode rather than
                    // skipping past it.
                    if (!complete) { _playlistSequenceActive = false; return; }
                    if (complete && _playlistVideos.TryGetValue(next.Id, out var nextVideos) && nextVideos.Count > 0)
                    {
                        StartPlaylistSequence(next.Id, source: "playlist_sequence");
                        return;
                    }
                }
                // No later playlist had any videos.
                _playlistSequenceActive = false;
                StatusText.Text = "All playlists have finished playing";
            }
            catch (Exception exception)
            {
                // A playlist page failure must leave the app usable and explain the next action.
                StatusText.Text = FriendlyMessage(exception, "Could not load the next playlist");
                await AppLogger.WriteExceptionAsync("playlist.advance_failed", exception,
                    ("requestId", _activePlaybackRequestId));
            }
            finally
            {
                // Cleared only if no newer advance has taken ownership of the marker.
                if (_advancingSequenceRequest == request) _advancingSequenceRequest = null;
            }
        }
        else if (ClientPolicy.IsAutoPlayEnabled(_state))
            await StartAutomaticAsync(1, nextPlaylist: true);
    }

    /// <summary>
    /// Reports a play to the server only for whitelist videos. It skips when there is no API, no
    /// whitelist or a blank id, and for channel-sourced or "youtube:"-prefixed items. Failures are
    /// logged and not rethrown.
    /// </summary>
    private async Task RecordPlaybackAsync(VideoItem video)
    {
        if (_api == null || _state.Whitelist == null || string.IsNullOrWhiteSpace(video.Id)
            || video.SourceChannelId != null || video.Id.StartsWith("youtube:", StringComparison.Ordinal)) return;
        try
        {
            await _api.RecordPlaybackAsync(video.Id, _state.Whitelist.Id, _state.User?.Id);
            await AppLogger.WriteAsync("playback.recorded", video.Id);
        }
        catch (Exception exception)
        {
            await AppLogger.WriteExceptionAsync("playback.record_failed", exception);
        }
    }

    /// <summary>
    /// Ticks that arrive while a previous tick is still awaiting are dropped. The next tick that
    /// runs measures from the last tick that ran, and the clamp caps any gap, so a 10-second gap
    /// counts as 2.5 seconds.
    /// </summary>
    private async void PlaybackTimer_Tick(object? sender, object? e)
    {
        if (_policyTickRunning)
            return;
        _policyTickRunning = true;
        try
        {
            var timestamp = Stopwatch.GetTimestamp();
            var elapsedSeconds = Stopwatch.GetElapsedTime(_lastPlaybackTimestamp, timestamp).TotalSeconds;
            _lastPlaybackTimestamp = timestamp;
            elapsedSeconds = Math.Clamp(elapsedSeconds, 0, 2.5);
            await EnforceTimePolicyAsync(_mediaPlaying, elapsedSeconds);
        }
        finally
        {
            _policyTickRunning = false;
        }
    }

    /// <summary>
    /// Monotonic seconds from Stopwatch, unaffected by wall-clock changes.
    /// </summary>
    private static double GetMonotonicSeconds()
        => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    /// <summary>
    /// Runs one policy pass. It resets usage on a new trusted local day, adds elapsed seconds while
    /// media plays, saves runtime state after at least 5 accumulated seconds, then updates the
    /// restriction, inactive and shutdown UI. Without a whitelist it clears all restrictions and
    /// returns.
    /// </summary>
    private async Task EnforceTimePolicyAsync(bool countUsage = false, double elapsedSeconds = 0)
    {
        var device = _state.Whitelist;
        // Open client state can legitimately outlive the authenticated session. A
        // device-less read has no whitelist policy and therefore must not lock playback.
        if (device == null)
        {
            RestrictionPanel.Visibility = Visibility.Collapsed;
            UsageText.Text = DevicePlaybackPolicy.UsageText(null, DateTime.Now, 0);
            UpdateUsageBar(null, DateTime.Now, 0);
            ShutdownNoticeText.Visibility = Visibility.Collapsed;
            _shutdownFinalCountdown = false;
            return;
        }
        var trustedUtc = GetTrustedUtcNow();
        var trustedLocalNow = trustedUtc.ToOffset(_trustedLocalOffset).DateTime;
        // The trusted local date is the usage-day key; a change of day zeroes usage and saves
        // state at once.
        var usageDate = trustedLocalNow.ToString("yyyy-MM-dd");
        if (!string.Equals(_state.UsageDate, usageDate, StringComparison.Ordinal))
        {
            _state.UsageDate = usageDate;
            _state.UsageMinutes = 0;
            _state.UsageSeconds = 0;
            _usageFractionalSeconds = 0;
            await _stateStore.SaveAsync(_state);
        }
        // Save/logout may have cleared state while this timer tick was awaiting.
        if (!ReferenceEquals(device, _state.Whitelist))
            return;
        // The fraction is carried between ticks. Ticks of 0.4, 0.4 and 0.4 give 1.2, so 1 second
        // is added and 0.2 carries over. Minutes are derived from seconds, so 125 seconds is 2
        // minutes.
        if (countUsage && device.IsActive && RestrictionPanel.Visibility != Visibility.Visible)
        {
            _usageFractionalSeconds += elapsedSeconds;
            var wholeSeconds = (long)_usageFractionalSeconds;
            if (wholeSeconds > 0)
            {
                _usageFractionalSeconds -= wholeSeconds;
                _state.UsageSeconds += wholeSeconds;
                _state.UsageMinutes = (int)(_state.UsageSeconds / 60);
            }
        }
        // Accumulates even when usage is not counted, so the last-observed time is saved while
        // idle too.
        _secondsSinceStateSave += elapsedSeconds;
        _state.LastObservedUtc = trustedUtc;
        UsageText.Text = DevicePlaybackPolicy.UsageText(device, trustedLocalNow, _state.UsageSeconds);
        UpdateUsageBar(device, trustedLocalNow, _state.UsageSeconds);
        if (_secondsSinceStateSave >= 5)
        {
            _secondsSinceStateSave = 0;
            await _stateStore.SaveRuntimeStateAsync(_state);
        }
        // An explicit save or remote cleanup may finish while this awaited
        // timer tick is persisting usage. Do not let that stale tick reapply a
        // playback restriction which the newly loaded policy has cleared.
        if (!ReferenceEquals(device, _state.Whitelist))
            return;
        var restrictionReason = GetRestrictionReason(device, trustedLocalNow);
        // Logged only on the transition into a restriction, and for an inactive device only before
        // its inactive panel is shown, so repeated ticks do not log again.
        if (restrictionReason != null && RestrictionPanel.Visibility != Visibility.Visible)
        {
            if (device.IsActive || InactivePanel.Visibility != Visibility.Visible)
            {
                LogPlaybackEvent("playback.blocked", _activePlaybackRequestId ?? Guid.NewGuid().ToString("N"), "policy",
                    _currentVideo?.Url ?? Browser.Source?.AbsoluteUri, "time_restriction:" + restrictionReason);
            }
        }
        // Captured before the panel is updated, to detect when a restriction is lifted.
        var wasBlocked = RestrictionPanel.Visibility == Visibility.Visible;
        InactivePanel.Visibility = device.IsActive ? Visibility.Collapsed : Visibility.Visible;
        InactiveReasonText.Text = device.ProfileIsActive == false
            ? "This whitelist has been disabled by the administrator"
            : "This client has been disabled by the administrator";
        // Inactive devices get the inactive panel instead of the restriction panel.
        RestrictionPanel.Visibility = restrictionReason != null && device.IsActive ? Visibility.Visible : Visibility.Collapsed;
        RestrictionReasonText.Text = restrictionReason ?? string.Empty;
        // Time remaining inside the window gives "unavailable"; time remaining outside the window
        // gives "Outside allowed viewing hours"; no time left gives "Reached max screen time".
        RestrictionTitleText.Text = DevicePlaybackPolicy.HasViewingTime(device, trustedLocalNow, _state.UsageSeconds)
            ? DevicePlaybackPolicy.WithinPlaybackWindow(device, trustedLocalNow)
                ? "Viewing is currently unavailable"
                : "Outside allowed viewing hours"
            : "Reached max screen time";
        // Any restriction reason stops playback, even for an inactive device whose restriction
        // panel stays collapsed.
        if (restrictionReason != null)
        {
            DismissVideoApplication();
            StopPlaybackForPolicy();
            StatusText.Text = restrictionReason;
        }
        else if (wasBlocked)
        {
            // When a restriction lifts, browser policy is reapplied and autoplay resumes if
            // enabled. Neither task is awaited.
            _ = ApplyBrowserInteractionPolicyAsync();
            if (ClientPolicy.IsAutoPlayEnabled(_state)) _ = StartAutomaticAsync(1);
        }
        // Poll yields the notice text, whether it is the large final countdown, whether this is
        // the first warning, and whether to shut down now.
        var shutdown = _shutdownCountdown.Poll(device, trustedLocalNow);
        ShutdownNoticeText.Visibility = shutdown.Text == null ? Visibility.Collapsed : Visibility.Visible;
        ShutdownNoticeText.Text = shutdown.Text ?? string.Empty;
        ShutdownNoticeText.FontSize = shutdown.Large ? 26 : 12;
        _shutdownFinalCountdown = shutdown.Large;
        // Opens the sidebar so the shutdown notice is visible.
        if (shutdown.FirstWarning || shutdown.Large)
        {
            SidebarColumn.Width = new GridLength(360);
            Sidebar.Visibility = Visibility.Visible;
            SidebarHint.Visibility = Visibility.Collapsed;
        }
        if (shutdown.FirstWarning) _ = AppLogger.WriteAsync("system.shutdown_warning", shutdown.Text);
        // Starts shutdown.exe from the system directory. Only a failure to launch it is caught; in
        // that case the countdown is told the request failed and an error is shown.
        if (shutdown.RequestShutdown)
        {
            StopPlaybackForPolicy();
            await AppLogger.WriteAsync("system.shutdown_scheduled", "delaySeconds=0");
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                    // /t 0 relies on the accepted five-second warning instead of
                    // Windows' additional built-in delay and cancellation prompt.
                    Arguments = "/s /t 0 /c \"TubeWhitelist scheduled shutdown\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception exception)
            {
                _shutdownCountdown.MarkRequestFailed();
                ShutdownNoticeText.Text = "Could not send the shutdown request. Check the logs.";
                await AppLogger.WriteExceptionAsync("system.shutdown_failed", exception);
            }
        }
    }
}
