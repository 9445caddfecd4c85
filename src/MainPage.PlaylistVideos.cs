/*
 * Loads one playlist's videos from the API into the per-playlist cache, refreshes the filtered
 * view, highlights and any active playback sequence, then persists the cache. It also starts
 * playback of a combined sequence built from every cached playlist, and forwards whitelist
 * application clicks. The fetch captures the API client, whitelist, user and endpoint before
 * awaiting, and drops its results if any of them changed meanwhile. Both methods share
 * _playlistSequence, _playlistSequenceIndex and _playlistSequenceActive, and the fetch rebuilds
 * the sequence only while one is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using GalveRel.Client.Models;
using WinRT.Interop;
using GalveRel.Client.Services;
using Windows.Graphics;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.UI;

namespace GalveRel.Client;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Returns true when videos were applied and the cache was saved while the request was still
    /// current. Returns false when the request went stale or the fetch failed. When saving the
    /// cache throws, foreground calls still return true because the videos are already in memory.
    /// </summary>
    private async Task<bool> FetchPlaylistVideosAsync(PlaylistItem playlist, bool forceRefresh, string requestId, bool background)
    {
        var api = _api;
        var whitelistId = _state.Whitelist.Id;
        var userId = _state.User?.Id;
        var endpoint = _state.EndpointUrl;
        // The playlist passed to CanApply is the one now held in _playlists, which may be null if
        // it was removed during the await.
        bool IsCurrentSyncRequest() =>
            ReferenceEquals(api, _api) && _state.Whitelist?.Id == whitelistId && _state.User?.Id == userId && endpoint == _state.EndpointUrl
            && MixPlaylistSyncPolicy.CanApply(playlist, _playlists.FirstOrDefault(item => item.Id == playlist.Id));
        StatusText.Text = (forceRefresh ? "Refreshing" : "Loading") + ": " + playlist.Name + "…";
        try
        {
            var videos = (await api.GetPlaylistVideosAsync(playlist.Id, whitelistId, userId, default, forceRefresh, playlist.IsYoutubePlaylist, requestId))
                .OrderBy(item => item.OrderId)
                .ToList();
            // Settings or the client may have changed during the await, so stale results are
            // discarded before they touch shared state.
            if (!IsCurrentSyncRequest()) return false;
            var previousVideos = _playlistVideos.GetValueOrDefault(playlist.Id) ?? [];
            foreach (var video in videos)
            {
                video.SourcePlaylistId = playlist.Id;
                // Playback status carries over by Id, so a video already marked as played keeps
                // that mark after a refresh returns a new object.
                var previous = previousVideos.FirstOrDefault(item => item.Id == video.Id);
                if (previous is not null) video.PlaybackStatus = previous.PlaybackStatus;
            }
            _playlistVideos[playlist.Id] = videos;
            ApplyFilter();
            UpdatePlaybackHighlights(_highlightUrl);
            if (_playlistSequenceActive)
            {
                _playlistSequence.Clear();
                _playlistSequence.AddRange(PlaybackQueueBuilder.BuildPlaylistSequence(_playlists, _playlistVideos));
                // The index is -1 when nothing is playing; otherwise the current video's position
                // is looked up in the rebuilt sequence.
                _playlistSequenceIndex = _currentVideo is null ? -1 : PlaybackQueueBuilder.PreserveCurrentVideo(_playlistSequence, _playlists, _currentVideo);
            }
            // The old version is kept so it can be restored if saving the cache throws.
            var previousVersion = _playlistVideoVersions.TryGetValue(playlist.Id, out var storedVersion) ? storedVersion : (DateTimeOffset?)null;
            // Only mix playlists record UpdatedAt as a version; other playlists leave their stored
            // version unchanged.
            var version = MixPlaylistSyncPolicy.IsMix(playlist) ? playlist.UpdatedAt : null;
            if (version.HasValue) _playlistVideoVersions[playlist.Id] = version.Value;
            try { if (!await PersistContentCacheAsync(whitelistId, userId, endpoint)) return false; }
            catch (Exception ex)
            {
                if (IsCurrentSyncRequest())
                {
                    // Roll back only when this call wrote a version: remove the entry if none
                    // existed before, otherwise restore the earlier value.
                    if (version.HasValue) { if (previousVersion is null) _playlistVideoVersions.Remove(playlist.Id); else _playlistVideoVersions[playlist.Id] = previousVersion.Value; }
                    StatusText.Text = "Videos were loaded, but the local cache could not be saved. The next refresh will retry.";
                }
                await AppLogger.WriteExceptionAsync("playlist.cache_save_failed", ex); return !background;
            }
            // Persisting awaits, so the request is checked for staleness again before the status
            // is reported.
            if (!IsCurrentSyncRequest()) return false;
            StatusText.Text = videos.Count > 0 ? $"{playlist.Name}: loaded {videos.Count} videos" : "This playlist has no playable videos. For YouTube playlists, check server synchronization and the API key.";
            return true;
        }
        catch (Exception exception)
        {
            // The failure is logged even for stale requests, but only a current request may change
            // the status text.
            if (IsCurrentSyncRequest())
                StatusText.Text = FriendlyMessage(exception, "Could not refresh the video list. The local cache was preserved.");
            await AppLogger.WriteExceptionAsync("playlist.refresh_failed", exception, ("requestId", requestId), ("localPlaylistId", playlist.Id), ("endpoint", AppLogger.DescribeEndpoint(endpoint)));
            return false;
        }
    }

    private void StartPlaylistSequence(string playlistId, VideoItem? selectedVideo = null, string? requestId = null, string source = "playlist_sequence")
    {
        // Reuses the active playback request id when none is given, so related log events share
        // one id.
        requestId ??= _activePlaybackRequestId ?? Guid.NewGuid().ToString("N");
        var sourceUrl = selectedVideo?.Url ?? _playlists.FirstOrDefault(item => item.Id == playlistId)?.Url;
        // A visible restriction panel is logged as time_restriction; any other refusal is logged
        // as autoplay_only.
        if (!CanUserNavigate())
        { LogPlaybackEvent("playback.blocked", requestId, source, sourceUrl, ((RestrictionPanel.Visibility == Visibility.Visible) ? "time_restriction" : "autoplay_only"), playlistId: playlistId); return; }
        var sequence = PlaybackQueueBuilder.BuildPlaylistSequence(_playlists, _playlistVideos);
        // With a selected video, only its entry inside this playlist matches, by reference or by
        // Id, so the same video in another playlist is skipped.
        var startIndex = selectedVideo is null ? PlaybackQueueBuilder.FindFirstPlaylistVideo(sequence, playlistId) : sequence.FindIndex(video => video.SourcePlaylistId == playlistId && (ReferenceEquals(video, selectedVideo) || video.Id == selectedVideo.Id));
        if (startIndex < 0)
        {
            StatusText.Text = "This playlist has no playable videos. Synchronize or add videos in the web admin first.";
            LogPlaybackEvent("playback.blocked", requestId, source, sourceUrl, "playlist_empty", playlistId: playlistId);
            return;
        }
        // The queue is replaced only after a valid start index is found, so a blocked or empty
        // start leaves the current sequence intact.
        _playlistSequence.Clear();
        _activePlaybackRequestId = requestId;
        _activePlaybackSource = source;
        LogPlaybackEvent("playback.allowed", requestId, source, sourceUrl, "sidebar_allowlist_bypass", playlistId: playlistId);
        _playlistSequence.AddRange(sequence);
        _playlistSequenceIndex = startIndex;
        _playlistSequenceActive = true;
        _ = AppLogger.WriteAsync("playlist.playback_started", playlistId);
        StartQueuedVideo(_playlistSequence[startIndex]);
    }

    private async void SubmitWhitelistApplication_Click(object sender, RoutedEventArgs e)
    {
        // A missing or wrong Tag yields a null candidate, and a null target type is passed on.
        var candidate = (sender as FrameworkElement)?.Tag as VideoApplicationCandidate;
        await SubmitWhitelistApplicationAsync(candidate?.TargetType);
    }
}
