/*
 * Tests how DeviceSettingsDetails.Create turns a whitelist and the known playlists into labelled
 * display cells, each with a value and a full-width flag.
 */
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Xunit;

namespace GalveRel.Client.Tests;

public sealed class DeviceSettingsDetailsTests
{
    /// <summary>
    /// With no whitelist, a single full-width "Whitelist / Not bound" cell is produced.
    /// </summary>
    [Fact]
    public void Unbound_GivesSingleFullWidthCell()
        => Assert.Equal([new DeviceSettingsDetails("Whitelist", "Not bound", true)], DeviceSettingsDetails.Create(null, []));

    [Fact]
    public void Bound_DescribesRulesWithPlaylistNames()
    {
        var playlistId = Guid.NewGuid();
        var whitelist = new WhitelistInfo
        {
            Name = "Kids", IsActive = true, DailyMaxScreenTimeWeekdays = 90, StartTimeWeekdays = "07:00", EndTimeWeekdays = "20:00",
            DefaultPlaylistId = playlistId, AutoplayPlaylistOrder = [playlistId.ToString(), "gone"]
        };
        // The playlist id is upper-cased here but stored lower-case in the whitelist, so the name
        // lookup must ignore case. The unknown "gone" id appears unchanged in the order cell, and
        // the unset weekend limit reads "Unlimited".
        var playlists = new List<PlaylistItem> { new() { Id = playlistId.ToString().ToUpperInvariant(), Name = "Songs" } };

        var cells = DeviceSettingsDetails.Create(whitelist, playlists).ToDictionary(c => c.Label);

        Assert.Equal("Kids", cells["Whitelist"].Value);
        Assert.Equal("Active", cells["Status"].Value);
        Assert.Equal("90 minutes", cells["Daily limit (weekdays)"].Value);
        Assert.Equal("Unlimited", cells["Daily limit (weekends)"].Value);
        Assert.Equal("07:00–20:00", cells["Viewing hours (weekdays)"].Value);
        Assert.Equal("Songs", cells["Default playlist"].Value);
        Assert.Equal(new DeviceSettingsDetails("Playlist order", "Songs, gone", true), cells["Playlist order"]);
    }
}
