/*
 * Tests the static rules the client applies to YouTube addresses, whitelists, stored state, login
 * input and log text. One group reads video ids from every accepted address form, rewrites video
 * links to watch pages, and decides which pages a whitelist of channels, playlists and videos
 * allows. Another resolves settings in a fixed precedence from the whitelist, the signed-in user
 * and defaults. The rest cover decoding script results, matching and pruning the content cache,
 * validating the API endpoint and email, and masking secrets before logging.
 */
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Xunit;

namespace GalveRel.Client.Tests;

public sealed class ClientPolicyTests
{
    private const string Yt = "https://www.youtube.com/";
    /// <summary>
    /// A and B use 11-character ids, the length TryGetYoutubeVideoId accepts; the next theory shows
    /// a 10-character id is rejected.
    /// </summary>
    private const string A = Yt + "watch?v=AAAAAAAAAAA";
    private const string B = Yt + "watch?v=BBBBBBBBBBB";

    [Theory]
    [InlineData(A + "&t=5")]
    [InlineData("http://youtube.com/watch?v=AAAAAAAAAAA")]
    [InlineData("https://youtu.be/AAAAAAAAAAA?t=3")]
    [InlineData(Yt + "embed/AAAAAAAAAAA")]
    [InlineData(Yt + "shorts/AAAAAAAAAAA")]
    [InlineData(Yt + "live/AAAAAAAAAAA")]
    [InlineData(Yt + "v/AAAAAAAAAAA")]
    [InlineData("https://m.youtube.com/watch?v=AAAAAAAAAAA")]
    [InlineData("https://www.youtube-nocookie.com/embed/AAAAAAAAAAA")]
    public void TryGetYoutubeVideoId_ReadsEveryVideoAddressForm(string url)
    {
        // Every form yields the same id: the v query parameter, youtu.be paths, embed, shorts,
        // live and v paths, and the mobile and nocookie hosts, with extra parameters such as t
        // ignored.
        Assert.True(ClientPolicy.TryGetYoutubeVideoId(new Uri(url), out var id));
        Assert.Equal("AAAAAAAAAAA", id);
    }

    [Theory]
    [InlineData(Yt + "embed/videoseries?list=PL1")] // fails: "videoseries" is 11 characters
    [InlineData(Yt + "watch?v=AAAAAAAAAA")]
    [InlineData(Yt + "watch/extra?v=AAAAAAAAAAA")]
    [InlineData(Yt + "channel/UCxxxxxxxxx")]
    [InlineData("https://vimeo.com/watch?v=AAAAAAAAAAA")]
    [InlineData("https://evilyoutube.com/watch?v=AAAAAAAAAAA")]
    [InlineData("ftp://www.youtube.com/watch?v=AAAAAAAAAAA")]
    public void TryGetYoutubeVideoId_RejectsOtherAddresses(string url)
    {
        // Other cases are refused: a short id, an extra path segment after watch, a channel page,
        // other hosts, a host that merely ends in "youtube.com", and a non-HTTP scheme.
        Assert.False(ClientPolicy.TryGetYoutubeVideoId(new Uri(url), out _));
    }

    /// <summary>
    /// Video links become watch URLs that keep only the list parameter, with "%2D" unescaped to
    /// "-". An empty list is dropped, a nocookie embed becomes a plain watch URL, and non-YouTube
    /// addresses pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData("https://youtu.be/AAAAAAAAAAA?list=PL%2D1&t=3", A + "&list=PL-1")]
    [InlineData(A + "&list=", A)]
    [InlineData("https://www.youtube-nocookie.com/embed/AAAAAAAAAAA", A)]
    [InlineData("https://example.com/x?y=1", "https://example.com/x?y=1")]
    [InlineData(Yt + "embed/videoseries?list=UUabc&autoplay=1", Yt + "embed/videoseries?list=UUabc&autoplay=1")] // fails: same bug
    public void CreatePlaybackUri_PlaysVideosOnWatchPageWithTheirListAndLeavesOthers(string url, string expected)
    {
        Assert.Equal(expected, ClientPolicy.CreatePlaybackUri(new Uri(url)).AbsoluteUri);
    }

    private static readonly YoutubeChannelItem[] Channels = [new() { ChannelId = "UCkids", Url = Yt + "@kids" }];
    private static readonly PlaylistItem[] Playlists = [new() { Url = Yt + "playlist?list=PLok" }];
    private static readonly VideoItem[] Videos = [new() { Url = "https://youtu.be/AAAAAAAAAAA" }];

    [Theory]
    [InlineData(Yt + "channel/UCkids", false, true)]
    [InlineData(Yt + "@KIDS/", false, true)]
    [InlineData(Yt + "@kids/videos", false, false)]
    [InlineData(Yt + "@kids/videos", true, true)]
    [InlineData(Yt + "@kidsextra", true, false)]
    [InlineData("https://example.com/@kids", true, false)]
    [InlineData(Yt, true, false)]
    [InlineData(Yt + "playlist?list=PLok", false, true)]
    [InlineData("https://m.youtube.com/watch?v=AAAAAAAAAAA", false, true)]
    [InlineData(B + "&list=PLok", false, true)]
    [InlineData(B, true, false)]
    public void IsNavigationAllowed_AllowsWhitelistedChannelsPlaylistsAndVideos(string url, bool includeSubpages, bool expected)
    {
        // A channel page is allowed by id or by handle, regardless of case or a trailing slash.
        // Subpages such as /videos need includeSubpages. A longer handle, another host and the
        // bare home page are refused. Whitelisted playlists and videos are allowed on any host
        // form. The unlisted video B passes only when its list parameter names a whitelisted
        // playlist.
        Assert.Equal(expected, ClientPolicy.IsNavigationAllowed(new Uri(url), Channels, Playlists, Videos, includeSubpages));
    }

    [Theory]
    [InlineData(B, "CCCCCCCCCCC", "UCkids", false)]
    [InlineData(B, "BBBBBBBBBBB", null, false)]
    [InlineData(B, "BBBBBBBBBBB", "UCkids", true)]
    [InlineData(B, "BBBBBBBBBBB", "uckids", false)]
    [InlineData(B + "&list=PLok", "BBBBBBBBBBB", "UCother", true)]
    [InlineData(A, "AAAAAAAAAAA", "UCother", true)]
    [InlineData(B, "BBBBBBBBBBB", "UCother", false)]
    public void IsYoutubeVideoContextAllowed_NeedsMatchingContextAndAWhitelistedOwner(string url, string contextVideo, string? channel, bool expected)
    {
        var context = new YoutubeVideoContext { VideoId = contextVideo, ChannelId = channel };
        // The context's video id must equal the URL's. After that it is enough if the context's
        // channel exactly matches a whitelisted one ("uckids" fails), the URL carries a
        // whitelisted list, or the video itself is whitelisted. A null channel on an unlisted
        // video is refused.
        Assert.Equal(expected, ClientPolicy.IsYoutubeVideoContextAllowed(new Uri(url), context, Channels, Playlists, Videos));
    }

    [Fact]
    public void GetCachedYoutubeVideoContext_UsesFirstLoadedVideoWithChannel()
    {
        // The first item has the right video but no ChannelId, so the lookup passes over it and
        // returns the second item's channel and title, despite the mobile host and t parameter.
        VideoItem[] videos = [new() { Url = "https://youtu.be/AAAAAAAAAAA" }, new() { Url = A, ChannelId = "UCa", Title = "T" }];

        var context = ClientPolicy.GetCachedYoutubeVideoContext(new Uri("https://m.youtube.com/watch?v=AAAAAAAAAAA&t=1"), videos);

        Assert.Equal(("AAAAAAAAAAA", "UCa", "T"), (context?.VideoId, context?.ChannelId, context?.Title));
        // An unknown video and a non-video page both give null.
        Assert.Null(ClientPolicy.GetCachedYoutubeVideoContext(new Uri(B), videos));
        Assert.Null(ClientPolicy.GetCachedYoutubeVideoContext(new Uri(Yt + "@kids"), videos));
    }

    [Theory]
    [InlineData(false, false, false, false)]
    [InlineData(true, true, false, true)]
    [InlineData(true, false, true, true)]
    [InlineData(true, false, false, false)]
    public void IsAutoPlayEnabled_NeedsBoundWhitelistWithAutoplay(bool bound, bool enable, bool only, bool expected)
    {
        // Autoplay needs a whitelist, and then either EnableAutoPlay or IsAutoPlayOnly set on it.
        var state = new ClientState { Whitelist = bound ? new WhitelistInfo { EnableAutoPlay = enable, IsAutoPlayOnly = only } : null };
        Assert.Equal(expected, ClientPolicy.IsAutoPlayEnabled(state));
    }

    [Theory]
    [InlineData(null, null, false, true)]
    [InlineData(null, true, true, true)]
    [InlineData(null, false, false, false)]
    [InlineData(false, true, false, false)]
    [InlineData(true, false, true, true)]
    public void StateSwitches_WhitelistWinsThenAccountThenDefault(bool? whitelist, bool? user, bool onTop, bool allowList)
    {
        // A whitelist value wins over the user's, which wins over the default. Always-on-top falls
        // back to the supplied fallback, false here, while the allow list defaults to enabled when
        // neither is present.
        var state = new ClientState
        {
            Whitelist = whitelist is { } w ? new WhitelistInfo { IsAppAlwaysOnTop = w, IsPlayVideoOnlyFromList = w } : null,
            User = user is { } u ? new UserInfo { IsAppAlwaysOnTop = u, IsPlayVideoOnlyFromList = u } : null,
        };
        Assert.Equal(onTop, ClientPolicy.IsAlwaysOnTop(state, fallback: false));
        Assert.Equal(allowList, ClientPolicy.IsAllowListEnabled(state));
    }

    [Theory]
    [InlineData("\"playing\"", "playing", true)]
    [InlineData("\"paused\"", "paused", false)]
    [InlineData("42", null, false)]
    [InlineData("not json", null, false)]
    [InlineData("", null, false)]
    public void DecodeScriptResult_DecodesJsonStringsOnly(string json, string? expected, bool playing)
    {
        // Only a JSON string literal decodes, to its inner text; numbers, invalid JSON and empty
        // input give null. PlaybackIsPlaying is true only for "playing".
        var decoded = ClientPolicy.DecodeScriptResult(json);
        Assert.Equal(expected, decoded);
        Assert.Equal(playing, ClientPolicy.PlaybackIsPlaying(decoded));
    }

    private static readonly Guid Wl = Guid.NewGuid();

    [Theory]
    [InlineData(true, true, 1, 1, true)]
    [InlineData(true, true, null, null, true)]
    [InlineData(true, true, 1, null, false)]
    [InlineData(true, false, 1, 1, false)]
    [InlineData(false, true, null, null, false)]
    public void Matches_OnlyForSavedWhitelistAndUser(bool exists, bool sameWhitelist, int? cachedUser, int? user, bool expected)
    {
        // Builds a GUID from an int so that equal numbers give equal ids and null stays null.
        Guid? Id(int? n) => n is null ? null : new Guid(n.Value, 0, 0, new byte[8]);
        var cache = exists ? new ClientContentCache { WhitelistId = sameWhitelist ? Wl : Guid.NewGuid(), UserId = Id(cachedUser) } : null;
        // Matches needs an existing cache, the same whitelist id, and equal user ids, where two
        // nulls count as equal.
        Assert.Equal(expected, ClientContentCachePolicy.Matches(cache, Wl, Id(user)));
    }

    [Fact]
    public void RetainPlaylistVideos_KeepsOnlyUnchangedSources()
    {
        PlaylistItem P(string id, string url) => new() { Id = id, Url = url };
        var videos = new Dictionary<string, List<VideoItem>>(StringComparer.OrdinalIgnoreCase) { ["p1"] = [], ["p2"] = [], ["p3"] = [] };

        // p1 has the same URL in both lists, with its id compared regardless of case. p2's URL
        // differs and p3 is in one list only, so only p1's video list survives, as the same
        // instance.
        var retained = ClientContentCachePolicy.RetainPlaylistVideos([P("p1", "u1"), P("p2", "u2")], [P("P1", "u1"), P("p2", "new"), P("p3", "u3")], videos);

        Assert.Same(videos["p1"], Assert.Single(retained).Value);
        Assert.True(retained.ContainsKey("p1"));
    }

    [Theory]
    [InlineData(422, " ", "The sign-in details are incomplete.")]
    [InlineData(500, "ignored", "Sign-in failed (HTTP 500).")]
    public void MapServerFailure_FallsBackToGenericText(int status, string? serverMessage, string expected)
    {
        // A 422 with a blank server message gets fixed text, and a 500 ignores the server message
        // and reports the status code.
        Assert.Equal(expected, ClientLoginValidator.MapServerFailure(status, serverMessage));
    }

    private const string Invalid = "Enter a valid HTTP or HTTPS API address in Settings.";

    [Theory]
    [InlineData(" https://family.example/api ", false, null)]
    [InlineData("http://family.example", false, "The API address must use HTTPS. Allow insecure addresses in Settings to use HTTP.")]
    [InlineData("http://family.example", true, null)]
    [InlineData("http://localhost:5000", false, null)]
    [InlineData("http://[::1]:8080/", false, null)]
    [InlineData("ftp://family.example", true, Invalid)]
    [InlineData(null, true, Invalid)]
    public void ValidateEndpoint_RequiresHttpsExceptLoopbackOrAllowed(string? endpoint, bool allowInsecure, string? expected)
    {
        // The endpoint is trimmed. Plain HTTP needs allowInsecure unless the host is loopback,
        // such as localhost or [::1]. Other schemes and null give the invalid-address text even
        // with allowInsecure.
        Assert.Equal(expected, ClientLoginValidator.ValidateEndpoint(endpoint, allowInsecure));
    }

    [Theory]
    [InlineData(" Anna@Example.COM ", "anna@example.com")]
    [InlineData("anna@localhost", null)]
    [InlineData(null, null)]
    public void Normalize_AcceptsOnlyPlainEmailWithDottedDomain(string? email, string? expected)
    {
        // The email is trimmed and lowercased, and a domain without a dot or a null input gives
        // null.
        Assert.Equal(expected, ClientLoginValidator.Normalize(email));
    }

    [Fact]
    public void LogFormatting_KeepsSecretsOutOfTheLog()
    {
        // Values of token and clientUuid become "***", the fragment is dropped, other parameters
        // stay, and unparsable text gives a fixed placeholder. MaskEmail keeps only the first
        // local character. DescribeEndpoint keeps scheme, host and port, with the default 443
        // written out, and drops user info, path and query.
        Assert.Equal("https://h.example/p?a=1&token=***&clientUuid=***", DiagnosticLogFormatter.SafeUrl("https://h.example/p?a=1&token=abc&clientUuid=x#frag"));
        Assert.Equal("(invalid url)", DiagnosticLogFormatter.SafeUrl("nope"));
        Assert.Equal("a***@example.com", AppLogger.MaskEmail("anna@example.com"));
        Assert.Equal("https://h.example:443", AppLogger.DescribeEndpoint("https://u:p@h.example/api?key=1"));
        // Fails: documented "without user info", but GetLeftPart(UriPartial.Path) keeps it.
        Assert.Equal("https://h.example/p", DiagnosticLogFormatter.SafeUrl("https://user:pw@h.example/p"));
    }
}
