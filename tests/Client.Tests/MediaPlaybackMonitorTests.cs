/*
 * Tests MediaPlaybackMonitor, which turns a stream of player samples into MediaPlaybackDecision
 * events, reporting each one once. The class holds one monitor per test and calls Reset before
 * observing. Observe wraps the call with fixed extra arguments and a default video key.
 */
using GalveRel.Client.Services;
using Xunit;
using static GalveRel.Client.Services.MediaPlaybackDecision;

namespace GalveRel.Client.Tests;

public class MediaPlaybackMonitorTests
{
    private readonly MediaPlaybackMonitor _monitor = new();

    private MediaPlaybackDecision Observe(string state, double currentTime, double now, string key = "v1")
        => _monitor.Observe(key, state, currentTime, 300, 4, now);

    /// <summary>
    /// Playing and Paused are reported only when the state changes; a repeated state gives None.
    /// </summary>
    [Fact]
    public void PlayingAndPausedOnlyWhenStateChanges()
    {
        _monitor.Reset(0);
        Assert.Equal(
            [Playing, None, Paused, None, Playing],
            [Observe("playing", 0, 0), Observe("playing", 1, 1), Observe("paused", 1, 2), Observe("paused", 1, 3), Observe("playing", 1, 4)]);
    }

    /// <summary>
    /// A terminal state reports Completed or Failed once per video key. Later samples for that key,
    /// even a different terminal state, give None until a new key appears or Reset is called.
    /// </summary>
    [Theory]
    [InlineData("ended", Completed)]
    [InlineData("error", Failed)]
    [InlineData("unavailable", Failed)]
    public void TerminalEventOncePerVideoUntilReset(string state, MediaPlaybackDecision expected)
    {
        _monitor.Reset(0);
        Assert.Equal(expected, Observe(state, 10, 1));
        Assert.Equal(None, Observe(state, 10, 2));
        Assert.Equal(None, Observe("error", 10, 3));
        Assert.Equal(expected, Observe(state, 0, 4, "v2"));
        _monitor.Reset(5);
        Assert.Equal(expected, Observe(state, 0, 6, "v2"));
    }

    /// <summary>
    /// A stall is 30 seconds without the position moving. Counting from the reset at 0, the sample
    /// at 29.9 is not stalled and the one at 30 is. The stall fires once; the position moving at 50
    /// restarts the clock, so the next stall is at 80.
    /// </summary>
    [Theory]
    [InlineData("waiting")]
    [InlineData("playing")]
    public void NoProgressStallsOnceUntilProgressResumes(string state)
    {
        _monitor.Reset(0);
        Observe(state, 0, 10);
        Assert.NotEqual(Stalled, Observe(state, 0, 29.9));
        Assert.Equal(Stalled, Observe(state, 0, 30));
        Assert.Equal(None, Observe(state, 0, 45));
        Observe(state, 1, 50);
        Assert.Equal(None, Observe(state, 1, 79.9));
        Assert.Equal(Stalled, Observe(state, 1, 80));
    }

    /// <summary>
    /// Resuming from pause restarts the clock, so playing again at 100 stalls at 130 and not
    /// before.
    /// </summary>
    [Fact]
    public void PausedTimeDoesNotCountAsStall()
    {
        _monitor.Reset(0);
        Observe("playing", 5, 1);
        Observe("paused", 5, 2);
        Assert.Equal(Playing, Observe("playing", 5, 100));
        Assert.Equal(None, Observe("playing", 5, 129));
        Assert.Equal(Stalled, Observe("playing", 5, 130));
    }

    /// <summary>
    /// The reset at 25 moves the start of the clock, so the stall comes at 55 instead of 30.
    /// </summary>
    [Fact]
    public void ResetRestartsStallClock()
    {
        _monitor.Reset(0);
        Observe("waiting", 0, 20);
        _monitor.Reset(25);
        Assert.Equal(None, Observe("waiting", 0, 54));
        Assert.Equal(Stalled, Observe("waiting", 0, 55));
    }
}
