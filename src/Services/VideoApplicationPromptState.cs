/*
 * Builds candidates for requesting a YouTube channel, playlist or video, and holds a short-lived
 * prompt offering them. ForVideo and ForTarget turn a URL and its page context into candidates.
 * Show stores them with one candidate per target type, prefers the video candidate as Pending, and
 * sets a deadline 5000 ms ahead. Take and Expire compare against that deadline using the same
 * millisecond clock the caller passed to Show. Take and Dismiss clear the prompt, so a candidate
 * can be taken only once.
 */
using GalveRel.Client.Models;
using System.Text.RegularExpressions;
namespace GalveRel.Client.Services;

public sealed record VideoApplicationCandidate(
    Guid WhitelistId,
    Guid ClientUuid,
    string Endpoint,
    string Url,
    string Title,
    string TargetType = "video")
{
    public string ButtonText => $"Request {(TargetType == "channel" ? "Channel" : TargetType == "playlist" ? "Playlist" : "Video")}: {Title}";
}

public sealed class VideoApplicationPromptState
{
    /// <summary>
    /// An absolute deadline in the caller's millisecond units, not a duration.
    /// </summary>
    private long _expiresAt;
    public VideoApplicationCandidate? Pending { get; private set; }
    public IReadOnlyList<VideoApplicationCandidate> Choices { get; private set; } = [];

    public void Show(VideoApplicationCandidate candidate, long nowMilliseconds) => Show([candidate], nowMilliseconds);

    public void Show(IEnumerable<VideoApplicationCandidate> candidates, long nowMilliseconds)
    {
        // DistinctBy keeps the first candidate of each type, so input order decides which
        // duplicate survives.
        Choices = candidates.DistinctBy(c => c.TargetType).ToList();
        // The video candidate wins when present; otherwise the first choice is used.
        Pending = Choices.FirstOrDefault(c => c.TargetType == "video") ?? Choices.FirstOrDefault();
        _expiresAt = nowMilliseconds + 5000;
    }

    public bool Expire(long nowMilliseconds)
    {
        // Expires when the time reaches the deadline exactly; with nothing pending, it returns
        // false however late the call is.
        if (Pending is null || nowMilliseconds < _expiresAt)
        {
            return false;
        }

        Dismiss();
        return true;
    }

    public VideoApplicationCandidate? Take(long nowMilliseconds, string? targetType = null)
    {
        // Expiring first means a prompt older than 5000 ms yields null.
        Expire(nowMilliseconds);
        // An unknown targetType finds no match and returns null, but the prompt is still
        // dismissed.
        var candidate = targetType is null ? Pending : Choices.FirstOrDefault(c => c.TargetType == targetType);
        Dismiss();
        return candidate;
    }

    public void Dismiss()
    {
        Pending = null;
        Choices = [];
    }

    public static string? PlaylistId(Uri uri)
    {
        var id = ClientPolicy.GetYoutubePlaylistId(uri);
        // Accepts only ids of 1 to 150 letters, digits, underscores or hyphens; anything else
        // gives null.
        return id is not null && Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,150}$", RegexOptions.CultureInvariant) ? id : null;
    }

    public static IReadOnlyList<VideoApplicationCandidate> ForVideo(
        Guid whitelistId,
        Guid uuid,
        string endpoint,
        Uri uri,
        YoutubeVideoContext context,
        string? pageTitle,
        YoutubeTargetContext? playlist = null)
    {
        // The URL's video id must match the context's VideoId and a channel id must be present;
        // otherwise no candidates are returned.
        if (!ClientPolicy.TryGetYoutubeVideoId(uri, out var id) || context.VideoId != id || string.IsNullOrWhiteSpace(context.ChannelId))
        {
            return [];
        }

        var candidates = new List<VideoApplicationCandidate>
        {
           new(whitelistId, uuid, endpoint, $"https://www.youtube.com/channel/{Uri.EscapeDataString(context.ChannelId)}", Title(context.ChannelTitle, $"Channel ({context.ChannelId})", context.ChannelId), "channel")
        };
        // The passed playlist title is used only when that context refers to this same playlist
        // id; otherwise the title falls back to "Playlist (id)".
        if (PlaylistId(uri) is { } playlistId)
        {
            candidates.Add(new(
                whitelistId, uuid, endpoint,
                $"https://www.youtube.com/playlist?list={playlistId}",
                Title(playlist?.TargetId == playlistId ? playlist.Title : null, $"Playlist ({playlistId})", playlistId),
                "playlist"));
        }
        // The video is added last, after the channel and any playlist; its title comes from the
        // context title, then the page title, then the id.
        candidates.Add(new(whitelistId, uuid, endpoint, uri.AbsoluteUri, Title(context.Title, pageTitle, id), "video"));
        return candidates;
    }

    public static IReadOnlyList<VideoApplicationCandidate> ForTarget(Guid whitelistId, Guid uuid, string endpoint, YoutubeTargetContext target)
    {
        // Only channel and playlist targets produce candidates; any other type gives an empty
        // list.
        if (target.TargetType is not ("channel" or "playlist")) {
           return [];
        }
        var candidates = new List<VideoApplicationCandidate>();
        // A playlist with a known channel also offers its channel, which is listed first.
        if (target.TargetType == "playlist" && !string.IsNullOrWhiteSpace(target.ChannelId)) {
           candidates.Add(new(whitelistId, uuid, endpoint, $"https://www.youtube.com/channel/{Uri.EscapeDataString(target.ChannelId)}", Title(target.ChannelTitle, $"Channel ({target.ChannelId})", target.ChannelId), "channel"));
        }
        candidates.Add(new(whitelistId, uuid, endpoint, target.Url, Title(target.Title, target.TargetId, target.TargetId), target.TargetType));
        return candidates;
    }

    public static string Title(string? apiTitle, string? pageTitle, string videoId)
    {
        // The first non-blank source wins, after trimming; the third argument appears only inside
        // the fixed "YouTube video (…)" label.
        var value = !string.IsNullOrWhiteSpace(apiTitle)
            ? apiTitle.Trim()
            : !string.IsNullOrWhiteSpace(pageTitle) ? pageTitle.Trim() : $"YouTube video ({videoId})";
        // Capped at 512 UTF-16 units; if index 511 is a high surrogate the cut is made at 511 so
        // the pair is not split. For example, a 600-unit title with a surrogate pair starting at
        // index 511 keeps 511 units.
        return value.Length <= 512 ? value : value[..(char.IsHighSurrogate(value[511]) ? 511 : 512)];
    }
}
