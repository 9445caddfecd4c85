using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

/// <summary>
/// The viewing rules of a whitelist: daily limit, viewing window, watch-only mode and the
/// playlists autoplay takes. Saturday and Sunday use the weekend values, other days the weekday
/// values.
/// </summary>
public static class DevicePlaybackPolicy
{
    private static bool IsWeekend(DateTime localNow) => localNow.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    /// <summary>
    /// The limit of the day in minutes, as stored; null or non-positive means unlimited.
    /// </summary>
    public static int? DailyLimit(WhitelistInfo device, DateTime localNow)
        => IsWeekend(localNow) ? device.DailyMaxScreenTimeWeekends : device.DailyMaxScreenTimeWeekdays;

    /// <summary>
    /// Time is left while the used seconds are below the limit, so reaching it exactly ends
    /// viewing. Unlimited days always have time.
    /// </summary>
    public static bool HasViewingTime(WhitelistInfo device, DateTime localNow, long usedSeconds)
        => DailyLimit(device, localNow) is not (int limit and > 0) || usedSeconds < limit * 60L;

    /// <summary>
    /// With the schedule off, or with both bounds of the day blank (no window set, shown as
    /// "Unlimited"), every time is allowed. A schedule with only one bound, or a bound that does
    /// not parse, is incomplete and allows no time. The start is inclusive and the end exclusive;
    /// a start after the end is a window across midnight (22:00–06:00), and equal bounds allow the
    /// whole day.
    /// </summary>
    public static bool WithinPlaybackWindow(WhitelistInfo device, DateTime localNow)
    {
        if (!device.EnablePlaybackSchedule) return true;
        var weekend = IsWeekend(localNow);
        var startText = weekend ? device.StartTimeWeekends : device.StartTimeWeekdays;
        var endText = weekend ? device.EndTimeWeekends : device.EndTimeWeekdays;
        if (string.IsNullOrWhiteSpace(startText) && string.IsNullOrWhiteSpace(endText)) return true;
        if (!TimeOnly.TryParse(startText, out var start) || !TimeOnly.TryParse(endText, out var end)) return false;
        var time = TimeOnly.FromDateTime(localNow);
        return start < end ? time >= start && time < end : time >= start || time < end;
    }

    /// <summary>
    /// The share of today's limit still left, 0..1; 1 when unlimited.
    /// </summary>
    public static double RemainingTimeFraction(WhitelistInfo device, DateTime localNow, long usedSeconds)
        => DailyLimit(device, localNow) is int limit and > 0
            ? Math.Clamp(1 - usedSeconds / (limit * 60d), 0, 1)
            : 1;

    /// <summary>
    /// Whole minutes used, e.g. "Used today: 12 min / 60 min"; without a whitelist or a limit,
    /// "Used today: 12 min (unlimited)".
    /// </summary>
    public static string UsageText(WhitelistInfo? device, DateTime localNow, long usedSeconds)
        => device is not null && DailyLimit(device, localNow) is int limit and > 0
            ? $"Used today: {usedSeconds / 60} min / {limit} min"
            : $"Used today: {usedSeconds / 60} min (unlimited)";

    /// <summary>
    /// A whitelist counts for this client only when it was bound to this installation's UUID.
    /// </summary>
    public static bool HasClientBinding(WhitelistInfo? whitelist, Guid clientUuid)
        => whitelist?.ClientUuid == clientUuid;

    /// <summary>
    /// Watch-only mode and autoplay-only mode both leave the user without navigation.
    /// </summary>
    public static bool WatchOnly(WhitelistInfo? device)
        => device is not null && (device.WatchOnlyMode || device.IsAutoPlayOnly);

    /// <summary>
    /// The user may navigate only under an active whitelist that is not watch-only.
    /// </summary>
    public static bool CanInteract(WhitelistInfo? device)
        => device is { IsActive: true } && !WatchOnly(device);

    /// <summary>
    /// The playlists autoplay cycles through. The order lists playlist ids (case-insensitive);
    /// ids without a playlist are skipped, and playlists not in the order still follow in list
    /// order, so a playlist added after the order was saved is not left out. Without an order, the
    /// default playlist comes first. With defaultOnly, only the default playlist is taken.
    /// </summary>
    public static IReadOnlyList<PlaylistItem> AutomaticPlaylists(IReadOnlyList<PlaylistItem> playlists,
        Guid? defaultPlaylistId, bool defaultOnly, IReadOnlyList<string>? order)
    {
        bool IsDefault(PlaylistItem p) => Guid.TryParse(p.Id, out var id) && id == defaultPlaylistId;
        if (defaultOnly) return playlists.Where(IsDefault).Take(1).ToList();
        var first = order is { Count: > 0 }
            ? order.Select(id => playlists.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))).OfType<PlaylistItem>()
            : playlists.Where(IsDefault);
        return first.Concat(playlists).Distinct().ToList();
    }
}
