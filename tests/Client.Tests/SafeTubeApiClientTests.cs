/*
 * Tests the HTTP client for the family server by sending every request through an in-memory
 * handler that records it and answers from a scripted callback. Each test builds a client through
 * Create with a fixed endpoint, an optional bearer token and an optional client id, then scripts
 * the replies. It then checks the mapped result, the thrown message or the recorded URLs, headers
 * and bodies. The tests cover login mapping and refusal messages, a single retry on transient
 * failure, omitted headers, path escaping and query flags, mapping failed statuses to messages,
 * null on 404, and endpoint validation.
 */
using System.Net;
using System.Text;
using GalveRel.Client.Services;
using Xunit;

namespace GalveRel.Client.Tests;

public sealed class SafeTubeApiClientTests
{
    /// <summary>
    /// Fixed ids let expected header values and URLs be written literally; UserId and FamilyId are
    /// the defaults LoginJson writes into a login reply.
    /// </summary>
    private static readonly Guid Uuid = Guid.Parse("11111111-2222-3333-4444-555555555555");
    private static readonly Guid UserId = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");
    private static readonly Guid FamilyId = Guid.Parse("bbbbbbbb-0000-0000-0000-000000000002");

    /// <summary>
    /// The callback also receives the 1-based count of requests so far, so a test can fail attempt
    /// 1 and succeed on attempt 2.
    /// </summary>
    private sealed class FakeHandler(Func<HttpRequestMessage, int, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];
        public List<string?> Bodies { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            // Bodies stays index-aligned with Requests; a request without content records null.
            Bodies.Add(request.Content?.ReadAsStringAsync(cancellationToken).Result);
            // Count is read after the Add, so the first call sees 1.
            return Task.FromResult(respond(request, Requests.Count));
        }
    }

    /// <summary>
    /// Every reply carries a UTF-8 JSON content type, even when the body is empty as in the 401 and
    /// 404 cases.
    /// </summary>
    private static HttpResponseMessage Reply(HttpStatusCode status, string body = "") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// With a double-dollar raw string, single braces are literal JSON and double braces
    /// interpolate; extra is spliced in before the closing brace, so it must begin with a comma.
    /// </summary>
    private static string LoginJson(string token = "tok", Guid? userId = null, Guid? familyId = null, string extra = "") =>
        $$"""{"token":"{{token}}","userId":"{{userId ?? UserId}}","familyId":"{{familyId ?? FamilyId}}"{{extra}}}""";

    /// <summary>
    /// token defaults to "secret", which yields "Bearer secret"; passing uuid false gives the
    /// client a null id.
    /// </summary>
    private static (SafeTubeApiClient Client, FakeHandler Handler) Create(Func<HttpRequestMessage, int, HttpResponseMessage> respond,
        string? token = "secret", bool uuid = true)
    {
        var handler = new FakeHandler(respond);
        return (new SafeTubeApiClient("https://family.example/base", token, uuid ? Uuid : null, handler), handler);
    }

    [Fact]
    public async Task LoginAsync_Success_MapsResponseAndPostsWithClientHeaders()
    {
        // The extra fields set all four user flags true, so one assertion checks every flag
        // mapping.
        var (client, handler) = Create((_, _) => Reply(HttpStatusCode.OK, LoginJson(extra:
            ""","familyName":"Home","userName":"kid","firstName":"Ann","role":"child","isAdminUser":true,"enableAutoPlay":true,"isAppAlwaysOnTop":true,"isPlayVideoOnlyFromList":true""")));

        var result = await client.LoginAsync("ann@example.com", "pw");

        Assert.Equal(("tok", FamilyId, "Home"), (result.Token, result.Family.Id, result.Family.Name));
        var user = result.User;
        // Email is expected to match the login argument, since the reply holds no email field.
        Assert.Equal((UserId, "kid", "Ann", "ann@example.com", "child"), (user.Id, user.Name, user.FirstName, user.Email, user.Role));
        Assert.True(user.IsAdmin && user.EnableAutoPlay && user.IsAppAlwaysOnTop && user.IsPlayVideoOnlyFromList);
        Assert.True(user.IsActive); // absent isActive counts as active
        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        // The base path "/base" is kept and the API path is appended after it.
        Assert.Equal("https://family.example/base/api/client/login", request.RequestUri!.AbsoluteUri);
        Assert.Contains("\"email\":\"ann@example.com\"", handler.Bodies[0]);
        Assert.Equal("11111111-2222-3333-4444-555555555555", Assert.Single(request.Headers.GetValues("X-Client-UUID")));
        Assert.Equal("Bearer secret", request.Headers.Authorization?.ToString());
    }

    /// <summary>
    /// The two 422 rows show that a JSON message field is shown as is, while an unparsable body
    /// falls back to a fixed text.
    /// </summary>
    [Theory]
    [InlineData(401, "", "The email address or password is incorrect.")]
    [InlineData(403, "", "This account is disabled. Contact the family administrator.")]
    [InlineData(422, """{"message":"Password is required"}""", "Password is required")]
    [InlineData(422, "not json", "The sign-in details are incomplete.")]
    public async Task LoginAsync_RefusedStatus_ShowsMappedMessage(int status, string body, string expected)
    {
        var (client, _) = Create((_, _) => Reply((HttpStatusCode)status, body));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync("a@b.example", "pw"));
        Assert.Equal(expected, error.Message);
    }

    /// <summary>
    /// Each row breaks one login rule: a whitespace token, Guid.Empty as user id, Guid.Empty as
    /// family id, or an explicit isActive false. Only one word of the message is checked.
    /// </summary>
    [Theory]
    [InlineData(" ", null, null, "", "incomplete")]
    [InlineData("tok", "00000000-0000-0000-0000-000000000000", null, "", "incomplete")]
    [InlineData("tok", null, "00000000-0000-0000-0000-000000000000", "", "incomplete")]
    [InlineData("tok", null, null, ",\"isActive\":false", "disabled")]
    public async Task LoginAsync_IncompleteOrDisabledAccount_IsRejected(string token, string? userId, string? familyId, string extra, string expectedWord)
    {
        // A null id string keeps LoginJson's default id.
        var body = LoginJson(token, userId is null ? null : Guid.Parse(userId), familyId is null ? null : Guid.Parse(familyId), extra);
        var (client, _) = Create((_, _) => Reply(HttpStatusCode.OK, body));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync("a@b.example", "pw"));
        Assert.Contains(expectedWord, error.Message);
    }

    /// <summary>
    /// A TaskCanceledException counts as transient here because the caller's token stays
    /// uncancelled.
    /// </summary>
    [Theory]
    [InlineData(false)] // connection failure
    [InlineData(true)]  // HttpClient timeout: cancellation the caller did not ask for
    public async Task LoginAsync_TransientFailure_RetriesOnce(bool timeout)
    {
        // Attempt 1 throws and attempt 2 succeeds; exactly two recorded requests shows one retry.
        var (client, handler) = Create((_, attempt) => attempt == 1
            ? throw (timeout ? new TaskCanceledException("timeout") : new HttpRequestException("down"))
            : Reply(HttpStatusCode.OK, LoginJson()));

        var result = await client.LoginAsync("a@b.example", "pw");

        Assert.Equal("tok", result.Token);
        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task LoginAsync_SecondFailure_Propagates()
    {
        // Every attempt fails; two requests show the retry limit is one, and the second
        // HttpRequestException reaches the caller as that type.
        var (client, handler) = Create((_, _) => throw new HttpRequestException("down"));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.LoginAsync("a@b.example", "pw"));
        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task LoginAsync_CallerCancellation_DoesNotRetry()
    {
        using var cts = new CancellationTokenSource();
        // The handler cancels the caller's token before throwing, which separates this case from a
        // timeout and must prevent any retry.
        var (client, handler) = Create((_, _) => { cts.Cancel(); throw new TaskCanceledException(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.LoginAsync("a@b.example", "pw", cts.Token));
        Assert.Single(handler.Requests);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    public async Task Requests_WithBlankTokenOrNoUuid_OmitThoseHeaders(string? token)
    {
        // A whitespace-only token is treated like no token; uuid false removes the client id
        // header too.
        var (client, handler) = Create((_, _) => Reply(HttpStatusCode.OK, "[]"), token, uuid: false);
        await client.GetWhitelistsAsync();
        var request = Assert.Single(handler.Requests);
        Assert.Null(request.Headers.Authorization);
        Assert.False(request.Headers.Contains("X-Client-UUID"));
    }

    /// <summary>
    /// Flags follow deviceOnly in a fixed order, refresh before fetchYoutube.
    /// </summary>
    [Theory]
    [InlineData(false, false, "")]
    [InlineData(true, false, "&refresh=true")]
    [InlineData(false, true, "&fetchYoutube=true")]
    [InlineData(true, true, "&refresh=true&fetchYoutube=true")]
    public async Task GetPlaylistVideosAsync_BuildsEscapedPathAndFlagsAndSendsRequestId(bool refresh, bool fetchYoutube, string flags)
    {
        var whitelist = Guid.NewGuid();
        var (client, handler) = Create((_, _) => Reply(HttpStatusCode.OK, """[{"id":"v1","orderId":3}]"""));

        // The id "PL a/b" checks path-segment escaping: the space becomes %20 and the slash %2F,
        // so it does not split the path.
        var videos = await client.GetPlaylistVideosAsync("PL a/b", whitelist, null, default, refresh, fetchYoutube, "req-7");

        Assert.Equal(3, Assert.Single(videos).OrderId);
        var request = Assert.Single(handler.Requests);
        Assert.Equal($"https://family.example/base/api/client/playlists/PL%20a%2Fb/videos?whitelistId={whitelist}&deviceOnly=true{flags}",
            request.RequestUri!.AbsoluteUri);
        Assert.Equal("req-7", Assert.Single(request.Headers.GetValues("X-Request-ID")));
    }

    /// <summary>
    /// A 503 with a JSON message shows that message, while a 500 ignores the body and uses the
    /// generic text with the code. In every row, Data["httpStatus"] holds the integer status.
    /// </summary>
    [Theory]
    [InlineData(503, """{"message":"Server maintenance until 18:00"}""", "Server maintenance until 18:00")]
    [InlineData(503, "not json", "Could not load channels (HTTP 503)")]
    [InlineData(500, """{"message":"ignored for 500"}""", "Could not load channels (HTTP 500)")]
    public async Task FailedStatus_MapsToMessageAndHttpStatusData(int status, string body, string expected)
    {
        var (client, _) = Create((_, _) => Reply((HttpStatusCode)status, body));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetChannelsAsync(Guid.NewGuid(), null));
        Assert.Equal(expected, error.Message);
        Assert.Equal(status, error.Data["httpStatus"]);
    }

    [Fact]
    public async Task NotFound_YieldsNullForWhitelistAndVersion()
    {
        // Both calls get 404 and return null instead of throwing; Requests[0] is the whitelist
        // call, which carries the client id in its query.
        var (client, handler) = Create((_, _) => Reply(HttpStatusCode.NotFound));
        Assert.Null(await client.ResolveWhitelistAsync(Uuid));
        Assert.Null(await client.GetVersionAsync());
        Assert.EndsWith($"api/client/whitelist?clientUuid={Uuid}", handler.Requests[0].RequestUri!.AbsoluteUri);
    }

    /// <summary>
    /// Unparsable, non-HTTP and relative strings all throw ArgumentException naming endpointUrl.
    /// </summary>
    [Theory]
    [InlineData("not a url")]
    [InlineData("ftp://family.example/")]
    [InlineData("/api/")]
    public void Constructor_RejectsNonHttpEndpoint(string endpoint)
    {
        var error = Assert.Throws<ArgumentException>(() => new SafeTubeApiClient(endpoint, null, null, new FakeHandler((_, _) => Reply(HttpStatusCode.OK))));
        Assert.Equal("endpointUrl", error.ParamName);
    }
}
