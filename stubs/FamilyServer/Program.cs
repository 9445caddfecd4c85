// Stand-in for the family server (web admin + client API), for running the client against on a
// developer machine. It is NOT the real server: it serves only the client API endpoints the
// client calls, keeps everything in memory, and has no real security.
//
// Everything it answers is computed from data.json next to this file, which is read once at
// start. Changes made while it runs (sign-ins, new whitelists, plays, applications) are kept in
// memory only and are lost when it stops. Edit data.json and restart to change the data.
//
// Start: dotnet run --project stubs/FamilyServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;

const int ApplicationsPageSize = 10;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

// dotnet run --project makes the project folder the content root, so this is the data.json beside Program.cs.
var dataPath = Path.Combine(builder.Environment.ContentRootPath, "data.json");
var data = JsonSerializer.Deserialize<FamilyData>(File.ReadAllText(dataPath), JsonSerializerOptions.Web)
    ?? throw new InvalidOperationException($"{dataPath} holds no data.");
app.Logger.LogInformation("Loaded {Path}: {Accounts} accounts, {Whitelists} whitelists, {Videos} videos.",
    dataPath, data.Accounts.Count, data.Whitelists.Count, data.Videos.Count);

// Tokens issued by login, and play counts per video; both live only as long as the process.
var tokens = new ConcurrentDictionary<string, Account>();
var playCounts = new ConcurrentDictionary<string, int>();
// Guards the lists that requests add to (whitelists and video applications).
var gate = new object();

app.MapPost("/api/client/login", (LoginRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
    {
        return Results.UnprocessableEntity(new { message = "Email and password are both required." });
    }
    var account = data.Accounts.FirstOrDefault(a => string.Equals(a.Email, request.Email.Trim(), StringComparison.OrdinalIgnoreCase));
    if (account is null || account.Password != request.Password)
    {
        return Results.Unauthorized();
    }
    if (!account.IsActive)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = account;
    account.LastLoginAt = DateTimeOffset.UtcNow;
    return Results.Ok(new
    {
        token,
        familyId = data.Family.Id,
        familyName = data.Family.Name,
        userId = account.Id,
        userName = account.UserName,
        firstName = account.FirstName,
        lastName = account.LastName,
        role = account.Role,
        isAppAlwaysOnTop = account.IsAppAlwaysOnTop,
        isPlayVideoOnlyFromList = account.IsPlayVideoOnlyFromList,
        isAdminUser = account.IsAdmin,
        enableAutoPlay = account.EnableAutoPlay,
        isActive = account.IsActive,
        lastLoginAt = account.LastLoginAt
    });
});

app.MapGet("/api/client/whitelists", (HttpRequest request) =>
{
    if (SignedInAccount(request) is null)
    {
        return Results.Unauthorized();
    }
    lock (gate)
    {
        return Results.Ok(data.Whitelists.Where(w => w.FamilyId == data.Family.Id).ToList());
    }
});

app.MapPost("/api/client/whitelists", (HttpRequest request, CreateWhitelistRequest body) =>
{
    if (SignedInAccount(request) is null)
    {
        return Results.Unauthorized();
    }
    if (string.IsNullOrWhiteSpace(body.Name))
    {
        return Results.UnprocessableEntity(new { message = "A whitelist name is required." });
    }
    var whitelist = new Whitelist { Id = Guid.NewGuid(), FamilyId = data.Family.Id, Name = body.Name.Trim() };
    lock (gate)
    {
        data.Whitelists.Add(whitelist);
    }
    return Results.Ok(whitelist);
});

app.MapGet("/api/client/whitelist", (Guid? clientUuid, [FromHeader(Name = "X-Client-UUID")] Guid? headerUuid) =>
{
    var uuid = clientUuid ?? headerUuid;
    var whitelist = uuid is null ? null : FindWhitelist(w => w.ClientUuid == uuid);
    return whitelist is null ? Results.NotFound() : Results.Ok(whitelist);
});

app.MapGet("/api/client/youtube-channels", (Guid whitelistId) =>
{
    if (FindWhitelist(w => w.Id == whitelistId) is null)
    {
        return Results.NotFound();
    }
    var channels = data.WhitelistChannels.Where(c => c.WhitelistId == whitelistId).Select(c => new
    {
        id = c.Id,
        channelId = c.ChannelId,
        name = c.Name ?? FindChannel(c.ChannelId)?.Title,
        channelName = FindChannel(c.ChannelId)?.Title,
        url = ChannelUrl(c.ChannelId),
        isAutoPlay = c.IsAutoPlay
    });
    return Results.Ok(channels.ToList());
});

app.MapGet("/api/client/playlists", (Guid whitelistId) =>
{
    if (FindWhitelist(w => w.Id == whitelistId) is null)
    {
        return Results.NotFound();
    }
    var playlists = data.Playlists.Where(p => p.WhitelistId == whitelistId).Select(p => new
    {
        id = p.Id,
        name = p.Name,
        url = p.YoutubePlaylistId is null ? null : PlaylistUrl(p.YoutubePlaylistId),
        playlistType = p.PlaylistType,
        updatedAt = p.UpdatedAt,
        playOrder = p.PlayOrder,
        isAutoPlay = p.IsAutoPlay,
        repeatedTimes = p.RepeatedTimes,
        videoNumber = p.Videos.Count
    });
    return Results.Ok(playlists.ToList());
});

// refresh=true and fetchYoutube=true are accepted and ignored: the videos always come from data.json.
app.MapGet("/api/client/playlists/{playlistId:guid}/videos", (Guid playlistId, Guid whitelistId) =>
{
    var playlist = data.Playlists.FirstOrDefault(p => p.Id == playlistId && p.WhitelistId == whitelistId);
    if (playlist is null)
    {
        return Results.NotFound();
    }
    var videos =
        from entry in playlist.Videos
        orderby entry.OrderId
        join video in data.Videos on entry.VideoId equals video.Id
        select new
        {
            id = video.Id,
            channelId = video.ChannelId,
            title = video.Title,
            url = video.Url,
            orderId = entry.OrderId,
            playTimeInMinutes = video.PlayTimeInMinutes,
            repeatTimesInEachLoop = entry.RepeatTimesInEachLoop,
            isAutoPlay = entry.IsAutoPlay
        };
    return Results.Ok(videos.ToList());
});

app.MapPost("/api/client/videos/{videoId}/played", (string videoId, PlayedRequest body) =>
{
    if (data.Videos.All(v => v.Id != videoId))
    {
        return Results.NotFound();
    }
    var count = playCounts.AddOrUpdate(videoId, 1, (_, current) => current + 1);
    app.Logger.LogInformation("Video {VideoId} played, {Count} play(s) so far (whitelist {WhitelistId}, user {UserId}).",
        videoId, count, body.WhitelistId, body.UserId);
    return Results.NoContent();
});

app.MapGet("/api/client/video-applications", (Guid whitelistId, int? page) =>
{
    var pageNumber = Math.Max(page ?? 1, 1);
    lock (gate)
    {
        var applications = data.VideoApplications.Where(a => a.WhitelistId == whitelistId).OrderByDescending(a => a.ApplyDate).ToList();
        return Results.Ok(new
        {
            items = applications.Skip((pageNumber - 1) * ApplicationsPageSize).Take(ApplicationsPageSize).ToList(),
            hasMore = applications.Count > pageNumber * ApplicationsPageSize
        });
    }
});

app.MapPost("/api/client/video-applications", (ApplicationRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Url))
    {
        return Results.UnprocessableEntity(new { message = "The URL to apply for is required." });
    }
    if (FindWhitelist(w => w.Id == request.WhitelistId) is null)
    {
        return Results.NotFound();
    }
    var application = new VideoApplication
    {
        ApplyId = Guid.NewGuid(),
        WhitelistId = request.WhitelistId,
        ClientUuid = request.ClientUuid,
        TargetType = string.IsNullOrWhiteSpace(request.TargetType) ? "video" : request.TargetType,
        Url = request.Url.Trim(),
        Title = request.Title ?? string.Empty,
        ApplyDate = DateTimeOffset.UtcNow,
        ReviewStatus = 0
    };
    lock (gate)
    {
        data.VideoApplications.Add(application);
    }
    return Results.Ok(application);
});

// Channels match by /channel/UC... or /@handle, playlists by their list= id; only what data.json
// knows is found.
app.MapGet("/api/client/whitelist-target", (string? type, string? url) =>
{
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
    {
        return Results.UnprocessableEntity(new { message = "A valid URL is required." });
    }
    if (type == "channel")
    {
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var channel = segments switch
        {
            ["channel", var id, ..] => FindChannel(id),
            [var handle, ..] when handle.StartsWith('@') =>
                data.Channels.FirstOrDefault(c => string.Equals(c.Handle, handle, StringComparison.OrdinalIgnoreCase)),
            _ => null
        };
        if (channel is not null)
        {
            return Results.Ok(new
            {
                targetType = "channel",
                targetId = channel.ChannelId,
                url = ChannelUrl(channel.ChannelId),
                title = channel.Title,
                channelId = channel.ChannelId,
                channelTitle = channel.Title
            });
        }
    }
    if (type == "playlist")
    {
        var listId = QueryHelpers.ParseQuery(uri.Query).TryGetValue("list", out var values) ? values.ToString() : null;
        var playlist = data.YoutubePlaylists.FirstOrDefault(p => p.Id == listId);
        if (playlist is not null)
        {
            return Results.Ok(new
            {
                targetType = "playlist",
                targetId = playlist.Id,
                url = PlaylistUrl(playlist.Id),
                title = playlist.Title,
                channelId = playlist.ChannelId,
                channelTitle = FindChannel(playlist.ChannelId)?.Title
            });
        }
    }
    return Results.NotFound();
});

// Any video in the data file's catalogue is known, whichever whitelist it belongs to (if any).
app.MapGet("/api/client/youtube-video-context", (string? videoId, string? playlistId) =>
{
    var video = data.Videos.FirstOrDefault(v => v.Id == videoId);
    if (video is null)
    {
        return Results.NotFound();
    }
    return Results.Ok(new
    {
        videoId = video.Id,
        channelId = video.ChannelId,
        channelTitle = FindChannel(video.ChannelId)?.Title,
        title = video.Title,
        playlistId
    });
});

app.MapGet("/api/client/version", () => Results.Ok(new
{
    latestVersion = data.ClientVersion.LatestVersion,
    downloadUrl = data.ClientVersion.DownloadUrl,
    serverTimeUtc = DateTimeOffset.UtcNow,
    serverUtcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes
}));

app.Run();

Account? SignedInAccount(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
    {
        return null;
    }
    return tokens.TryGetValue(header["Bearer ".Length..].Trim(), out var account) ? account : null;
}

Whitelist? FindWhitelist(Func<Whitelist, bool> predicate)
{
    lock (gate)
    {
        return data.Whitelists.FirstOrDefault(predicate);
    }
}

Channel? FindChannel(string? channelId) => data.Channels.FirstOrDefault(c => c.ChannelId == channelId);

static string ChannelUrl(string channelId) => $"https://www.youtube.com/channel/{channelId}";

static string PlaylistUrl(string youtubePlaylistId) => $"https://www.youtube.com/playlist?list={youtubePlaylistId}";

// Request bodies.
record LoginRequest(string? Email, string? Password);
record CreateWhitelistRequest(string? Name);
record PlayedRequest(Guid? WhitelistId, Guid? UserId);
record ApplicationRequest(Guid WhitelistId, Guid? ClientUuid, string? Url, string? Title, string? TargetType);

// The shape of data.json.
sealed class FamilyData
{
    public Family Family { get; set; } = new(Guid.Empty, "");
    public List<Account> Accounts { get; set; } = [];
    public ClientVersion ClientVersion { get; set; } = new("", "");
    public List<Channel> Channels { get; set; } = [];
    public List<YoutubePlaylist> YoutubePlaylists { get; set; } = [];
    public List<Video> Videos { get; set; } = [];
    public List<Whitelist> Whitelists { get; set; } = [];
    public List<WhitelistChannel> WhitelistChannels { get; set; } = [];
    public List<Playlist> Playlists { get; set; } = [];
    public List<VideoApplication> VideoApplications { get; set; } = [];
}

record Family(Guid Id, string Name);
record ClientVersion(string LatestVersion, string DownloadUrl);

// Passwords are stored and compared in plain text: this is a dev stand-in with made-up accounts.
sealed class Account
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string? UserName { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Role { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsActive { get; set; }
    public bool IsAppAlwaysOnTop { get; set; }
    public bool IsPlayVideoOnlyFromList { get; set; }
    public bool EnableAutoPlay { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
}

// What is known about YouTube itself: channels, YouTube playlists and videos.
record Channel(string ChannelId, string Title, string? Handle);
record YoutubePlaylist(string Id, string Title, string ChannelId);
record Video(string Id, string Url, string Title, string ChannelId, int PlayTimeInMinutes);

// A whitelist and its settings, sent to the client as is. A new one gets the defaults below.
sealed class Whitelist
{
    public Guid Id { get; set; }
    public Guid FamilyId { get; set; }
    public string? Name { get; set; }
    public Guid? ClientUuid { get; set; }
    public Guid? ClientId { get; set; }
    public string? ClientName { get; set; }
    public bool? ClientIsActive { get; set; }
    public bool? ProfileIsActive { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public bool WatchOnlyMode { get; set; }
    public bool EnablePlaybackSchedule { get; set; }
    public bool BlockSystemShortcuts { get; set; }
    public int? DailyMaxScreenTimeWeekdays { get; set; }
    public int? DailyMaxScreenTimeWeekends { get; set; }
    public string? StartTimeWeekdays { get; set; }
    public string? EndTimeWeekdays { get; set; }
    public string? StartTimeWeekends { get; set; }
    public string? EndTimeWeekends { get; set; }
    public string? ShutdownTimeWeekdays { get; set; }
    public string? ShutdownTimeWeekends { get; set; }
    public bool ShutdownComputerAtShutdownTime { get; set; }
    public string? PlaylistMode { get; set; }
    public Guid? DefaultPlaylistId { get; set; }
    public string? Pin { get; set; }
    public bool? PinRequired { get; set; } = false;
    public string? PinVerifier { get; set; }
    public bool AllowOverrideByClient { get; set; }
    public bool IsOverrideWhitelistPinSeting { get; set; }
    [JsonPropertyName("policy_version")] public string? PolicyVersion { get; set; }
    [JsonPropertyName("policy_sources")] public Dictionary<string, string>? PolicySources { get; set; }
    public bool EnableAutoPlay { get; set; }
    public bool IsAutoPlayOnly { get; set; }
    public bool IsAppAlwaysOnTop { get; set; }
    public bool IsPlayVideoOnlyFromList { get; set; } = true;
    public string AutoplayPlaylistMode { get; set; } = "sequential";
    public bool AutoplayLoop { get; set; } = true;
    public List<string> AutoplayPlaylistOrder { get; set; } = [];
}

record WhitelistChannel(Guid Id, Guid WhitelistId, string ChannelId, string? Name, bool IsAutoPlay = true);
record Playlist(Guid Id, Guid WhitelistId, string Name, string PlaylistType, string? YoutubePlaylistId,
    DateTimeOffset? UpdatedAt, string? PlayOrder, bool IsAutoPlay, int RepeatedTimes, List<PlaylistEntry> Videos);
record PlaylistEntry(string VideoId, int OrderId, int RepeatTimesInEachLoop = 1, bool IsAutoPlay = true);

sealed class VideoApplication
{
    public Guid ApplyId { get; set; }
    [JsonPropertyName("whitelist_id")] public Guid WhitelistId { get; set; }
    public Guid? ClientUuid { get; set; }
    public string TargetType { get; set; } = "video";
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTimeOffset ApplyDate { get; set; }
    public DateTimeOffset? ReviewDate { get; set; }
    public int ReviewStatus { get; set; }
}
