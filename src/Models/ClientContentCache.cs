/*
 * Holds a locally saved snapshot of channels, playlists and per-playlist videos, along with the
 * time it was cached and the ids it belongs to.
 */
using System.Text.Json.Serialization;

namespace GalveRel.Client.Models;

public sealed class ClientContentCache
{
    /// <summary>
    /// Serialized under the key DeviceId, so JSON written with that key still maps here despite the
    /// property's name.
    /// </summary>
    [JsonPropertyName("DeviceId")]
    public Guid WhitelistId { get; set; }

    public Guid? UserId { get; set; }

    public DateTimeOffset CachedAtUtc { get; set; }

    public List<YoutubeChannelItem> Channels { get; set; } = new();

    public List<PlaylistItem> Playlists { get; set; } = new();

    /// <summary>
    /// Keys compare ignoring case, so ids differing only in letter case share one entry.
    /// </summary>
    public Dictionary<string, List<VideoItem>> PlaylistVideos { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, DateTimeOffset> PlaylistVideoVersions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
