/*
 * Describes a video that is read from JSON, plus UI-only state that is kept out of JSON. The
 * excluded state covers the current flag, playback status, source ids and derived status labels.
 * Setters raise PropertyChanged only on real changes so bound views refresh. Setting
 * PlaybackStatus also announces StatusColor and StatusText, which are computed from it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace GalveRel.Client.Models
{
    public enum VideoPlaybackStatus
    {
        NotPlayed,
        Playing,
        Played
    }

    public sealed class VideoItem : INotifyPropertyChanged
    {
        private VideoPlaybackStatus _playbackStatus = VideoPlaybackStatus.NotPlayed;
        private bool _isCurrent;

        [JsonIgnore]
        public bool IsCurrent
        {
            get => _isCurrent;
            set
            {
                // Returns early on an unchanged value, so assigning the same value again raises no
                // redundant change event.
                if (_isCurrent == value) return;
                _isCurrent = value;
                OnPropertyChanged();
            }
        }

        [JsonPropertyName("channelId")]
        public string? ChannelId { get; set; }

        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("orderId")]
        public int OrderId { get; set; }

        [JsonPropertyName("playTimeInMinutes")]
        public int PlayTimeInMinutes { get; set; }

        [JsonIgnore]
        public string? SourcePlaylistId { get; set; }

        [JsonIgnore]
        public string? SourceChannelId { get; set; }

        [JsonIgnore]
        public VideoPlaybackStatus PlaybackStatus
        {
            get => _playbackStatus;
            set
            {
                if (_playbackStatus == value) return;
                _playbackStatus = value;
                OnPropertyChanged();
                // StatusColor and StatusText have no setters and derive from this field. Their
                // change must be announced here, or bound views keep showing the old colour and
                // text.
                OnPropertyChanged(nameof(StatusColor));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// Returns a hex colour string per status. Any value other than Playing or Played,
        /// including NotPlayed, gets the last colour.
        /// </summary>
        [JsonIgnore]
        public string StatusColor => PlaybackStatus switch
        {
            VideoPlaybackStatus.Playing => "#F59E0B",
            VideoPlaybackStatus.Played => "#22C55E",
            _ => "#94A3B8"
        };

        [JsonIgnore]
        public string StatusText => PlaybackStatus switch
        {
            VideoPlaybackStatus.Playing => "Playing",
            VideoPlaybackStatus.Played => "Played",
            _ => "Not played"
        };

        [JsonPropertyName("repeatTimesInEachLoop")]
        public int RepeatTimesInEachLoop { get; set; } = 1;

        [JsonPropertyName("isAutoPlay")]
        public bool IsAutoPlay { get; set; } = true;

        /// <summary>
        /// Falls back from Title to Url to a fixed label, so null fields still produce display
        /// text.
        /// </summary>
        public override string ToString() => Title ?? Url ?? "Untitled video";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
