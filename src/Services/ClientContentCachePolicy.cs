using System.Diagnostics.CodeAnalysis;
using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

public static class ClientContentCachePolicy
{
    /// <summary>
    /// A cache is used only for the whitelist and user it was saved for.
    /// </summary>
    public static bool Matches([NotNullWhen(true)] ClientContentCache? cache, Guid whitelistId, Guid? userId)
        => cache is not null && cache.WhitelistId == whitelistId && cache.UserId == userId;

    /// <summary>
    /// Same playlist id, address and type: videos loaded for one still belong to the other.
    /// </summary>
    public static bool SamePlaylistSource(PlaylistItem left, PlaylistItem right)
        => string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Url, right.Url, StringComparison.Ordinal)
            && string.Equals(left.PlaylistType, right.PlaylistType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The loaded videos of each incoming playlist whose source is unchanged; playlists that are
    /// gone or changed source drop theirs.
    /// </summary>
    public static Dictionary<string, List<VideoItem>> RetainPlaylistVideos(
        IEnumerable<PlaylistItem> previous, IEnumerable<PlaylistItem> incoming, IReadOnlyDictionary<string, List<VideoItem>> videos)
    {
        var retained = new Dictionary<string, List<VideoItem>>(StringComparer.OrdinalIgnoreCase);
        var old = previous.ToList();
        foreach (var playlist in incoming)
            if (playlist.Id is not null && videos.TryGetValue(playlist.Id, out var list)
                && old.Any(item => SamePlaylistSource(item, playlist)))
                retained[playlist.Id] = list;
        return retained;
    }
}
