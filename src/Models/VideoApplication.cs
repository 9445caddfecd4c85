/*
 * One submitted request to whitelist a video, channel or playlist, with text properties for
 * display. A page holds a batch of items plus HasMore, which tells the caller whether more pages
 * remain.
 */
using System.Text.Json.Serialization;

namespace GalveRel.Client.Models;

public sealed class VideoApplicationItem
{
    public Guid ApplyId { get; set; }
    public string TargetType { get; set; } = "video";
    /// <summary>
    /// Any type other than "channel" or "playlist" is shown as "Video".
    /// </summary>
    public string TargetTypeText => TargetType switch { "channel" => "Channel", "playlist" => "Playlist", _ => "Video" };
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    [JsonPropertyName("whitelist_id")] public Guid WhitelistId { get; set; }
    public DateTimeOffset ApplyDate { get; set; }
    public DateTimeOffset? ReviewDate { get; set; }
    public int ReviewStatus { get; set; }
    /// <summary>
    /// Codes 0 to 2 map to labels; any other value shows "Unknown status".
    /// </summary>
    public string ReviewStatusText => ReviewStatus switch { 0 => "Pending", 1 => "Approved", 2 => "Rejected", _ => "Unknown status" };
    /// <summary>
    /// ToLocalTime converts the stored offset to this machine's time zone before formatting.
    /// </summary>
    public string ApplyDateText => $"Applied: {ApplyDate.ToLocalTime():yyyy-MM-dd HH:mm}";
    public string ReviewDateText => ReviewDate is { } date ? $"Reviewed: {date.ToLocalTime():yyyy-MM-dd HH:mm}" : string.Empty;
}

public sealed class VideoApplicationPage
{
    public List<VideoApplicationItem> Items { get; set; } = [];
    public bool HasMore { get; set; }
}
