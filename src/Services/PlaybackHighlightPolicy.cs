/*
 * Sets IsCurrent on channels, playlists and videos to match the URL being shown. It finds an
 * owning playlist from the queued video's source, then from the URL's list= parameter, then from
 * the first playlist that holds a matching video. Next it picks the playing video inside that
 * playlist and a channel from the visual context, the queued or playing video, or any stored video
 * that matches. Every marker is cleared unless the URL is a YouTube video or the queued video
 * matches it.
 */
using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

public static class PlaybackHighlightPolicy
{
    /// <summary>
    /// Recomputes the mutually exclusive current markers from the actual visible URL.
    /// This repairs channel and playlist highlights restored from older settings.
    /// </summary>
    public static void Apply(
        IReadOnlyList<YoutubeChannelItem> channels,
        IReadOnlyList<PlaylistItem> playlists,
        IReadOnlyDictionary<string, List<VideoItem>> videos,
        string? url,
        VideoItem? queuedVideo = null,
        YoutubeVideoContext? visualContext = null)
    {
        // A null or relative URL leaves target null, so only a matching queued video can mark
        // anything.
        Uri.TryCreate(url, UriKind.Absolute, out var target);
        string? videoId = null;
        var youtubeVideo = target is not null && ClientPolicy.TryGetYoutubeVideoId(target, out videoId);
        // A queued video whose URL no longer matches the page is ignored, so stale queue state
        // cannot set markers.
        var queued = queuedVideo is not null && MatchesVisibleUrl(queuedVideo) ? queuedVideo : null;

        // The database-assigned queue owner may identify the exact occurrence in a
        // repeated playlist, including one that was not started from a playlist
        // object. Direct YouTube videos still have a real list= fallback; both
        // paths take the first matching playlist.
        string? ownerId = queued?.SourcePlaylistId;
        if (ownerId is null && youtubeVideo && target is not null)
        {
            var listId = ClientPolicy.GetYoutubePlaylistId(target);
            if (listId is not null)
            {
                // The playlist IDs in the page URL and the stored playlist URL are compared; a
                // stored URL that does not parse never matches.
                ownerId = playlists
                    .FirstOrDefault(p => Uri.TryCreate(p.Url, UriKind.Absolute, out var playlistUri) &&
                        ClientPolicy.GetYoutubePlaylistId(playlistUri) == listId)?.Id;
            }
        }

        // Last fallback: the first playlist, in list order, that contains a video matching the
        // visible URL.
        ownerId ??= youtubeVideo || queued is not null
            ? playlists
                .FirstOrDefault(p => p.Id is not null && videos.TryGetValue(p.Id, out var playlistVideos) &&
                    playlistVideos.Any(video => MatchesVisibleUrl(video)))?.Id
            : null;
        // When the queued video has an Id, only that instance counts, so a repeated video in the
        // playlist is not confused with another copy.
        var playingVideo = ownerId is not null && videos.TryGetValue(ownerId, out var queue)
            ? queue.FirstOrDefault(v => MatchesVisibleUrl(v) &&
                (queued?.Id is null || v.Id == queued.Id))
            : null;
        // The visual context is trusted only when it describes the same video ID that is in the
        // URL.
        var playingChannelId = youtubeVideo && visualContext is not null && visualContext.VideoId == videoId
            ? visualContext.ChannelId
            : null;
        playingChannelId ??= queued?.ChannelId ?? playingVideo?.ChannelId;
        // Searches every stored video for one with a channel, so a YouTube video played outside
        // any playlist can still highlight its channel.
        playingChannelId ??= youtubeVideo
            ? videos.Values.SelectMany(v => v).FirstOrDefault(v => MatchesVisibleUrl(v) &&
                !string.IsNullOrWhiteSpace(v.ChannelId))?.ChannelId
            : null;

        var hasCurrent = youtubeVideo || queued is not null;
        foreach (var channel in channels)
            channel.IsCurrent = hasCurrent &&
                ((!string.IsNullOrWhiteSpace(playingChannelId) && channel.ChannelId == playingChannelId) ||
                 (!string.IsNullOrWhiteSpace(queued?.SourceChannelId) &&
                  (channel.Id == queued.SourceChannelId || channel.ChannelId == queued.SourceChannelId)));
        foreach (var playlist in playlists)
            playlist.IsCurrent = hasCurrent && playlist.Id is not null && playlist.Id == ownerId;
        foreach (var (playlistId, playlistVideos) in videos)
            foreach (var video in playlistVideos)
                video.IsCurrent = hasCurrent && playlistId == ownerId && video == playingVideo;

        // YouTube URLs are matched by video ID, so extra query parameters do not matter; other
        // URLs must have the same absolute URI.
        bool MatchesVisibleUrl(VideoItem video) =>
            Uri.TryCreate(video.Url, UriKind.Absolute, out var itemUri) &&
            (!youtubeVideo
                ? target is not null && itemUri.AbsoluteUri == target.AbsoluteUri
                : ClientPolicy.TryGetYoutubeVideoId(itemUri, out var itemVideoId) && itemVideoId == videoId);
    }
}
