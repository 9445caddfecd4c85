/*
 * Poll is called repeatedly with the device policy and the local time. It returns the notice for
 * today's configured shutdown time. The object keeps state across calls. _warningKey marks the
 * countdown currently shown, and the reset value in the notice is true when a new countdown
 * starts. _requested records countdowns whose shutdown time has been reached, so each one is
 * triggered only once. MarkRequestFailed is called after that trigger and changes the message that
 * later polls return.
 */
using GalveRel.Client.Models;
namespace GalveRel.Client.Services;

public sealed class ShutdownCountdown
{
    /// <summary>
    /// Entries are never removed, so each device and shutdown-time pair fires at most once for the
    /// lifetime of this object.
    /// </summary>
    private readonly HashSet<string> _requested = [];
    private string? _warningKey;
    private string? _failedKey;

    /// <summary>
    /// The failure message appears only while the failed key equals the key of an already requested
    /// shutdown.
    /// </summary>
    public void MarkRequestFailed() => _failedKey = _warningKey;

    public ShutdownNotice Poll(WhitelistInfo? device, DateTime localNow)
    {
        var weekend = localNow.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        var text = weekend ? device?.ShutdownTimeWeekends : device?.ShutdownTimeWeekdays;

        // Any of these conditions clears the countdown: an inactive device, shutdown disabled, or
        // a time for the current day type that cannot be parsed.
        if (device?.IsActive != true || !device.ShutdownComputerAtShutdownTime || !TimeOnly.TryParse(text, out var time))
        {
           _warningKey = null;
           return new(null, false, false, false);
        }

        // Built from today's date, so a time already past today gives a negative count and reaches
        // the immediate branch on the first poll.
        var shutdownAt = localNow.Date + time.ToTimeSpan();
        // The round-trip ("O") timestamp in the key makes a new day or a changed time start a
        // fresh countdown.
        var key = $"{device.Id}:{shutdownAt:O}";
        if (_requested.Contains(key))
        {
             return new(_failedKey == key ? "Could not send the shutdown request. Check the logs." : "Shutdown request sent", true, false, false);
        }

        // Rounded up, so 59.2 seconds left counts as 60.
        var seconds = (int)Math.Ceiling((shutdownAt - localNow).TotalSeconds);
        if (seconds > 600)
        {
            _warningKey = null;
            return new(null, false, false, false);
        }

        // Reset is true only on the first poll of a new key inside the 600-second window.
        var reset = _warningKey != key;
        _warningKey = key;
        if (seconds <= 0)
        {
            // Recording the key here makes later polls take the early branch above, so the fourth
            // value is true only once per key.
            _requested.Add(key);
            return new("Shutting down…", true, reset, true);
        }
        if (seconds <= 10)
        {
            return new($"Shutting down in {seconds} seconds", true, reset, false);
        }

        // Minutes are rounded up, so 125 seconds shows as 3 minutes.
        return new($"Windows will shut down in {(int)Math.Ceiling(seconds / 60d)} minutes (local time {time:HH:mm})", false, reset, false);
    }
}
