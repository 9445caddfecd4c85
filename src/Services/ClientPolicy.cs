using System.Text.Json;
using System.Text.RegularExpressions;
using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

/// <summary>
/// One step of the YouTube player's own previous/next navigation.
/// </summary>
public sealed record YoutubePlayerNavigation(bool Next);

/// <summary>
/// The client's rules for YouTube addresses, the allow list and the small player scripts.
/// </summary>
public static partial class ClientPolicy
{
    [GeneratedRegex("^[A-Za-z0-9_-]{11}$")]
    private static partial Regex VideoIdPattern();

    public static bool IsYoutubeHost(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        return (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) &&
            (host is "youtube.com" or "youtu.be" or "youtube-nocookie.com" || host.EndsWith(".youtube.com") || host.EndsWith(".youtube-nocookie.com"));
    }

    /// <summary>
    /// The 11-character video id of watch?v=, youtu.be/, /embed/, /shorts/, /live/ and /v/
    /// addresses; any other address, including /embed/videoseries, has none.
    /// </summary>
    public static bool TryGetYoutubeVideoId(Uri uri, out string videoId)
    {
        videoId = string.Empty;
        if (!IsYoutubeHost(uri)) return false;
        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        string? candidate = uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase)
            ? segments.FirstOrDefault()
            : segments.Length == 1 && segments[0] == "watch" ? QueryValue(uri, "v")
            : segments.Length >= 2 && segments[0] is "embed" or "shorts" or "live" or "v" && segments[1] != "videoseries" ? segments[1]
            : null;
        if (candidate is null || !VideoIdPattern().IsMatch(candidate)) return false;
        videoId = candidate;
        return true;
    }

    public static string? GetYoutubePlaylistId(Uri uri)
        => IsYoutubeHost(uri) && QueryValue(uri, "list") is { Length: > 0 } list ? list : null;

    /// <summary>
    /// A YouTube video plays on its watch page (keeping its list), where the media script can
    /// follow it; any other address is opened as it is.
    /// </summary>
    public static Uri CreatePlaybackUri(Uri uri)
    {
        if (!TryGetYoutubeVideoId(uri, out var videoId)) return uri;
        var list = GetYoutubePlaylistId(uri);
        return new Uri("https://www.youtube.com/watch?v=" + videoId + (list is null ? string.Empty : "&list=" + Uri.EscapeDataString(list)));
    }

    /// <summary>
    /// A link is allowed when it is the page of a whitelisted channel or playlist, or a whitelisted
    /// video; with includeSubpages a channel's own subpages (videos, playlists) count too.
    /// </summary>
    public static bool IsNavigationAllowed(Uri uri, IEnumerable<YoutubeChannelItem> channels, IEnumerable<PlaylistItem> playlists,
        IEnumerable<VideoItem> videos, bool includeSubpages)
    {
        if (TryGetYoutubeVideoId(uri, out var videoId))
            return ContainsVideo(videos, videoId) || ContainsPlaylist(playlists, GetYoutubePlaylistId(uri));
        if (GetYoutubePlaylistId(uri) is { } listId && uri.AbsolutePath.TrimEnd('/') is "/playlist" or "/embed/videoseries")
            return ContainsPlaylist(playlists, listId);
        var path = uri.AbsolutePath.TrimEnd('/');
        return IsYoutubeHost(uri) && path.Length > 0 && channels.Any(channel => ChannelPaths(channel).Any(channelPath =>
            path.Equals(channelPath, StringComparison.OrdinalIgnoreCase) ||
            includeSubpages && path.StartsWith(channelPath + "/", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A verified video is allowed when the server's context is about this very video and names a
    /// channel, and that channel, the address's playlist or the video itself is whitelisted.
    /// </summary>
    public static bool IsYoutubeVideoContextAllowed(Uri uri, YoutubeVideoContext context, IEnumerable<YoutubeChannelItem> channels,
        IEnumerable<PlaylistItem> playlists, IEnumerable<VideoItem> videos)
    {
        if (!TryGetYoutubeVideoId(uri, out var videoId) || context.VideoId != videoId || string.IsNullOrWhiteSpace(context.ChannelId))
            return false;
        return channels.Any(channel => string.Equals(channel.ChannelId, context.ChannelId, StringComparison.Ordinal))
            || ContainsPlaylist(playlists, GetYoutubePlaylistId(uri))
            || ContainsVideo(videos, videoId);
    }

    /// <summary>
    /// The context of a video already known from a loaded playlist with its channel, so it needs no
    /// server lookup.
    /// </summary>
    public static YoutubeVideoContext? GetCachedYoutubeVideoContext(Uri uri, IEnumerable<VideoItem> videos)
    {
        if (!TryGetYoutubeVideoId(uri, out var videoId)) return null;
        var video = videos.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.ChannelId) && VideoIdOf(item) == videoId);
        return video is null ? null : new YoutubeVideoContext { VideoId = videoId, ChannelId = video.ChannelId, Title = video.Title };
    }

    public static bool IsAutoPlayEnabled(ClientState state)
        => state.Whitelist is { } whitelist && (whitelist.EnableAutoPlay || whitelist.IsAutoPlayOnly);

    public static bool IsAlwaysOnTop(ClientState state, bool fallback)
        => state.Whitelist?.IsAppAlwaysOnTop ?? state.User?.IsAppAlwaysOnTop ?? fallback;

    /// <summary>
    /// The allow list is on unless the bound whitelist (or, unbound, the account) turns it off.
    /// </summary>
    public static bool IsAllowListEnabled(ClientState state)
        => state.Whitelist?.IsPlayVideoOnlyFromList ?? state.User?.IsPlayVideoOnlyFromList ?? true;

    public static YoutubePlayerNavigation CreateYoutubePlayerNavigation(bool next) => new(next);

    /// <summary>
    /// Returns the address of the player's previous or next item (its button, else the playlist
    /// panel's neighbour of the selected entry) without following it.
    /// </summary>
    public static string YoutubePlayerNavigationScript(YoutubePlayerNavigation request) => $$"""
        (() => {
            const next = {{(request.Next ? "true" : "false")}};
            const button = document.querySelector(next ? 'a.ytp-next-button' : 'a.ytp-prev-button');
            if (button?.href) return button.href;
            const items = [...document.querySelectorAll('ytd-playlist-panel-video-renderer')];
            const current = items.findIndex(item => item.hasAttribute('selected'));
            const target = current < 0 ? null : items[current + (next ? 1 : -1)]?.querySelector('a#wc-endpoint, a');
            return target?.href ?? null;
        })()
        """;

    /// <summary>
    /// Toggles the page's first video and reports "playing" or "paused", or null without a video.
    /// </summary>
    public const string PlaybackToggleScript = """
        (() => {
            const video = document.querySelector('video');
            if (!video) return null;
            if (video.paused) video.play(); else video.pause();
            return video.paused ? 'paused' : 'playing';
        })()
        """;

    public static bool PlaybackIsPlaying(string? result) => result == "playing";

    /// <summary>
    /// ExecuteScriptAsync answers in JSON: a string result is decoded, anything else is null.
    /// </summary>
    public static string? DecodeScriptResult(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.String ? document.RootElement.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static string? QueryValue(Uri uri, string name)
    {
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts[0] == name) return Uri.UnescapeDataString(parts.Length > 1 ? parts[1] : string.Empty);
        }
        return null;
    }

    private static string? VideoIdOf(VideoItem video)
        => Uri.TryCreate(video.Url, UriKind.Absolute, out var uri) && TryGetYoutubeVideoId(uri, out var id) ? id : null;

    private static bool ContainsVideo(IEnumerable<VideoItem> videos, string videoId)
        => videos.Any(video => VideoIdOf(video) == videoId);

    private static bool ContainsPlaylist(IEnumerable<PlaylistItem> playlists, string? listId)
        => listId is not null && playlists.Any(playlist =>
            Uri.TryCreate(playlist.Url, UriKind.Absolute, out var playlistUri) && GetYoutubePlaylistId(playlistUri) == listId);

    /// <summary>
    /// The paths a channel's page is reached by: its configured address and /channel/{id}.
    /// </summary>
    private static IEnumerable<string> ChannelPaths(YoutubeChannelItem channel)
    {
        if (Uri.TryCreate(channel.Url, UriKind.Absolute, out var url) && IsYoutubeHost(url) && url.AbsolutePath.TrimEnd('/') is { Length: > 0 } path)
            yield return path;
        if (!string.IsNullOrWhiteSpace(channel.ChannelId))
            yield return "/channel/" + channel.ChannelId;
    }
}
