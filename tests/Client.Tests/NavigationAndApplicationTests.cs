/*
 * Tests two helpers. NavigationListSynchronizer updates bound lists with minimal change.
 * VideoApplicationPromptState holds a short-lived offer of channel, playlist and video candidates
 * built from the current YouTube page or target. Timed calls take a timestamp from the caller; an
 * offer shown at 1000 lasts until just before 6000.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Xunit;

namespace GalveRel.Client.Tests;

public sealed class NavigationAndApplicationTests
{
    /// <summary>
    /// ReuseUnchanged keeps the previous instance only when an incoming item with the same key
    /// equals it. A changed item, a blank key, or a new key takes the incoming instance.
    /// </summary>
    [Fact]
    public void ReuseUnchanged_KeepsUnchangedInstancesAndTakesChangedOrUnkeyedOnes()
    {
        YoutubeChannelItem C(string? id, string name) => new() { Id = id, Name = name };
        var same = C("a", "Alpha");
        var changedOld = C("b", "Beta");
        var previous = new[] { same, changedOld, C("", "Blank") };
        var incoming = new[] { C("a", "Alpha"), C("b", "Beta 2"), C("", "Blank"), C("c", "New") };

        var result = NavigationListSynchronizer.ReuseUnchanged(previous, incoming, c => c.Id);

        Assert.Same(same, result[0]);
        Assert.Equal(incoming.Skip(1), result.Skip(1)); // by reference
    }

    /// <summary>
    /// Apply must bring the target to the incoming order using only adds, moves and removes, never
    /// a Reset or Replace, and it must remove only the items absent from the incoming list. The
    /// cases cover reorder with a new item, filling an empty list, clearing, full reversal, and a
    /// duplicated entry.
    /// </summary>
    [Theory]
    [InlineData("a,b,c,d", "c,a,e")]
    [InlineData("", "a,b")]
    [InlineData("a,b", "")]
    [InlineData("a,b,c", "c,b,a")]
    [InlineData("a,b", "a,a,b")]
    public void Apply_MatchesIncomingOrderRemovingOnlyStaleItems(string start, string incoming)
    {
        string[] Split(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var target = new ObservableCollection<string>(Split(start));
        var removed = new List<object>();
        target.CollectionChanged += (_, e) =>
        {
            Assert.NotEqual(NotifyCollectionChangedAction.Reset, e.Action);
            Assert.NotEqual(NotifyCollectionChangedAction.Replace, e.Action);
            if (e.Action == NotifyCollectionChangedAction.Remove) removed.AddRange(e.OldItems!.Cast<object>());
        };

        NavigationListSynchronizer.Apply(target, Split(incoming));

        Assert.Equal(Split(incoming), target);
        // Except works on sets, so duplicating "a" expects no removal.
        Assert.Equal(Split(start).Except(Split(incoming)).Order(), removed.Cast<string>().Order());
    }

    private static readonly Guid Wl = Guid.Parse("00000000-0000-0000-0000-0000000000aa");
    private static readonly Guid Uuid = Guid.Parse("00000000-0000-0000-0000-0000000000bb");
    /// <summary>
    /// All candidates share one whitelist and client id; the title is appended to the URL so
    /// candidates of the same type stay distinct.
    /// </summary>
    private static VideoApplicationCandidate Candidate(string type, string title = "t") => new(Wl, Uuid, "https://e/", "https://u/" + title, title, type);

    /// <summary>
    /// Show keeps the first candidate of each type in the given order, and Pending prefers the
    /// video. Without a video, the first choice, here the playlist, becomes pending.
    /// </summary>
    [Fact]
    public void Show_KeepsFirstPerTypeAndPrefersVideo()
    {
        var state = new VideoApplicationPromptState();
        var channel = Candidate("channel", "first");
        var video = Candidate("video");
        state.Show([channel, Candidate("channel", "second"), video, Candidate("playlist")], 0);
        Assert.Equal(["channel", "video", "playlist"], state.Choices.Select(c => c.TargetType));
        Assert.Same(channel, state.Choices[0]);
        Assert.Same(video, state.Pending);

        state.Show([Candidate("playlist"), Candidate("channel")], 0);
        Assert.Equal("playlist", state.Pending?.TargetType);
    }

    /// <summary>
    /// With nothing shown, Expire returns false. An offer shown at 1000 survives at 5999; at 6000
    /// Expire returns true and clears both Pending and Choices.
    /// </summary>
    [Fact]
    public void Expire_ClearsOfferFiveSecondsAfterShow()
    {
        var state = new VideoApplicationPromptState();
        Assert.False(state.Expire(0));
        state.Show(Candidate("video"), 1000);
        Assert.False(state.Expire(5999));
        Assert.NotNull(state.Pending);
        Assert.True(state.Expire(6000));
        Assert.Null(state.Pending);
        Assert.Empty(state.Choices);
    }

    /// <summary>
    /// With no type, Take returns the pending video; with a type, it returns that choice, and a
    /// type not on offer gives null. At 6000 the offer has expired. In every case the offer is used
    /// up, so a second Take gives null.
    /// </summary>
    [Theory]
    [InlineData(5999, null, "video")]
    [InlineData(5999, "channel", "channel")]
    [InlineData(5999, "playlist", null)]
    [InlineData(6000, null, null)]
    public void Take_ReturnsChoiceOnceUnlessExpired(long now, string? type, string? expected)
    {
        var state = new VideoApplicationPromptState();
        state.Show([Candidate("channel"), Candidate("video")], 1000);
        Assert.Equal(expected, state.Take(now, type)?.TargetType);
        Assert.Null(state.Take(now, type));
        Assert.Null(state.Pending);
    }

    /// <summary>
    /// For a watch URL whose context matches, the channel candidate links to the escaped channel
    /// URL with a "Channel (id)" title. The playlist candidate links to the URL's list id with the
    /// given playlist title. The video candidate uses the page URL and the trimmed title.
    /// </summary>
    [Fact]
    public void ForVideo_OffersChannelPlaylistAndVideoInOrder()
    {
        var uri = new Uri("https://www.youtube.com/watch?v=AAAAAAAAAAA&list=PLgood");
        var context = new YoutubeVideoContext { VideoId = "AAAAAAAAAAA", ChannelId = "UC a", Title = "  Song  " };
        var playlist = new YoutubeTargetContext { TargetId = "PLgood", Title = "Mix list" };

        var result = VideoApplicationPromptState.ForVideo(Wl, Uuid, "https://e/", uri, context, "Page", playlist);

        Assert.Equal(
            [("channel", "https://www.youtube.com/channel/UC%20a", "Channel (UC a)"),
             ("playlist", "https://www.youtube.com/playlist?list=PLgood", "Mix list"),
             ("video", uri.AbsoluteUri, "Song")],
            result.Select(c => (c.TargetType, c.Url, c.Title)));
    }

    /// <summary>
    /// No candidates come back when the context names another video, the channel id is blank, or
    /// the URL is not a watch page. A list id containing "!" still yields two candidates, but no
    /// playlist.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/watch?v=AAAAAAAAAAA", "BBBBBBBBBBB", "UCa", 0)]
    [InlineData("https://www.youtube.com/watch?v=AAAAAAAAAAA", "AAAAAAAAAAA", " ", 0)]
    [InlineData("https://www.youtube.com/@kids", "AAAAAAAAAAA", "UCa", 0)]
    [InlineData("https://www.youtube.com/watch?v=AAAAAAAAAAA&list=PL!bad", "AAAAAAAAAAA", "UCa", 2)]
    public void ForVideo_MismatchedContextOrBadListLimitsCandidates(string url, string contextVideo, string channel, int expected)
    {
        var result = VideoApplicationPromptState.ForVideo(Wl, Uuid, "https://e/", new Uri(url),
            new YoutubeVideoContext { VideoId = contextVideo, ChannelId = channel }, null);
        Assert.Equal(expected, result.Count);
        Assert.DoesNotContain(result, c => c.TargetType == "playlist");
    }

    /// <summary>
    /// A playlist target yields a channel candidate when its channel id is known, plus the playlist
    /// itself. A channel target yields just itself, and a video target yields nothing. The
    /// candidate of the target's own type keeps the given URL and falls back to the target id as
    /// its title.
    /// </summary>
    [Theory]
    [InlineData("playlist", "UCa", "channel,playlist")]
    [InlineData("playlist", null, "playlist")]
    [InlineData("channel", "UCa", "channel")]
    [InlineData("video", "UCa", "")]
    public void ForTarget_OffersChannelAndPlaylistTargetsOnly(string type, string? channelId, string expectedTypes)
    {
        var target = new YoutubeTargetContext { TargetType = type, TargetId = "T1", Url = "https://www.youtube.com/x", ChannelId = channelId };
        var result = VideoApplicationPromptState.ForTarget(Wl, Uuid, "https://e/", target);
        Assert.Equal(expectedTypes, string.Join(',', result.Select(c => c.TargetType)));
        Assert.All(result.Where(c => c.TargetType == type), c => Assert.Equal(("https://www.youtube.com/x", "T1"), (c.Url, c.Title)));
    }

    /// <summary>
    /// Titles are capped at 512 UTF-16 units. An emoji at 510 fills units 510–511 and fits. At 511
    /// the pair would straddle the cap, so the cut falls before it, giving 511. At 700 the cut
    /// lands among plain letters.
    /// </summary>
    [Theory]
    [InlineData(510, 512)] // pair at 510..511 fits whole
    [InlineData(511, 511)] // pair would be split at 512: cut before it
    [InlineData(700, 512)]
    public void Title_TruncatesTo512WithoutSplittingSurrogatePair(int emojiAt, int expectedLength)
    {
        var title = new string('a', emojiAt) + "\U0001F600" + new string('b', 100);
        var result = VideoApplicationPromptState.Title(title, null, "id");
        Assert.Equal(expectedLength, result.Length);
        // The last unit must never be a lone high surrogate.
        Assert.False(char.IsHighSurrogate(result[^1]));
    }
}
