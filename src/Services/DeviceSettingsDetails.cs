using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

/// <summary>
/// One labelled cell of the activated panel; full-width cells span both columns.
/// </summary>
public sealed record DeviceSettingsDetails(string Label, string Value, bool FullWidth = false)
{
    /// <summary>
    /// The whitelist's rules as cells in display order; without a whitelist a single full-width
    /// "Not bound" cell. Playlist ids are shown by name when the playlist is known.
    /// </summary>
    public static IEnumerable<DeviceSettingsDetails> Create(WhitelistInfo? whitelist, IReadOnlyList<PlaylistItem> playlists)
    {
        if (whitelist is null) return [new("Whitelist", "Not bound", true)];
        string Name(string id) => playlists.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))?.Name ?? id;
        var w = whitelist;
        return
        [
            new("Whitelist", w.ToString()),
            new("Client", w.ClientName ?? "Unnamed"),
            new("Status", w.IsActive ? "Active" : "Disabled"),
            new("PIN required", YesNo(PinPolicy.RequiresPin(w))),
            new("Daily limit (weekdays)", FormatLimit(w.DailyMaxScreenTimeWeekdays)),
            new("Daily limit (weekends)", FormatLimit(w.DailyMaxScreenTimeWeekends)),
            new("Viewing hours (weekdays)", FormatWindow(w.StartTimeWeekdays, w.EndTimeWeekdays)),
            new("Viewing hours (weekends)", FormatWindow(w.StartTimeWeekends, w.EndTimeWeekends)),
            new("Shutdown time (weekdays)", w.ShutdownTimeWeekdays ?? "Off"),
            new("Shutdown time (weekends)", w.ShutdownTimeWeekends ?? "Off"),
            new("Autoplay", w.EnableAutoPlay ? $"On, {w.AutoplayPlaylistMode}, loop {(w.AutoplayLoop ? "on" : "off")}" : "Off"),
            new("Default playlist", w.DefaultPlaylistId is Guid id ? Name(id.ToString()) : "None"),
            new("Shortcut blocking", OnOff(w.BlockSystemShortcuts)),
            new("Always on top", OnOff(w.IsAppAlwaysOnTop)),
            new("Allow-list only", OnOff(w.IsPlayVideoOnlyFromList)),
            new("Playlist order", w.AutoplayPlaylistOrder.Count == 0 ? "Default" : string.Join(", ", w.AutoplayPlaylistOrder.Select(Name)), true),
        ];
    }

    /// <summary>
    /// Same texts as the page: "Unlimited" or "N minutes"; "start–end" or "Unlimited".
    /// </summary>
    private static string FormatLimit(int? minutes) => minutes is > 0 ? $"{minutes.Value} minutes" : "Unlimited";
    private static string FormatWindow(string? start, string? end)
        => string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end) ? "Unlimited" : start + "–" + end;
    private static string OnOff(bool value) => value ? "On" : "Off";
    private static string YesNo(bool value) => value ? "Yes" : "No";
}
