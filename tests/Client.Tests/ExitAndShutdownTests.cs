/*
 * Tests two client services. PinPolicy decides whether leaving the client needs a PIN and whether
 * an entered PIN allows it, preferring a PBKDF2 verifier string over the plain Pin field.
 * ShutdownCountdown turns the configured weekday or weekend shutdown time into notices as it is
 * polled. The countdown keeps state: one instance is polled with increasing times, asks for
 * shutdown once, and afterwards reports the outcome, including a failure recorded through
 * MarkRequestFailed.
 */
using System.Security.Cryptography;
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Xunit;

namespace GalveRel.Client.Tests;

public sealed class ExitAndShutdownTests
{
    /// <summary>
    /// Builds a verifier of the form $galverel$1$iterations$salt$hash using PBKDF2-SHA256 and a
    /// 32-byte hash. The salt is the bytes 1..saltLength, so every case is repeatable.
    /// </summary>
    private static string Verifier(string pin, int iterations, int saltLength = 16)
    {
        var salt = Enumerable.Range(1, saltLength).Select(i => (byte)i).ToArray();
        var hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, 32);
        return $"$galverel$1${iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// An explicit PinRequired decides on its own, so false wins even when a verifier and a PIN are
    /// present. When the flag is null, either a verifier or a plain PIN implies that a PIN is
    /// needed; a null whitelist never needs one.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, false)]
    [InlineData(null, "$galverel$1$x", null, true)]
    [InlineData(null, null, "1234", true)]
    [InlineData(false, "$galverel$1$x", "1234", false)]
    [InlineData(true, null, null, true)]
    public void RequiresPin_ExplicitFlagWinsElseVerifierOrPinImpliesIt(bool? required, string? verifier, string? pin, bool expected)
    {
        Assert.Equal(expected, PinPolicy.RequiresPin(new WhitelistInfo { PinRequired = required, PinVerifier = verifier, Pin = pin }));
        Assert.False(PinPolicy.RequiresPin(null));
    }

    /// <summary>
    /// Without a verifier, the plain PIN is compared only when the flag is null. An explicit true
    /// flag rejects even the right PIN, and false lets any input through.
    /// </summary>
    [Theory]
    [InlineData(null, "1234", "1234", true)]
    [InlineData(null, "1234", "12345", false)]
    [InlineData(true, "1234", "1234", false)] // explicit flag without verifier never exits
    [InlineData(false, "1234", "wrong", true)] // not required
    public void CanExit_WithoutVerifier_ComparesPlainPinOnlyWhenFlagUnset(bool? required, string pin, string input, bool expected)
    {
        Assert.Equal(expected, PinPolicy.CanExit(new WhitelistInfo { PinRequired = required, Pin = pin }, input));
    }

    /// <summary>
    /// Besides a matching PIN, the verifier's parameters are bounded: 99999 and 1000001 iterations
    /// are rejected, as is an 8-byte salt, while 100000 iterations with 16 bytes pass.
    /// </summary>
    [Theory]
    [InlineData("2468", 100_000, 16, "2468", true)]
    [InlineData("2468", 100_000, 16, "2469", false)]
    [InlineData("2468", 99_999, 16, "2468", false)]
    [InlineData("2468", 1_000_001, 16, "2468", false)]
    [InlineData("2468", 100_000, 8, "2468", false)]
    public void CanExit_WithPbkdf2Verifier_AcceptsOnlyMatchingPinWithinLimits(string pin, int iterations, int saltLength, string input, bool expected)
    {
        // The plain PIN always equals the input: with a verifier it is ignored.
        var policy = new WhitelistInfo { PinVerifier = Verifier(pin, iterations, saltLength), Pin = input };
        Assert.Equal(expected, PinPolicy.CanExit(policy, input));
    }

    /// <summary>
    /// Bad base64, another prefix, or no $-separated fields at all each deny exit, and no exception
    /// escapes.
    /// </summary>
    [Theory]
    [InlineData("$galverel$1$100000$!!notbase64!!$AAAA")]
    [InlineData("$other$1$100000$AAECAwQFBgcICQoLDA0ODw==$AAAA")]
    [InlineData("plain-text-verifier")]
    public void CanExit_MalformedVerifier_DeniesWithoutThrowing(string verifier)
    {
        Assert.False(PinPolicy.CanExit(new WhitelistInfo { PinVerifier = verifier, Pin = "1234" }, "1234"));
    }

    private static readonly Guid DeviceId = Guid.Parse("c0ffee00-0000-0000-0000-000000000001");
    /// <summary>
    /// The weekday date uses the 21:00 weekday time by default; the weekend date uses 22:30.
    /// </summary>
    private static readonly DateTime Monday = new(2025, 1, 6);
    private static readonly DateTime Saturday = new(2025, 1, 4);

    private static WhitelistInfo Device(bool active = true, bool enabled = true, string weekday = "21:00") => new()
    {
        Id = DeviceId, IsActive = active, ShutdownComputerAtShutdownTime = enabled,
        ShutdownTimeWeekdays = weekday, ShutdownTimeWeekends = "22:30"
    };

    /// <summary>
    /// An inactive device, a disabled shutdown, or a weekday time that is null or not a time all
    /// give the empty notice, with null text and every flag false.
    /// </summary>
    [Theory]
    [InlineData(false, true, "21:00")]
    [InlineData(true, false, "21:00")]
    [InlineData(true, true, "soon")]
    [InlineData(true, true, null)]
    public void Poll_InactiveDisabledOrUnparsable_GivesEmptyNotice(bool active, bool enabled, string? time)
    {
        var notice = new ShutdownCountdown().Poll(Device(active, enabled, time!), Monday.AddHours(21));
        Assert.Equal(new ShutdownNotice(null!, false, false, false), notice);
    }

    /// <summary>
    /// The countdown starts ten minutes before the shutdown time and shows minutes rounded up, so 2
    /// min 5 s left reads 3 minutes. It switches to seconds in the last ten seconds, also rounded
    /// up, so 0.2 s left reads 1 second. The request is made only on the poll at the time itself.
    /// </summary>
    [Fact]
    public void Poll_CountsDownWarnsThenRequestsOnceAndReportsOutcome()
    {
        var countdown = new ShutdownCountdown();
        var device = Device();

        Assert.Null(countdown.Poll(device, Monday.Add(new TimeSpan(20, 49, 59))).Text);
        // The 10-minute notice sets the third field; the later 3-minute notice does not.
        Assert.Equal(new ShutdownNotice("Windows will shut down in 10 minutes (local time 21:00)", false, true, false),
            countdown.Poll(device, Monday.Add(new TimeSpan(20, 50, 0))));
        Assert.Equal(new ShutdownNotice("Windows will shut down in 3 minutes (local time 21:00)", false, false, false),
            countdown.Poll(device, Monday.Add(new TimeSpan(20, 57, 55))));
        Assert.Equal(new ShutdownNotice("Shutting down in 10 seconds", true, false, false),
            countdown.Poll(device, Monday.Add(new TimeSpan(20, 59, 50))));
        Assert.Equal("Shutting down in 1 seconds", countdown.Poll(device, Monday.Add(new TimeSpan(0, 20, 59, 59, 800))).Text);
        // The fourth field marks the poll that should send the request; the next poll reports it
        // as sent instead of asking again.
        Assert.Equal(new ShutdownNotice("Shutting down…", true, false, true), countdown.Poll(device, Monday.AddHours(21)));
        Assert.Equal(new ShutdownNotice("Shutdown request sent", true, false, false), countdown.Poll(device, Monday.AddHours(21).AddSeconds(1)));

        // Once a send has failed, later polls show the failure text.
        countdown.MarkRequestFailed();

        Assert.Equal("Could not send the shutdown request. Check the logs.", countdown.Poll(device, Monday.AddHours(21).AddSeconds(2)).Text);
    }

    /// <summary>
    /// On a Saturday, 21:00 is still before the ten-minute warning for 22:30, so there is no text;
    /// at 22:25 five minutes remain.
    /// </summary>
    [Fact]
    public void Poll_OnWeekend_UsesWeekendTime()
    {
        var countdown = new ShutdownCountdown();
        Assert.Null(countdown.Poll(Device(), Saturday.AddHours(21)).Text);
        Assert.Equal("Windows will shut down in 5 minutes (local time 22:30)", countdown.Poll(Device(), Saturday.Add(new TimeSpan(22, 25, 0))).Text);
    }
}
