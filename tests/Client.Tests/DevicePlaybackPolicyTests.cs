/*
 * Tests the static DevicePlaybackPolicy rules that gate playback on a whitelisted device: the
 * daily limit picked by weekday or weekend, remaining viewing time, the usage bar's fraction and
 * text, the schedule window, client binding, watch-only and interaction flags, and the order of
 * automatic playlists. Each case builds a WhitelistInfo with the Device helper and a fixed local
 * time from At, so results depend only on the arguments given. The helper's weekend window of
 * 22:00–06:00 crosses midnight, and the window tests rely on that.
 */
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Xunit;

namespace GalveRel.Client.Tests;

public class DevicePlaybackPolicyTests
{
    // 2024-01-01 is a Monday, 2024-01-06 a Saturday, 2024-01-07 a Sunday.
    private static DateTime At(int day, int hour, int minute = 0) => new(2024, 1, day, hour, minute, 0);

    /// <summary>
    /// Defaults give a 60-minute weekday limit and a 120-minute weekend limit with the schedule on;
    /// passing null for either models a device with no limit on those days.
    /// </summary>
    private static WhitelistInfo Device(int? weekdays = 60, int? weekends = 120) => new()
    {
        IsActive = true,
        DailyMaxScreenTimeWeekdays = weekdays,
        DailyMaxScreenTimeWeekends = weekends,
        EnablePlaybackSchedule = true,
        StartTimeWeekdays = "08:00",
        EndTimeWeekdays = "20:00",
        StartTimeWeekends = "22:00",
        EndTimeWeekends = "06:00",
    };

    /// <summary>
    /// Day 1 is a weekday, so the weekday limit of 60 applies; days 6 and 7 fall on the weekend and
    /// pick 120.
    /// </summary>
    [Theory]
    [InlineData(1, 60)]
    [InlineData(6, 120)]
    [InlineData(7, 120)]
    public void DailyLimitFollowsWeekdayOrWeekend(int day, int expected)
        => Assert.Equal(expected, DevicePlaybackPolicy.DailyLimit(Device(), At(day, 12)));

    /// <summary>
    /// Used time is in seconds, so 3599 s is still under 60 minutes (3600 s) and 3600 s uses it up.
    /// A null or zero limit counts as no limit, so even 100000 s leaves time.
    /// </summary>
    [Theory]
    [InlineData(60, 3599, true)]
    [InlineData(60, 3600, false)]
    [InlineData(null, 100000, true)]
    [InlineData(0, 100000, true)]
    public void ViewingTimeEndsWhenLimitIsReached(int? limit, long used, bool expected)
        => Assert.Equal(expected, DevicePlaybackPolicy.HasViewingTime(Device(limit), At(1, 12), used));

    /// <summary>
    /// The fraction is the unused share of the limit: 720 s is 12 minutes, leaving 48 of 60, or
    /// 0.8. Overuse (4000 s) gives 0 and shows 66 min, so the text uses whole minutes, not rounded
    /// up. A null or negative limit gives 1 and the "(unlimited)" text.
    /// </summary>
    [Theory]
    [InlineData(60, 720, 0.8, "Used today: 12 min / 60 min")]
    [InlineData(60, 4000, 0, "Used today: 66 min / 60 min")]
    [InlineData(null, 720, 1, "Used today: 12 min (unlimited)")]
    [InlineData(-5, 720, 1, "Used today: 12 min (unlimited)")]
    public void UsageBarShowsRemainingFractionAndText(int? limit, long used, double fraction, string text)
    {
        // The precision argument compares the doubles to six decimal places.
        Assert.Equal(fraction, DevicePlaybackPolicy.RemainingTimeFraction(Device(limit), At(1, 12), used), 6);
        Assert.Equal(text, DevicePlaybackPolicy.UsageText(Device(limit), At(1, 12), used));
    }

    /// <summary>
    /// A missing whitelist is shown as unlimited rather than failing.
    /// </summary>
    [Fact]
    public void UsageTextWithoutWhitelistIsUnlimited()
        => Assert.Equal("Used today: 0 min (unlimited)", DevicePlaybackPolicy.UsageText(null, At(1, 12), 0));

    /// <summary>
    /// The weekday window 08:00–20:00 includes its start and excludes its end. The weekend window
    /// wraps past midnight: 23:00 on day 6 and 05:59 on day 7 are inside, while 06:00 on day 7 and
    /// noon on day 6 are outside.
    /// </summary>
    [Theory]
    [InlineData(1, 7, 59, false)]
    [InlineData(1, 8, 0, true)]
    [InlineData(1, 19, 59, true)]
    [InlineData(1, 20, 0, false)]
    [InlineData(6, 23, 0, true)]
    [InlineData(7, 5, 59, true)]
    [InlineData(7, 6, 0, false)]
    [InlineData(6, 12, 0, false)]
    public void WindowStartsInclusiveEndsExclusiveAndCrossesMidnight(int day, int hour, int minute, bool expected)
        => Assert.Equal(expected, DevicePlaybackPolicy.WithinPlaybackWindow(Device(), At(day, hour, minute)));

    /// <summary>
    /// With the schedule enabled, a single missing, blank or unparsable bound denies playback. Both
    /// bounds empty or null allow it, and so do equal bounds. A disabled schedule allows any time.
    /// </summary>
    [Theory]
    [InlineData(true, "08:00", null, false)]
    [InlineData(true, " ", "20:00", false)]
    [InlineData(true, "soon", "20:00", false)]
    [InlineData(true, null, "", true)]
    [InlineData(false, "13:00", "14:00", true)]
    [InlineData(true, "09:00", "09:00", true)]
    public void IncompleteBlankOrDisabledSchedule(bool enabled, string? start, string? end, bool expected)
    {
        var device = Device();
        device.EnablePlaybackSchedule = enabled;
        device.StartTimeWeekdays = start;
        device.EndTimeWeekdays = end;
        Assert.Equal(expected, DevicePlaybackPolicy.WithinPlaybackWindow(device, At(1, 12)));
    }

    /// <summary>
    /// Binding holds only when the whitelist's ClientUuid equals this client's id; another id, an
    /// unset id or a null whitelist give false.
    /// </summary>
    [Fact]
    public void ClientBindingNeedsThisClientsUuid()
    {
        var uuid = Guid.NewGuid();
        Assert.True(DevicePlaybackPolicy.HasClientBinding(new() { ClientUuid = uuid }, uuid));
        Assert.False(DevicePlaybackPolicy.HasClientBinding(new() { ClientUuid = Guid.NewGuid() }, uuid));
        Assert.False(DevicePlaybackPolicy.HasClientBinding(new(), uuid));
        Assert.False(DevicePlaybackPolicy.HasClientBinding(null, uuid));
    }

    /// <summary>
    /// Watch-only holds for an active device with either WatchOnlyMode or IsAutoPlayOnly set.
    /// Interaction is allowed only for an active device with neither flag. An inactive device gets
    /// neither, and null gives false for both.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, false, true)]
    [InlineData(true, true, false, true, false)]
    [InlineData(true, false, true, true, false)]
    [InlineData(false, false, false, false, false)]
    public void WatchOnlyOrInactiveBlocksInteraction(bool active, bool watchOnly, bool autoPlayOnly, bool expectedWatchOnly, bool expectedInteract)
    {
        var device = new WhitelistInfo { IsActive = active, WatchOnlyMode = watchOnly, IsAutoPlayOnly = autoPlayOnly };
        Assert.Equal(expectedWatchOnly, DevicePlaybackPolicy.WatchOnly(device));
        Assert.Equal(expectedInteract, DevicePlaybackPolicy.CanInteract(device));
        Assert.False(DevicePlaybackPolicy.WatchOnly(null) || DevicePlaybackPolicy.CanInteract(null));
    }

    /// <summary>
    /// The ids a–d differ only in their last character. With no order, the default playlist c goes
    /// first and the rest follow in list order. With the order "DXA", D and A match the lower-case
    /// ids regardless of case and come first, the unmatched X is skipped, and b and c follow in
    /// list order. The default-only flag leaves just c.
    /// </summary>
    [Theory]
    [InlineData("", false, "cabd")]
    [InlineData("DXA", false, "dabc")]
    [InlineData("", true, "c")]
    public void AutomaticPlaylistsFollowOrderThenListWithDefaultFirst(string order, bool defaultOnly, string expected)
    {
        static string Id(char c) => $"00000000-0000-0000-0000-00000000000{c}";
        var playlists = "abcd".Select(c => new PlaylistItem { Id = Id(c) }).ToList();
        var result = DevicePlaybackPolicy.AutomaticPlaylists(playlists, Guid.Parse(Id('c')), defaultOnly, order.Select(Id).ToList());
        // Takes the last id character of each result so the sequence compares as a short string.
        Assert.Equal(expected, string.Concat(result.Select(p => p.Id![^1])));
    }
}
