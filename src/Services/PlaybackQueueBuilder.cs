/*
 * Builds the YouTube play queue. Auto-play channels come first, sorted by Name, each as a single
 * uploads-playlist entry. Auto-play playlists follow, also by Name, each repeated up to ten times
 * in its play order with each video repeated up to ten times. The builder stamps SourcePlaylistId
 * onto the shared video objects, and the Find and PreserveCurrentVideo helpers depend on that
 * stamp.
 */
using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

/// <summary>
/// Builds one automatic YouTube queue from enabled channels and playlists.
///
/// Playlist repeat adds further passes without changing the server body.
/// </summary>
public static class PlaybackQueueBuilder
{
    /// <summary>
    /// Adds the selected instance to its owning playlist run without changing
    /// any later playlist or its repeat policy. The playlist ID identifies the
    /// owner, so Contains cannot match the same video belonging elsewhere.
    /// </summary>
    public static int PreserveCurrentVideo(
        List<VideoItem> sequence,
        IReadOnlyList<PlaylistItem> playlists,
        VideoItem current)
    {
        // A match needs the same owner playlist and Id; the stored entry is replaced with the
        // current instance so its state is kept.
        var existing = sequence.FindIndex(v =>
            v.SourcePlaylistId == current.SourcePlaylistId && v.Id == current.Id);
        if (existing >= 0)
        {
            sequence[existing] = current;
            return existing;
        }
        // Returns -1 when the owner is not listed; Skip(0) then treats every playlist as later.
        var owner = Enumerable.Range(0, playlists.Count)
            .FirstOrDefault(index => playlists[index].Id == current.SourcePlaylistId, -1);
        var laterIds = playlists.Skip(owner + 1).Select(item => item.Id).ToHashSet();
        // Example: the owner has OrderIds 1, 3 and 7 and the current video has 5, so it goes
        // before 7; with no later entry it goes before the next playlist's first video.
        var insert = sequence.FindIndex(v =>
            (v.SourcePlaylistId == current.SourcePlaylistId && v.OrderId > current.OrderId) ||
            laterIds.Contains(v.SourcePlaylistId));
        if (insert < 0)
            insert = sequence.Count;
        sequence.Insert(insert, current);
        return insert;
    }

    /// <summary>
    /// Concatenates playlists in the given order without source-order
    /// interleaving; each playlist's videos follow their server order.
    /// </summary>
    public static List<VideoItem> BuildPlaylistSequence(
        IEnumerable<PlaylistItem> playlists,
        IReadOnlyDictionary<string, List<VideoItem>> playlistVideos)
    {
        var sequence = new List<VideoItem>();
        foreach (var playlist in playlists)
            if (playlist.Id is not null && playlistVideos.TryGetValue(playlist.Id, out var list))
                foreach (var source in list.OrderBy(item => item.OrderId))
                {
                    // Sets the stamp on the stored objects, so it changes the dictionary's items
                    // too.
                    source.SourcePlaylistId = playlist.Id;
                    sequence.Add(source);
                }
        return sequence;
    }

    public static List<VideoItem> Build(
        IEnumerable<YoutubeChannelItem> channels,
        IEnumerable<PlaylistItem> playlists,
        IReadOnlyDictionary<string, List<VideoItem>> playlistVideos)
    {
        var queue = new List<VideoItem>();
        // Channels with neither a ChannelId nor a /channel/ URL are skipped because no uploads URI
        // can be made.
        foreach (var channel in channels.Where(item => item.IsAutoPlay).OrderBy(item => item.Name))
        {
            if (TryCreateChannelAutoplayUri(channel, out var uri))
                queue.Add(new VideoItem {
                    Id = "channel:" + (channel.Id ?? channel.ChannelId),
                    Title = "Channel: " + (channel.Name ?? channel.ChannelName ?? channel.ChannelId),
                    Url = uri.AbsoluteUri,
                    SourceChannelId = channel.Id ?? channel.ChannelId,
                    IsAutoPlay = true
                });
        }

        foreach (var playlist in playlists.Where(item => item.IsAutoPlay).OrderBy(item => item.Name))
        {
            if (string.IsNullOrWhiteSpace(playlist.Id) || !playlistVideos.TryGetValue(playlist.Id, out var stored))
                continue;

            // Zero or negative repeat counts still play once, and counts above ten are capped.
            var repeats = Math.Clamp(playlist.RepeatedTimes, 1, 10);
            for (var pass = 0; pass < repeats; pass++)
            {
                // Recognising a value is cheaper than swallowing a typo: a mode
                // this build cannot run falls back to the server's own order.
                var ordered = playlist.PlayOrder?.ToLowerInvariant() switch {
                    "desc" => stored.OrderByDescending(item => item.OrderId),
                    "random" => stored.OrderBy(_ => Random.Shared.Next()),
                    _ => stored.OrderBy(item => item.OrderId)
                };
                // The IsAutoPlay filter is applied to videos inside an auto-play playlist, so
                // single videos can be left out.
                foreach (var source in ordered.Where(item => item.IsAutoPlay))
                {
                    source.SourcePlaylistId = playlist.Id;
                    // Example: two passes with A repeated twice and B once gives A, A, B, A, A, B,
                    // with the same A object added each time.
                    var itemRepeats = Math.Clamp(source.RepeatTimesInEachLoop, 1, 10);
                    for (var itemPass = 0; itemPass < itemRepeats; itemPass++)
                        queue.Add(source);
                }
            }
        }

        return queue;
    }
    /// <summary>
    /// Returns -1 for a blank ID or when no entry has that playlist, ignoring case.
    /// </summary>
    public static int FindFirstPlaylistVideo(
        IReadOnlyList<VideoItem> queue,
        string? playlistId) =>
        string.IsNullOrWhiteSpace(playlistId)
            ? -1
            : Enumerable.Range(0, queue.Count).FirstOrDefault(index =>
                  string.Equals(queue[index].SourcePlaylistId, playlistId, StringComparison.OrdinalIgnoreCase), -1);

    /// <summary>
    /// A queue entry matches a channel by its database Id or its YouTube ChannelId, ignoring case;
    /// returns -1 when nothing matches.
    /// </summary>
    public static int FindChannel(IReadOnlyList<VideoItem> queue, YoutubeChannelItem channel) =>
        Enumerable.Range(0, queue.Count).FirstOrDefault(index =>
            !string.IsNullOrWhiteSpace(queue[index].SourceChannelId) &&
            (string.Equals(queue[index].SourceChannelId, channel.Id, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(queue[index].SourceChannelId, channel.ChannelId, StringComparison.OrdinalIgnoreCase)), -1);

    /// <summary>
    /// Builds YouTube's derived uploads playlist (UC… → UU…) for a channel.
    /// </summary>
    public static bool TryCreateChannelAutoplayUri(YoutubeChannelItem channel, out Uri uri)
    {
        uri = null!;
        var channelId = channel.ChannelId;
        // Without a ChannelId, the ID is read from a URL path of the form /channel/{id}; handle or
        // custom URLs give nothing.
        if (string.IsNullOrWhiteSpace(channelId) && Uri.TryCreate(channel.Url, UriKind.Absolute, out var channelUri))
        {
            var segments = channelUri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 2 && segments[0].Equals("channel", StringComparison.OrdinalIgnoreCase))
                channelId = segments[1];
        }
        if (string.IsNullOrWhiteSpace(channelId) || !channelId.StartsWith("UC", StringComparison.OrdinalIgnoreCase))
            return false;
        // Example: UCabc becomes UUabc; the check above lets a lowercase uc prefix through as
        // well.
        var uploadsPlaylistId = "UU" + channelId[2..];
        uri = new Uri("https://www.youtube.com/embed/videoseries?list=" + Uri.EscapeDataString(uploadsPlaylistId) + "&autoplay=1");
        return true;
    }

}
