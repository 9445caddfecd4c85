/*
 * Carries one whitelisted channel as read from JSON and shown in bound views; the JSON fields are
 * plain properties, while IsCurrent raises PropertyChanged so a bound view can follow it.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace GalveRel.Client.Models;

/// <summary>
/// Bindable channel row of the whitelist; only the current marker changes at run time.
/// </summary>
public sealed class YoutubeChannelItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("channelId")] public string? ChannelId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("channelName")] public string? ChannelName { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>
    /// Defaults to true when the JSON omits "isAutoPlay".
    /// </summary>
    [JsonPropertyName("isAutoPlay")] public bool IsAutoPlay { get; set; } = true;
    /// <summary>
    /// Falls back in order: with Name and ChannelName null it shows ChannelId, and with all three
    /// null it shows "Untitled channel".
    /// </summary>
    [JsonIgnore] public string DisplayName => Name ?? ChannelName ?? ChannelId ?? "Untitled channel";
    private bool _isCurrent;
    /// <summary>
    /// An unchanged value returns early, so no event fires.
    /// </summary>
    [JsonIgnore] public bool IsCurrent { get => _isCurrent; set { if (_isCurrent == value) return; _isCurrent = value; PropertyChanged?.Invoke(this, new(nameof(IsCurrent))); } }
    public override string ToString() => DisplayName;
}
