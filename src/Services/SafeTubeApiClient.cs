/*
 * Wraps a single HttpClient bound to a server base address and calls the client endpoints for
 * sign-in, whitelists, channels, playlists, video applications, playback counts and version
 * checks. The constructor validates the address and sets default headers once, so the client UUID
 * and bearer token go out on every request. Most GETs pass through SendGetAsync, which adds a
 * request id and logs the start, the response and any failure. POSTs pass through PostJsonAsync.
 * Each response then goes through EnsureSuccessAsync, which turns a non-success status into an
 * InvalidOperationException, before the body is deserialized. Sign-in alone retries once on
 * transient failures.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

public sealed class SafeTubeApiClient : IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose; the headers set in the constructor apply to
    /// every call made through it.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Case-insensitive matching lets camelCase server fields fill PascalCase properties; the same
    /// options serialize POST bodies, whose keys keep the anonymous objects' member names, such as
    /// whitelistId.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Passing a null handler makes the HttpClient use its default handler.
    /// </summary>
    public SafeTubeApiClient(string endpointUrl, string? token = null, Guid? clientUuid = null)
        : this(endpointUrl, token, clientUuid, null)
    {
    }

    /// <summary>
    /// An HttpClient built from a handler disposes that handler with itself, so the handler passed
    /// in belongs to this instance.
    /// </summary>
    internal SafeTubeApiClient(string endpointUrl, string? token, Guid? clientUuid, HttpMessageHandler? handler)
    {
        // Relative addresses and other schemes, for example ftp, fail here before any HttpClient
        // exists.
        if (!Uri.TryCreate(endpointUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("The API address must be a valid HTTP or HTTPS URL.", nameof(endpointUrl));
        }
        var baseUrl = endpointUrl.EndsWith('/') ? endpointUrl : endpointUrl + "/";
        _httpClient = handler is null ? new HttpClient() : new HttpClient(handler);
        _httpClient.BaseAddress = new Uri(baseUrl);
        // A timeout surfaces as TaskCanceledException, which IsTransient treats as retryable when
        // the caller's token was not cancelled.
        _httpClient.Timeout = TimeSpan.FromSeconds(45);
        if (clientUuid.HasValue)
        {
            // Format "D" writes the 36-character hyphenated form.
            _httpClient.DefaultRequestHeaders.Add("X-Client-UUID", clientUuid.Value.ToString("D"));
        }
        // A null or whitespace token adds no Authorization header, so calls go out
        // unauthenticated.
        if (!string.IsNullOrWhiteSpace(token))
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    /// <summary>
    /// IsActive is nullable so a missing field stays distinct from an explicit false.
    /// </summary>
    private sealed class LoginResponse
    {
        public string? Token { get; set; }
        public Guid FamilyId { get; set; }
        public string? FamilyName { get; set; }
        public Guid UserId { get; set; }
        public string? UserName { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Role { get; set; }
        public bool IsAppAlwaysOnTop { get; set; }
        public bool IsPlayVideoOnlyFromList { get; set; }
        public bool IsAdminUser { get; set; }
        public bool EnableAutoPlay { get; set; }
        public bool? IsActive { get; set; }
        public DateTimeOffset? LastLoginAt { get; set; }
    }

    /// <summary>
    /// Sends the credentials with one possible retry, maps the 401, 403 and 422 statuses to user
    /// messages, then validates the account data before building the result.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        using var response = await SendLoginWithRetryAsync(email, password, cancellationToken);
        // A 401 or 403 is mapped without reading the body; only a 422 carries a server message
        // that is passed on.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new InvalidOperationException(ClientLoginValidator.MapServerFailure(401, null));
        }
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException(ClientLoginValidator.MapServerFailure(403, null));
        }
        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var message = TryReadServerMessage(content);
            throw new InvalidOperationException(ClientLoginValidator.MapServerFailure(422, message));
        }
        // Any other failure ends here, for example a 500 becomes "Sign-in failed (HTTP 500)".
        await EnsureSuccessAsync(response, "Sign-in failed");
        var result = await response.Content.ReadFromJsonAsync<LoginResponse>(_jsonOptions, cancellationToken);
        // A missing token or an empty user or family id counts as an unusable reply, even when the
        // status is a success.
        if (result is null || string.IsNullOrWhiteSpace(result.Token) || result.UserId == Guid.Empty || result.FamilyId == Guid.Empty)
        {
            throw new InvalidOperationException("The server returned incomplete account or family information. Contact an administrator.");
        }
        if (!ClientLoginValidator.IsAccountAllowed(result.IsActive))
        {
            throw new InvalidOperationException("This account is disabled. Contact the family administrator.");
        }
        // Email comes from the caller's input rather than the server, and a missing IsActive is
        // treated as active.
        return new LoginResult
        {
            Token = result.Token,
            Family = new FamilyInfo { Id = result.FamilyId, Name = result.FamilyName },
            User = new UserInfo
            {
                Id = result.UserId,
                Name = result.UserName,
                FirstName = result.FirstName,
                LastName = result.LastName,
                Email = email,
                Role = result.Role,
                IsAdmin = result.IsAdminUser,
                IsActive = result.IsActive ?? true,
                EnableAutoPlay = result.EnableAutoPlay,
                IsAppAlwaysOnTop = result.IsAppAlwaysOnTop,
                IsPlayVideoOnlyFromList = result.IsPlayVideoOnlyFromList,
                LastLoginAt = result.LastLoginAt
            }
        };
    }

    /// <summary>
    /// The call takes no cancellation token, and a null JSON body yields an empty page.
    /// </summary>
    public async Task<VideoApplicationPage> GetVideoApplicationsAsync(Guid whitelistId, Guid clientUuid, int page = 1)
    {
        using var response = await SendGetAsync($"api/client/video-applications?whitelistId={whitelistId}&clientUuid={clientUuid}&page={page}");
        await EnsureSuccessAsync(response, "Could not load applications");
        return await response.Content.ReadFromJsonAsync<VideoApplicationPage>(_jsonOptions) ?? new();
    }

    /// <summary>
    /// The request id is only written to the log events, because PostJsonAsync sends no
    /// X-Request-ID header; the call uses CancellationToken.None.
    /// </summary>
    public async Task<VideoApplicationItem> ApplyVideoAsync(Guid whitelistId, Guid clientUuid, string url, string? title, string targetType = "video")
    {
        var requestId = Guid.NewGuid().ToString("N");
        var timer = Stopwatch.StartNew();
        await AppLogger.WriteEventAsync("api.request_started", ("requestId", requestId), ("method", "POST"), ("target", "api/client/video-applications"), ("targetType", targetType));
        try
        {
            using var response = await PostJsonAsync("api/client/video-applications", new { whitelistId, clientUuid, url, title, targetType }, CancellationToken.None);
            await AppLogger.WriteEventAsync("api.response", ("requestId", requestId), ("method", "POST"), ("target", "api/client/video-applications"), ("httpStatus", ((int)response.StatusCode).ToString()), ("elapsedMs", timer.ElapsedMilliseconds.ToString()));
            // The response is logged before the status check, so failed statuses are recorded with
            // their code; the exception thrown here is logged again by the catch below.
            await EnsureSuccessAsync(response, "Could not submit the whitelist application");
            return await response.Content.ReadFromJsonAsync<VideoApplicationItem>(_jsonOptions)
                ?? throw new InvalidOperationException("The server returned no application record");
        }
        catch (Exception ex)
        {
            // Catches failures from the send, the status check and deserialization alike, logs the
            // elapsed time, and rethrows with the original stack.
            await AppLogger.WriteExceptionAsync("api.request_failed", ex, ("requestId", requestId), ("method", "POST"), ("target", "api/client/video-applications"), ("elapsedMs", timer.ElapsedMilliseconds.ToString()));
            throw;
        }
    }

    public async Task<YoutubeTargetContext> GetWhitelistTargetAsync(Guid whitelistId, string url, string type)
    {
        // Calls the HttpClient directly, so no X-Request-ID header and no request logging. The URL
        // is escaped because it contains characters such as ":" and "?".
        using var response = await _httpClient.GetAsync($"api/client/whitelist-target?whitelistId={whitelistId}&type={type}&url={Uri.EscapeDataString(url)}");
        await EnsureSuccessAsync(response, "Could not fetch channel or playlist information");
        return await response.Content.ReadFromJsonAsync<YoutubeTargetContext>(_jsonOptions) ?? throw new InvalidOperationException("No content information was returned");
    }

    public async Task<ClientVersionInfo?> GetVersionAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("api/client/version", cancellationToken);
        // A 404 is reported as "no version information" through a null result, not as an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, "Could not check the client version");
        return await response.Content.ReadFromJsonAsync<ClientVersionInfo>(_jsonOptions, cancellationToken);
    }

    /// <summary>
    /// A supplied requestId is forwarded to SendGetAsync, so the caller's log entries share it with
    /// this request.
    /// </summary>
    public async Task<YoutubeVideoContext> GetYoutubeVideoContextAsync(string videoId, string? playlistId, Guid whitelistId, string? requestId = null)
    {
        var url = $"api/client/youtube-video-context?whitelistId={whitelistId}&videoId={Uri.EscapeDataString(videoId)}";
        // The playlist parameter is appended only when it has a non-blank value.
        if (!string.IsNullOrWhiteSpace(playlistId))
        {
            url += "&playlistId=" + Uri.EscapeDataString(playlistId);
        }
        using var response = await SendGetAsync(url, requestId: requestId);
        await EnsureSuccessAsync(response, "Could not verify the YouTube video channel and playlist");
        return await response.Content.ReadFromJsonAsync<YoutubeVideoContext>(_jsonOptions)
            ?? throw new InvalidOperationException("YouTube returned no video information. The page was not opened.");
    }

    public async Task<WhitelistInfo?> ResolveWhitelistAsync(Guid clientUuid)
    {
        var query = $"clientUuid={clientUuid}";
        using var response = await SendGetAsync($"api/client/whitelist?{query}");
        // A 404 means no whitelist was found for this UUID and returns null; other failures throw.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, "Could not synchronize client settings. Check the client binding API deployment.");
        return await response.Content.ReadFromJsonAsync<WhitelistInfo>(_jsonOptions);
    }

    public async Task<IReadOnlyList<WhitelistInfo>> GetWhitelistsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("api/client/whitelists", cancellationToken);
        await EnsureSuccessAsync(response, "Could not load whitelists");
        // A null JSON body becomes an empty list.
        return await response.Content.ReadFromJsonAsync<List<WhitelistInfo>>(_jsonOptions, cancellationToken) ?? [];
    }

    public async Task<WhitelistInfo> CreateWhitelistAsync(string name, CancellationToken cancellationToken = default)
    {
        using var response = await PostJsonAsync("api/client/whitelists", new { name }, cancellationToken);
        await EnsureSuccessAsync(response, "Could not create the whitelist");
        return await response.Content.ReadFromJsonAsync<WhitelistInfo>(_jsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("The server returned no whitelist information.");
    }

    public async Task<IReadOnlyList<YoutubeChannelItem>> GetChannelsAsync(Guid whitelistId, Guid? userId, CancellationToken cancellationToken = default)
    {
        // deviceOnly=true is fixed on every channel, playlist and playlist-video query.
        var url = $"api/client/youtube-channels?whitelistId={whitelistId}&deviceOnly=true";
        return await GetListAsync<YoutubeChannelItem>(url, "Could not load channels", cancellationToken);
    }

    public async Task<IReadOnlyList<PlaylistItem>> GetPlaylistsAsync(Guid whitelistId, Guid? userId, CancellationToken cancellationToken = default)
    {
        var url = $"api/client/playlists?whitelistId={whitelistId}&deviceOnly=true";
        return await GetListAsync<PlaylistItem>(url, "Could not load playlists", cancellationToken);
    }

    public async Task<IReadOnlyList<VideoItem>> GetPlaylistVideosAsync(string playlistId, Guid whitelistId, Guid? userId, CancellationToken cancellationToken = default, bool forceRefresh = false, bool fetchYoutube = false, string? requestId = null)
    {
        var url = $"api/client/playlists/{Uri.EscapeDataString(playlistId)}/videos?whitelistId={whitelistId}&deviceOnly=true";
        // Each optional flag adds its query parameter only when it is true.
        if (forceRefresh)
            url += "&refresh=true";
        if (fetchYoutube)
            url += "&fetchYoutube=true";
        return await GetListAsync<VideoItem>(url, "Could not load playlist videos", cancellationToken, requestId);
    }

    public async Task RecordPlaybackAsync(string videoId, Guid whitelistId, Guid? userId, CancellationToken cancellationToken = default)
    {
        var url = $"api/client/videos/{Uri.EscapeDataString(videoId)}/played";
        // userId is sent even when null, and is then serialized as JSON null.
        using var response = await PostJsonAsync(url, new { whitelistId, userId }, cancellationToken);
        await EnsureSuccessAsync(response, "Could not record the playback count");
    }

    /// <summary>
    /// Makes at most two attempts and retries only on exceptions; an error status is returned as a
    /// response on the first attempt. A transient failure on attempt 1 is logged, waits a second
    /// and tries again. Any exception on attempt 2, or a non-transient one on attempt 1, falls to
    /// the second catch and is rethrown.
    /// </summary>
    private async Task<HttpResponseMessage> SendLoginWithRetryAsync(string email, string password, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            var timer = Stopwatch.StartNew();
            // Only the attempt number and a described endpoint are logged; the credentials are
            // not.
            await AppLogger.WriteAsync("api.login.request", $"attempt={attempt} endpoint={AppLogger.DescribeEndpoint(_httpClient.BaseAddress?.ToString())}");
            try
            {
                var response = await PostJsonAsync("api/client/login", new { email, password }, cancellationToken);
                await AppLogger.WriteAsync("api.login.response", $"attempt={attempt} status={(int)response.StatusCode} elapsedMs={timer.ElapsedMilliseconds}");
                return response;
            }
            catch (Exception exception) when (attempt < 2 && IsTransient(exception, cancellationToken))
            {
                await AppLogger.WriteExceptionAsync("api.login.retry", exception, ("attempt", attempt.ToString()), ("elapsedMs", timer.ElapsedMilliseconds.ToString()));
                // Give connection-pool, DNS and local network restoration one short chance.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
            catch (Exception exception)
            {
                await AppLogger.WriteExceptionAsync("api.login.request_failed", exception, ("attempt", attempt.ToString()), ("elapsedMs", timer.ElapsedMilliseconds.ToString()));
                throw;
            }
        }
    }

    /// <summary>
    /// HttpRequestException covers connection and DNS failures. A TaskCanceledException counts only
    /// if the caller did not cancel, which in practice means the HttpClient timeout fired.
    /// </summary>
    private static bool IsTransient(Exception exception, CancellationToken cancellationToken)
    {
        return exception is HttpRequestException || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested);
    }

    /// <summary>
    /// The request content is disposed once the send completes; the returned response must be
    /// disposed by the caller.
    /// </summary>
    private async Task<HttpResponseMessage> PostJsonAsync<T>(string url, T value, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(value, _jsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        return await _httpClient.PostAsync(url, content, cancellationToken);
    }

    /// <summary>
    /// Shared by the list calls: sends through SendGetAsync, checks the status and turns a null
    /// body into an empty list.
    /// </summary>
    private async Task<IReadOnlyList<T>> GetListAsync<T>(string url, string errorMessage, CancellationToken cancellationToken, string? requestId = null)
    {
        using var response = await SendGetAsync(url, cancellationToken, requestId);
        await EnsureSuccessAsync(response, errorMessage);
        return await response.Content.ReadFromJsonAsync<List<T>>(_jsonOptions, cancellationToken) ?? [];
    }

    private static string UserQuery(Guid? userId) => userId is { } id && id != Guid.Empty ? "&userId=" + id : string.Empty;

    /// <summary>
    /// Reads the body only on failure. A 503 whose JSON has a non-blank "message" shows that text
    /// as it is; every other case becomes the caller's message plus the status, for example "Could
    /// not load whitelists (HTTP 404)". The response is left for the caller to dispose.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string message)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        var content = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            var serverMessage = TryReadServerMessage(content);
            if (!string.IsNullOrWhiteSpace(serverMessage))
            {
                throw ApiFailure(serverMessage, response);
            }
        }

        throw ApiFailure($"{message} (HTTP {(int)response.StatusCode})", response);
    }

    /// <summary>
    /// The numeric status in Data["httpStatus"] lets callers branch on it without parsing the
    /// message text.
    /// </summary>
    private static Exception ApiFailure(string message, HttpResponseMessage response)
        => new InvalidOperationException(message) { Data = { ["httpStatus"] = (int)response.StatusCode } };

    /// <summary>
    /// Generates a request id when none is given, sends it as X-Request-ID, and tags the log events
    /// with it. The response is returned undisposed to the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendGetAsync(string url, CancellationToken cancellationToken = default, string? requestId = null)
    {
        requestId ??= Guid.NewGuid().ToString("N");
        // BaseAddress is always set by the constructor, so the null-forgiving operator holds; the
        // full URL is passed through SafeUrl before it is logged.
        var target = DiagnosticLogFormatter.SafeUrl(new Uri(_httpClient.BaseAddress!, url).AbsoluteUri);
        var timer = Stopwatch.StartNew();
        await AppLogger.WriteEventAsync("api.request_started", ("requestId", requestId), ("method", "GET"), ("target", target));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("X-Request-ID", requestId);
            var response = await _httpClient.SendAsync(request, cancellationToken);
            await AppLogger.WriteEventAsync("api.response", ("requestId", requestId), ("target", target), ("httpStatus", ((int)response.StatusCode).ToString()), ("elapsedMs", timer.ElapsedMilliseconds.ToString()));
            return response;
        }
        catch (Exception ex)
        {
            await AppLogger.WriteExceptionAsync("api.request_failed", ex, ("requestId", requestId), ("target", target), ("elapsedMs", timer.ElapsedMilliseconds.ToString()));
            throw;
        }
    }

    /// <summary>
    /// Returns an empty string when the text is not valid JSON (an empty body included), has no
    /// "message" property, or holds a null message.
    /// </summary>
    private static string TryReadServerMessage(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("message", out var message) ? message.GetString() ?? string.Empty : string.Empty;
        }
        catch (JsonException jsonException)
        {
            // The log write is discarded rather than awaited because this method is synchronous.
            _ = AppLogger.WriteExceptionAsync("api.error_message_parse_failed", jsonException);
            return string.Empty;
        }
    }

    /// <summary>
    /// Disposing the HttpClient also disposes any handler passed to the internal constructor.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}
