namespace GalveRel.Client.Services;

/// <summary>
/// Turns the media reports of the page script into playback decisions. Completed ('ended') and
/// Failed ('error', 'unavailable') come once per video; Playing and Paused only when the reported
/// state changes; Stalled once when 'playing' or 'waiting' reports show no progress of
/// currentTime for StallTimeoutSeconds. Duration and readyState do not affect the decision.
/// </summary>
public sealed class MediaPlaybackMonitor
{
    /// <summary>
    /// Seconds without progress before playback counts as stalled.
    /// </summary>
    public const double StallTimeoutSeconds = 30;

    private bool _observed;
    private string? _videoKey;
    private string? _state;
    private bool _terminalReported;
    private bool _stallReported;
    private double _progressTime;
    private double _progressAt;

    /// <summary>
    /// Forgets the video and its state; the stall clock restarts at now with the position at 0.
    /// </summary>
    public void Reset(double now)
    {
        _observed = false;
        _videoKey = null;
        _state = null;
        _terminalReported = false;
        RestartStallClock(now, 0);
    }

    public MediaPlaybackDecision Observe(string? videoKey, string? state, double currentTime, double duration, int readyState, double now)
    {
        // A different key is a new video. Its stall clock starts with its first report, except
        // for the first report after Reset, which keeps the clock Reset started.
        if (!_observed || !string.Equals(videoKey, _videoKey, StringComparison.Ordinal))
        {
            if (_observed) RestartStallClock(now, currentTime);
            _observed = true;
            _videoKey = videoKey;
            _state = null;
            _terminalReported = false;
        }
        var previous = _state;
        _state = state;
        switch (state)
        {
            case "ended" or "error" or "unavailable":
                if (_terminalReported) return MediaPlaybackDecision.None;
                _terminalReported = true;
                return state == "ended" ? MediaPlaybackDecision.Completed : MediaPlaybackDecision.Failed;
            case "playing" or "waiting":
                // Any change of currentTime (seeking included) is progress; resuming after a pause
                // or another state also restarts the clock, so paused time never counts.
                if (currentTime != _progressTime || previous is not (null or "playing" or "waiting"))
                    RestartStallClock(now, currentTime);
                else if (!_stallReported && now - _progressAt >= StallTimeoutSeconds)
                {
                    _stallReported = true;
                    return MediaPlaybackDecision.Stalled;
                }
                return state == "playing" && previous != "playing" ? MediaPlaybackDecision.Playing : MediaPlaybackDecision.None;
            case "paused":
                return previous != "paused" ? MediaPlaybackDecision.Paused : MediaPlaybackDecision.None;
            default:
                return MediaPlaybackDecision.None;
        }
    }

    private void RestartStallClock(double now, double currentTime)
    {
        _progressTime = currentTime;
        _progressAt = now;
        _stallReported = false;
    }
}
