/*
 * A playlist entry shaped for data binding. Members with a JsonPropertyName come from JSON. The
 * JsonIgnore members are display state or are computed from other members. Setters that notify
 * skip unchanged values, then raise PropertyChanged for themselves and for each computed property
 * built from them, so bound views refresh DisplayName, the type labels and the expansion symbol.
 * Url, UpdatedAt, PlayOrder and RepeatedTimes are plain auto-properties and raise nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace GalveRel.Client.Models;

public sealed class PlaylistItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    [JsonPropertyName("id")] public string? Id { get; set; }
    private string? _name;
    [JsonPropertyName("name")] public string? Name
    {
        get => _name;
        set
        {
            if (_name == value) {
                return;
            }
            _name = value;
            PropertyChanged?.Invoke(this, new(nameof(Name)));
            // DisplayName embeds Name, so a rename must announce it too.
            NotifyDisplayName();
        }
    }
    [JsonPropertyName("url")] public string? Url { get; set; }
    private string? _playlistType;
    [JsonPropertyName("playlistType")] public string? PlaylistType
    {
        get => _playlistType;
        set {
            if (_playlistType == value) {
                return;
            }
            _playlistType = value;
            // One type change invalidates all three computed properties that read PlaylistType.
            foreach (var p in new[] { nameof(PlaylistType), nameof(IsYoutubePlaylist), nameof(TypeGlyph), nameof(TypeDescription) }) {
                PropertyChanged?.Invoke(this, new(p));
            }
        }
    }
    [JsonPropertyName("updatedAt")] public DateTimeOffset? UpdatedAt { get; set; }
    [JsonPropertyName("playOrder")] public string? PlayOrder { get; set; }

    /// <summary>
    /// Defaults to on, so JSON without isAutoPlay yields an autoplay playlist.
    /// </summary>
    private bool _isAutoPlay = true;
    [JsonPropertyName("isAutoPlay")] public bool IsAutoPlay
    {
        get => _isAutoPlay;
        set
        {
            if (_isAutoPlay == value) {
                return;
            }
            _isAutoPlay = value;
            PropertyChanged?.Invoke(this, new(nameof(IsAutoPlay)));
            PropertyChanged?.Invoke(this, new(nameof(AutoPlayDescription)));
        }
    }
    [JsonPropertyName("repeatedTimes")] public int RepeatedTimes { get; set; } = 1;
    private int? _videoNumber;
    [JsonPropertyName("videoNumber")] public int? VideoNumber
    {
        get => _videoNumber;
        set
        {
            if (_videoNumber == value) {
                return;
            }
            _videoNumber = value;
            // VideoNumber feeds DisplayName, so this change is announced through DisplayName.
            NotifyDisplayName();
        }
    }

    /// <summary>
    /// When set, this count takes precedence over VideoNumber in DisplayName.
    /// </summary>
    [JsonIgnore] public int? CachedVideoCount { get => _cachedVideoCount; set { if (_cachedVideoCount == value) return; _cachedVideoCount = value; NotifyDisplayName(); } }
    /// <summary>
    /// Example: Name "Songs", CachedVideoCount 5, VideoNumber 12 gives "Songs[5]"; with Name and
    /// CachedVideoCount both null and VideoNumber 12 it gives "Untitled playlist[12]"; if all three
    /// are null it gives "Untitled playlist[0]".
    /// </summary>
    [JsonIgnore] public string DisplayName => $"{Name ?? "Untitled playlist"}[{CachedVideoCount ?? VideoNumber ?? 0}]";
    private int? _cachedVideoCount;
    private void NotifyDisplayName() => PropertyChanged?.Invoke(this, new(nameof(DisplayName)));
    private bool _isCurrent;
    [JsonIgnore] public bool IsCurrent { get => _isCurrent; set { if (_isCurrent == value) return; _isCurrent = value; PropertyChanged?.Invoke(this, new(nameof(IsCurrent))); } }
    [JsonIgnore] public string TypeGlyph => IsYoutubePlaylist ? "\uE714" : "\uE8F1";
    /// <summary>
    /// Checked in order: "youtube", then "mix" (so "MIX" gives "Mix playlist"), then the raw type
    /// text (so "custom" stays "custom"), and "Playlist" only when the type is null.
    /// </summary>
    [JsonIgnore] public string TypeDescription => IsYoutubePlaylist ? "YouTube playlist" : string.Equals(PlaylistType, "mix", StringComparison.OrdinalIgnoreCase) ? "Mix playlist" : PlaylistType ?? "Playlist";
    [JsonIgnore] public string AutoPlayDescription => IsAutoPlay ? "Autoplay: on" : "Autoplay: off";
    private IReadOnlyList<VideoItem> _videos = [];
    /// <summary>
    /// Unlike the other setters, this one notifies on every assignment, even when the same list is
    /// assigned again.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<VideoItem> Videos { get => _videos; set { _videos = value; PropertyChanged?.Invoke(this, new(nameof(Videos))); } }
    [JsonIgnore] public bool IsYoutubePlaylist => string.Equals(PlaylistType, "youtube", StringComparison.OrdinalIgnoreCase);
    private bool _isExpanded;
    /// <summary>
    /// ExpansionSymbol is derived from IsExpanded, so both notifications are needed.
    /// </summary>
    [JsonIgnore] public bool IsExpanded { get => _isExpanded; set { if (_isExpanded == value) return; _isExpanded = value; PropertyChanged?.Invoke(this, new(nameof(IsExpanded))); PropertyChanged?.Invoke(this, new(nameof(ExpansionSymbol))); } }
    [JsonIgnore] public string ExpansionSymbol => IsExpanded ? "−" : "+";
    /// <summary>
    /// Falls back from Name to Url, and to the fixed label only when both are null.
    /// </summary>
    public override string ToString() => Name ?? Url ?? "Untitled playlist";
}
