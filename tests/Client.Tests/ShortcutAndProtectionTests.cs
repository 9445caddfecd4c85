/*
 * Tests two pure policies without I/O. ShortcutKeyPolicy decides from a virtual-key code and
 * modifier flags whether a key press is blocked. ProtectionPolicy turns the blocking request, hook
 * status, edition support and the latest service snapshot into a status text, and hashes an
 * endpoint and id into a profile hash. A fixed clock makes snapshot ages exact, and most expected
 * texts are checked by prefix.
 */
using GalveRel.Client.Services;
using GalveRel.ShortcutProtection;
using Windows.System;
using Xunit;

namespace GalveRel.Client.Tests;

public sealed class ShortcutAndProtectionTests
{
    /// <summary>
    /// System keys are blocked with no modifiers, as are Alt with Tab, Escape, Space or F4, and
    /// Ctrl with Escape or F4. Ctrl+Alt+Delete, Ctrl+Alt+A, plain Tab or Escape, and Ctrl+Tab all
    /// pass; Shift is always false.
    /// </summary>
    [Theory]
    [InlineData(VirtualKey.LeftWindows, false, false, true)]
    [InlineData(VirtualKey.Snapshot, false, false, true)]
    [InlineData(VirtualKey.Application, false, false, true)]
    [InlineData((VirtualKey)180, false, false, true)] // launch mail
    [InlineData(VirtualKey.Tab, true, false, true)]
    [InlineData(VirtualKey.Escape, true, false, true)]
    [InlineData(VirtualKey.Space, true, false, true)]
    [InlineData(VirtualKey.F4, true, false, true)]
    [InlineData(VirtualKey.Escape, false, true, true)]
    [InlineData(VirtualKey.F4, false, true, true)]
    [InlineData(VirtualKey.Delete, true, true, false)]
    [InlineData(VirtualKey.Tab, false, false, false)]
    [InlineData(VirtualKey.Escape, false, false, false)]
    [InlineData(VirtualKey.Tab, false, true, false)]
    [InlineData(VirtualKey.A, true, true, false)]
    public void ShouldBlock_BlocksSystemKeysAndSwitchingCombinations(VirtualKey key, bool alt, bool ctrl, bool expected)
    {
        Assert.Equal(expected, ShortcutKeyPolicy.ShouldBlock((int)key, alt, ctrl, shift: false));
    }

    /// <summary>
    /// A fixed clock lets each snapshot sit exactly ageSeconds before Now.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The reference hash that snapshots are compared with; rows supply either this or "OTHER".
    /// </summary>
    private static readonly string Hash = ProtectionPolicy.ProfileHash("https://family.example/", Guid.Parse("11111111-2222-3333-4444-555555555555"));
    private const string Blocked = "Standard shortcuts are blocked";

    /// <summary>
    /// A negative age puts the snapshot in the future. An age of 20 s is still fresh, but 21 s is
    /// stale, and 6 s ahead is stale while 5 s ahead is not. restore_failed is reported even at 60
    /// s old. A hash mismatch is reported even for an active snapshot.
    /// </summary>
    [Theory]
    [InlineData(true, "restore_failed", false, 60, true, "System shortcut restoration failed.")]
    [InlineData(true, "active", true, 21, true, "The protection status is stale.")] // older than 20 s
    [InlineData(false, "active", true, -6, true, "The protection status is stale.")] // over 5 s ahead
    [InlineData(true, "active", true, 5, false, "System shortcut blocking is still active, but the service configuration does not match")]
    [InlineData(false, "active", true, 5, true, "Disable requested.")]
    [InlineData(false, null, false, 0, true, "System shortcut blocking: off")]
    [InlineData(true, null, false, 0, true, Blocked + "; the protection service is not ready;")]
    [InlineData(true, "stopped", false, 5, false, Blocked + "; the protection service is not ready;")]
    [InlineData(true, "active", true, 20, true, Blocked + "; Windows system shortcut blocking is active")]
    public void Describe_ReportsEachProtectionState(bool requested, string? state, bool active, int ageSeconds, bool hashMatches, string expected)
    {
        // A null state means no snapshot has been received.
        var snapshot = state is null ? null : new ProtectionSnapshot(state, active, Now.AddSeconds(-ageSeconds), hashMatches ? Hash : "OTHER");
        // The hook and the edition are held true, so only the request and the snapshot vary.
        Assert.StartsWith(expected, ProtectionPolicy.Describe(requested, hookActive: true, supportedEdition: true, snapshot, Hash, Now));
    }

    [Fact]
    public void Describe_UnsupportedEditionWithFailedHook_ReportsBoth()
    {
        // Both failures appear in one message, joined by a semicolon.
        Assert.Equal("Standard shortcut blocking failed; this Windows edition does not support blocking Ctrl+Alt+Del",
            ProtectionPolicy.Describe(true, false, false, new ProtectionSnapshot("active", true, Now, Hash), Hash, Now));
    }

    /// <summary>
    /// Each inactive state maps to a reason in parentheses; an unknown state is echoed verbatim, as
    /// the closing parenthesis in the last row shows.
    /// </summary>
    [Theory]
    [InlineData("administrator_exempt", "This is an administrator account.")]
    [InlineData("waiting_for_app", "The configured client and viewing account were not detected")]
    [InlineData("unavailable", "The component is not configured,")]
    [InlineData("disabled", "System protection is disabled in the client policy")]
    [InlineData("stopped", "The protection service has stopped")]
    [InlineData("mystery_state", "mystery_state)")]
    public void Describe_FreshInactiveSnapshot_ExplainsReason(string state, string reason)
    {
        var snapshot = new ProtectionSnapshot(state, false, Now, Hash);
        Assert.StartsWith($"{Blocked}; system protection is inactive ({reason}",
            ProtectionPolicy.Describe(true, true, true, snapshot, Hash, Now));
    }

    [Fact]
    public void ProfileHash_IsStableForTheSameEndpointAndIdOnly()
    {
        var id = Guid.Parse("11111111-2222-3333-4444-555555555555");
        // 64 uppercase hex digits, which is 256 bits.
        Assert.Matches("^[0-9A-F]{64}$", Hash);
        Assert.Equal(Hash, ProtectionPolicy.ProfileHash("https://family.example/", id));
        // Case in the scheme and host and a trailing slash leave the hash unchanged, while a
        // different path or id changes it.
        Assert.Equal(Hash, ProtectionPolicy.ProfileHash("HTTPS://Family.Example", id));
        Assert.NotEqual(Hash, ProtectionPolicy.ProfileHash("https://family.example/other", id));
        Assert.NotEqual(Hash, ProtectionPolicy.ProfileHash("https://family.example/", Guid.NewGuid()));
    }
}
