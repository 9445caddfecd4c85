using System.Text.Json.Serialization;

namespace GalveRel.Client.Models;

/// <summary>
/// What the server reports for one YouTube video: its own id and title and the channel it
/// belongs to.
/// </summary>
public sealed class YoutubeVideoContext
{
    [JsonPropertyName("videoId")] public string? VideoId { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("channelId")] public string? ChannelId { get; set; }
    [JsonPropertyName("channelTitle")] public string? ChannelTitle { get; set; }
}

/// <summary>
/// What the server reports for a channel or playlist page; a playlist also names its channel.
/// </summary>
public sealed class YoutubeTargetContext
{
    [JsonPropertyName("targetType")] public string TargetType { get; set; } = "channel";
    [JsonPropertyName("targetId")] public string TargetId { get; set; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("channelId")] public string? ChannelId { get; set; }
    [JsonPropertyName("channelTitle")] public string? ChannelTitle { get; set; }
}
