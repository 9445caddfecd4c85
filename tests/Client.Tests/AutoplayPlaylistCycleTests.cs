/*
 * Checks AutoplayPlaylistCycle, which steps through playlist ids forward or backward and either
 * loops or stops with Completed set. Each test builds a cycle with Configure, passing the ids, an
 * order mode, a seed and an optional id to resume after. It then records successive Move results
 * as one string. The tests cover looping against completing, the completed state until Reset,
 * resuming, keeping position on reconfigure, and a seeded random order.
 */
using GalveRel.Client.Services;
using Xunit;

namespace GalveRel.Client.Tests;

public class AutoplayPlaylistCycleTests
{
    /// <summary>
    /// The null entry between "a" and "b" never appears in any expected sequence, so Move skips it
    /// instead of returning it.
    /// </summary>
    private static readonly string?[] Ids = ["a", null, "b", "c"];

    private static AutoplayPlaylistCycle Configured(string? resume = null)
    {
        var cycle = new AutoplayPlaylistCycle();
        cycle.Configure(Ids, "sequential", "seed", resume);
        return cycle;
    }

    /// <summary>
    /// Joins count Move results, turning a null result into "-"; for example, four forward steps
    /// without looping give "abc-".
    /// </summary>
    private static string Moves(AutoplayPlaylistCycle cycle, int direction, bool loop, int count)
        => string.Concat(Enumerable.Range(0, count).Select(_ => cycle.Move(direction, loop) ?? "-"));

    [Theory]
    [InlineData(1, true, "abca")]
    [InlineData(1, false, "abc-")]
    [InlineData(-1, true, "cbac")]
    [InlineData(-1, false, "cba-")]
    public void StepsThroughPlaylistsLoopingOrCompleting(int direction, bool loop, string expected)
    {
        var cycle = Configured();
        Assert.Equal(expected, Moves(cycle, direction, loop, 4));
        // Only the non-looping runs step past the end on the fourth move, so only they end with
        // Completed set.
        Assert.Equal(!loop, cycle.Completed);
    }

    [Fact]
    public void CompletedStaysOnLastPlaylistUntilReset()
    {
        var cycle = Configured();
        // After "abc", forward moves keep returning null, but the position stays on c, so one
        // backward move returns "b" and clears Completed.
        Assert.Equal("abc--b", Moves(cycle, 1, false, 5) + cycle.Move(-1, false));
        Assert.False(cycle.Completed);
        Moves(cycle, 1, false, 3);
        // Reset clears both Completed and the position, so the next forward move starts again at
        // "a".
        cycle.Reset();
        Assert.False(cycle.Completed);
        Assert.Equal("a", cycle.Move(1, false));
    }

    [Fact]
    public void ResumesAfterCurrentPlaylistInBothDirections()
    {
        // The resume id is matched without regard to case: "B" places the cycle on b, so forward
        // gives c, and from b backward gives a.
        Assert.Equal("c", Configured("B").Move(1, false));
        Assert.Equal("a", Configured("b").Move(-1, false));
    }

    [Fact]
    public void ConfigureKeepsPositionUnlessResetOrResumeGiven()
    {
        var cycle = Configured();
        Moves(cycle, 1, false, 2);
        // After two moves the position is b; a null resume id keeps it there, while a resume id of
        // "a" moves it to a.
        cycle.Configure(Ids, "sequential", "seed", null);
        Assert.Equal("c", cycle.Move(1, false));
        cycle.Configure(Ids, "sequential", "seed", "a");
        Assert.Equal("b", cycle.Move(1, false));
        cycle.Reset();
        cycle.Configure(Ids, "sequential", "seed", null);
        Assert.Equal("a", cycle.Move(1, false));
    }

    [Theory]
    [InlineData("11111111-1111-1111-1111-111111111111", "ecbad")]
    [InlineData("22222222-2222-2222-2222-222222222222", "dbcea")]
    public void RandomOrderIsFixedPerSeed(string seed, string expected)
    {
        var cycle = new AutoplayPlaylistCycle();
        // In "random" mode the order of all five ids is a permutation fixed by the seed, so
        // repeated runs give the same sequence.
        cycle.Configure(["a", "b", "c", "d", "e"], "random", seed, null);
        Assert.Equal(expected, Moves(cycle, 1, false, 5));
    }
}
