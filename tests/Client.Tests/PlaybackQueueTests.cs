/*
 * Tests the playback queue and related policies. PlaybackQueueBuilder assembles the autoplay queue
 * from channels, playlists and their videos, puts the playing video back into a rebuilt sequence,
 * and maps channels to uploads lists. PlaybackHighlightPolicy sets IsCurrent markers across the
 * library for the URL being played. MixPlaylistSyncPolicy decides when a mix playlist's videos
 * must be reloaded or a result applied, and MixPlaylistSyncQueue runs those reloads one refresh at
 * a time. Videos are passed as a dictionary keyed by playlist id.
 */
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Xunit;

namespace GalveRel.Client.Tests;

public sealed class PlaybackQueueTests
{
    private const string Yt = "https://www.youtube.com/";

    /// <summary>
    /// Autoplay is on unless a case turns it off; the owning playlist is unset by default.
    /// </summary>
    private static VideoItem V(string id, int order = 0, string? playlist = null, bool autoPlay = true) =>
        new() { Id = id, OrderId = order, SourcePlaylistId = playlist, IsAutoPlay = autoPlay };

    /// <summary>
    /// Autoplay channels come first, sorted by name (Art before Zoo), each as one "channel:" entry,
    /// and Off is left out. Autoplay playlists follow by name. A, whose play order is unknown, runs
    /// ascending by OrderId and drops its non-autoplay video; B, marked DESC, runs descending. C is
    /// off and D has no videos, so neither adds entries.
    /// </summary>
    [Fact]
    public void Build_PutsChannelsFirstThenAutoplayPlaylistsByName()
    {
        YoutubeChannelItem[] channels = [new() { Id = "c-zoo", Name = "Zoo", ChannelId = "UCzoo" },
            new() { Id = "c-art", Name = "Art", Url = Yt + "channel/UCart" }, new() { Id = "c-off", Name = "Off", ChannelId = "UCoff", IsAutoPlay = false }];
        PlaylistItem[] playlists = [new() { Id = "p2", Name = "B", PlayOrder = "DESC" }, new() { Id = "p1", Name = "A", PlayOrder = "unknown" },
            new() { Id = "p3", Name = "C", IsAutoPlay = false }, new() { Id = "p4", Name = "D" }];
        var videos = new Dictionary<string, List<VideoItem>>
        {
            ["p1"] = [V("a3", 3), V("a1", 1), V("a2", 2, autoPlay: false)],
            ["p2"] = [V("b1", 1), V("b2", 2)],
            ["p3"] = [V("c1", 1)],
        };

        var queue = PlaybackQueueBuilder.Build(channels, playlists, videos);

        Assert.Equal(["channel:c-art", "channel:c-zoo", "a1", "a3", "b2", "b1"], queue.Select(v => v.Id));
        // A channel entry plays its uploads list through an embed videoseries URL. Art's id is
        // read from its channel URL because ChannelId is unset.
        Assert.Equal((Yt + "embed/videoseries?list=UUart&autoplay=1", "Channel: Art", "c-art"), (queue[0].Url, queue[0].Title, queue[0].SourceChannelId));
        Assert.Equal(["p1", "p1", "p2", "p2"], queue.Skip(2).Select(v => v.SourcePlaylistId));
    }

    /// <summary>
    /// Each video appears playlist repeats × item repeats times, each factor clamped to 1–10. So 0
    /// counts as 1 and 50 as 10, which makes 2 × 3 give 6 and 50 × 1 give 10.
    /// </summary>
    [Theory]
    [InlineData(0, 1, 1)]
    [InlineData(50, 1, 10)]
    [InlineData(2, 3, 6)]
    [InlineData(1, 0, 1)]
    [InlineData(1, 50, 10)]
    public void Build_ClampsPlaylistAndItemRepeatsToOneThroughTen(int playlistRepeats, int itemRepeats, int expected)
    {
        var video = V("v", 1);
        video.RepeatTimesInEachLoop = itemRepeats;
        var queue = PlaybackQueueBuilder.Build([], [new PlaylistItem { Id = "p", RepeatedTimes = playlistRepeats }],
            new Dictionary<string, List<VideoItem>> { ["p"] = [video] });
        Assert.Equal(expected, queue.Count);
    }

    /// <summary>
    /// The sequence follows the given playlist order and skips a playlist with no loaded videos or
    /// no id. Each run is sorted by OrderId, keeps non-autoplay videos, and tags every video with
    /// its playlist id.
    /// </summary>
    [Fact]
    public void BuildPlaylistSequence_ConcatenatesInGivenOrderAndTagsOwner()
    {
        var videos = new Dictionary<string, List<VideoItem>>
        {
            ["p1"] = [V("a2", 2), V("a1", 1, autoPlay: false)],
            ["p2"] = [V("b1", 1)],
        };
        var sequence = PlaybackQueueBuilder.BuildPlaylistSequence(
            [new PlaylistItem { Id = "p2" }, new PlaylistItem { Id = "missing" }, new PlaylistItem(), new PlaylistItem { Id = "p1" }], videos);

        Assert.Equal(["b1", "a1", "a2"], sequence.Select(v => v.Id));
        Assert.Equal(["p2", "p1", "p1"], sequence.Select(v => v.SourcePlaylistId));
    }

    /// <summary>
    /// The video is put back and its index returned. An entry with the same id and playlist is
    /// replaced in place. Otherwise it goes before the first later-ordered video of its own
    /// playlist, else before the first video of a playlist listed after its own, else at the end.
    /// An owner not in the list counts every playlist as later, so the video goes first.
    /// </summary>
    [Theory]
    [InlineData("p1", "a", 1, 0, 3)] // replaced in place
    [InlineData("p1", "b", 2, 1, 4)] // before a later video of its playlist
    [InlineData("p1", "d", 9, 2, 4)] // before a later playlist
    [InlineData("p2", "a", 0, 2, 4)] // same id elsewhere is another entry
    [InlineData("p3", "z", 1, 3, 4)] // appended
    [InlineData("px", "z", 1, 0, 4)] // unknown owner: all playlists later
    public void PreserveCurrentVideo_InsertsIntoOwningPlaylistRun(string playlist, string id, int order, int expectedIndex, int expectedCount)
    {
        var sequence = new List<VideoItem> { V("a", 1, "p1"), V("c", 3, "p1"), V("x", 1, "p2") };
        PlaylistItem[] playlists = [new() { Id = "p1" }, new() { Id = "p2" }, new() { Id = "p3" }];
        var current = V(id, order, playlist);

        var index = PlaybackQueueBuilder.PreserveCurrentVideo(sequence, playlists, current);

        Assert.Equal(expectedIndex, index);
        Assert.Same(current, sequence[index]);
        Assert.Equal(expectedCount, sequence.Count);
    }

    /// <summary>
    /// SourcePlaylistId is matched regardless of case and the first matching index returned; an
    /// unknown or null id gives -1, and the unowned channel entry never matches.
    /// </summary>
    [Theory]
    [InlineData("P2", 2)]
    [InlineData("p9", -1)]
    [InlineData(null, -1)]
    public void FindFirstPlaylistVideo_MatchesOwnerIgnoringCase(string? playlistId, int expected)
    {
        var queue = new[] { V("channel:c"), V("a", 1, "p1"), V("b", 1, "p2"), V("c", 2, "p2") };
        Assert.Equal(expected, PlaybackQueueBuilder.FindFirstPlaylistVideo(queue, playlistId));
    }

    /// <summary>
    /// Only ids beginning "UC" map to an uploads list, by swapping that prefix for "UU". ChannelId
    /// wins over the URL; without it, the id is read from a /channel/ path even when more segments
    /// follow. Another prefix or a handle URL fails.
    /// </summary>
    [Theory]
    [InlineData("UCabc", null, "UUabc")]
    [InlineData("UCone", Yt + "channel/UCtwo", "UUone")]
    [InlineData(null, Yt + "channel/UCxyz/videos", "UUxyz")]
    [InlineData("HCabc", null, null)]
    [InlineData(null, Yt + "@kids", null)]
    public void TryCreateChannelAutoplayUri_MapsUcChannelToUploadsList(string? channelId, string? url, string? uploads)
    {
        var ok = PlaybackQueueBuilder.TryCreateChannelAutoplayUri(new YoutubeChannelItem { ChannelId = channelId, Url = url }, out var uri);
        Assert.Equal(uploads is not null, ok);
        if (ok) Assert.Equal($"{Yt}embed/videoseries?list={uploads}&autoplay=1", uri.AbsoluteUri);
    }

    private const string VideoA = Yt + "watch?v=AAAAAAAAAAA";
    private const string VideoB = Yt + "watch?v=BBBBBBBBBBB";

    /// <summary>
    /// Video va sits in both playlists, so highlighting must pick one occurrence; vb is only in p2.
    /// Channels ca and cb carry the videos' channel ids.
    /// </summary>
    private static (YoutubeChannelItem[] Channels, PlaylistItem[] Playlists, Dictionary<string, List<VideoItem>> Videos) Library() => (
        [new() { Id = "ca", ChannelId = "UCa" }, new() { Id = "cb", ChannelId = "UCb" }],
        [new() { Id = "p1", Url = Yt + "playlist?list=PL1" }, new() { Id = "p2", Url = Yt + "playlist?list=PL2" }],
        new()
        {
            ["p1"] = [new() { Id = "va", Url = VideoA, ChannelId = "UCa" }],
            ["p2"] = [new() { Id = "va", Url = VideoA, ChannelId = "UCa" }, new() { Id = "vb", Url = VideoB, ChannelId = "UCb" }],
        });

    /// <summary>
    /// A queued video carries its own SourcePlaylistId, so only its occurrence in p2 and that
    /// playlist are marked, not the equal entry in p1. The extra t parameter does not stop the URL
    /// from matching, and the video's channel ca is marked.
    /// </summary>
    [Fact]
    public void Apply_QueuedVideo_HighlightsItsOwnerOccurrenceAndChannel()
    {
        var (channels, playlists, videos) = Library();
        var queued = videos["p2"][0];
        queued.SourcePlaylistId = "p2";

        PlaybackHighlightPolicy.Apply(channels, playlists, videos, VideoA + "&t=42", queued);

        Assert.Equal([false, true], playlists.Select(p => p.IsCurrent));
        Assert.Equal([false, true, false], videos.Values.SelectMany(v => v).Select(v => v.IsCurrent));
        Assert.Equal([true, false], channels.Select(c => c.IsCurrent));
    }

    /// <summary>
    /// For a URL opened directly, a list parameter matching a playlist's URL picks the owner. An
    /// unknown list or no list falls back to the first playlist holding the video.
    /// </summary>
    [Theory]
    [InlineData(VideoA + "&list=PL2", "p2")]
    [InlineData(VideoA + "&list=PLunknown", "p1")]
    [InlineData(VideoA, "p1")]
    public void Apply_DirectVideo_OwnerFromListParameterElseFirstHoldingPlaylist(string url, string owner)
    {
        var (channels, playlists, videos) = Library();
        PlaybackHighlightPolicy.Apply(channels, playlists, videos, url);
        Assert.Equal(owner, Assert.Single(playlists, p => p.IsCurrent).Id);
        Assert.Same(videos[owner][0], Assert.Single(videos.Values.SelectMany(v => v), v => v.IsCurrent));
    }

    /// <summary>
    /// A context for the same video overrides the video's own channel: vb belongs to UCb, but the
    /// context says UCa, so ca is marked. A context naming another video is ignored.
    /// </summary>
    [Theory]
    [InlineData("BBBBBBBBBBB", "ca")] // context of this video wins
    [InlineData("AAAAAAAAAAA", "cb")] // other video's context ignored
    public void Apply_VisualContextOfSameVideo_DecidesChannel(string contextVideoId, string expectedChannel)
    {
        var (channels, playlists, videos) = Library();
        PlaybackHighlightPolicy.Apply(channels, playlists, videos, VideoB, null,
            new YoutubeVideoContext { VideoId = contextVideoId, ChannelId = "UCa" });
        Assert.Equal(expectedChannel, Assert.Single(channels, c => c.IsCurrent).Id);
    }

    /// <summary>
    /// A URL that is not a video page clears every marker set earlier.
    /// </summary>
    [Fact]
    public void Apply_NonVideoUrl_ClearsEveryMarker()
    {
        var (channels, playlists, videos) = Library();
        foreach (var c in channels) c.IsCurrent = true;
        foreach (var p in playlists) p.IsCurrent = true;
        foreach (var v in videos.Values.SelectMany(v => v)) v.IsCurrent = true;

        PlaybackHighlightPolicy.Apply(channels, playlists, videos, Yt + "@kids");

        Assert.DoesNotContain(channels, c => c.IsCurrent);
        Assert.DoesNotContain(playlists, p => p.IsCurrent);
        Assert.DoesNotContain(videos.Values.SelectMany(v => v), v => v.IsCurrent);
    }

    private static readonly DateTimeOffset Updated = new(2025, 2, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Only mix playlists, with the type compared regardless of case, that have an id and a server
    /// update time qualify. One not yet loaded always needs an update. A loaded one needs it when
    /// no version is recorded or the recorded one is older, here by one minute, but not when the
    /// versions are equal.
    /// </summary>
    [Theory]
    [InlineData("mix", "m", true, false, null, true)]
    [InlineData("MIX", "m", true, true, null, true)]
    [InlineData("mix", "m", true, true, 1, true)]
    [InlineData("mix", "m", true, true, 0, false)]
    [InlineData("youtube", "m", true, false, null, false)]
    [InlineData("mix", "m", false, false, null, false)]
    [InlineData("mix", null, true, false, null, false)]
    public void NeedsUpdate_OnlyMixWhoseServerVersionIsNewerOrUnloaded(string type, string? id, bool updated, bool loaded, int? loadedAgo, bool expected)
    {
        var playlist = new PlaylistItem { Id = id, PlaylistType = type, UpdatedAt = updated ? Updated : null };
        var videos = loaded ? new Dictionary<string, List<VideoItem>> { ["m"] = [] } : [];
        var versions = loadedAgo is { } m ? new Dictionary<string, DateTimeOffset> { ["m"] = Updated.AddMinutes(-m) } : [];
        Assert.Equal(expected, MixPlaylistSyncPolicy.NeedsUpdate(playlist, versions, videos));
    }

    /// <summary>
    /// A loaded result may be applied only if the playlist still exists with the same URL and the
    /// same update time; the id and type compare regardless of case ("m" and "M", "mix" and "Mix").
    /// </summary>
    [Theory]
    [InlineData(true, "u", 0, true)]
    [InlineData(true, "u", 1, false)]
    [InlineData(true, "v", 0, false)]
    [InlineData(false, "u", 0, false)]
    public void CanApply_RequiresSameSourceAndUpdatedAt(bool exists, string url, int newer, bool expected)
    {
        var requested = new PlaylistItem { Id = "m", Url = "u", PlaylistType = "mix", UpdatedAt = Updated };
        var current = exists ? new PlaylistItem { Id = "M", Url = url, PlaylistType = "Mix", UpdatedAt = Updated.AddMinutes(newer) } : null;
        Assert.Equal(expected, MixPlaylistSyncPolicy.CanApply(requested, current));
    }

    /// <summary>
    /// While a refresh runs, a second RefreshAsync call returns the same task, and the run checks
    /// its playlists again. So m1, still stale after the first load was held at the gate, is loaded
    /// a second time and then cleared.
    /// </summary>
    [Fact]
    public async Task SyncQueue_RefreshDuringRun_SharesRunAndRechecksAttemptedPlaylists()
    {
        var stale = new HashSet<string> { "m1" };
        var calls = new List<string>();
        var gate = new TaskCompletionSource();
        // The arguments are the playlist source, the staleness check, the loader and the error
        // logger, in that order.
        var queue = new MixPlaylistSyncQueue(() => [new PlaylistItem { Id = "m1" }], p => stale.Contains(p.Id!), async p =>
        {
            calls.Add(p.Id!);
            if (calls.Count == 1) await gate.Task; // a newer server update lands while this load runs
            else stale.Remove(p.Id!);
        }, _ => Task.CompletedTask);

        var first = queue.RefreshAsync();
        var second = queue.RefreshAsync();
        gate.SetResult();
        await first;

        Assert.Same(first, second);
        Assert.Equal(["m1", "m1"], calls);
        Assert.Empty(stale);
    }

    /// <summary>
    /// A loader that throws has its exception passed to the logger once, and the run moves on to
    /// the next playlist. With no refresh requested during the run, each playlist is tried once
    /// even though the staleness check always returns true.
    /// </summary>
    [Fact]
    public async Task SyncQueue_FailingPlaylist_IsLoggedOnceAndLoopMovesOn()
    {
        var calls = new List<string>();
        var logged = new List<Exception>();
        var boom = new InvalidOperationException("boom");
        var queue = new MixPlaylistSyncQueue(() => [new PlaylistItem { Id = "m1" }, new PlaylistItem { Id = "m2" }], _ => true, p =>
        {
            calls.Add(p.Id!);
            return p.Id == "m1" ? Task.FromException(boom) : Task.CompletedTask;
        }, ex => { logged.Add(ex); return Task.CompletedTask; });

        await queue.RefreshAsync();

        Assert.Equal(["m1", "m2"], calls);
        Assert.Same(boom, Assert.Single(logged));
    }
}
