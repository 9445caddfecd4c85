/*
 * Decides when a Mix playlist's video list is stale and reloads stale Mixes one at a time.
 * NeedsUpdate flags a Mix that has an Id and an UpdatedAt when its videos are absent, no loaded
 * version is recorded, or the server time is newer. CanApply lets a finished load be used only if
 * the playlist still has the same source and timestamp. The queue repeatedly takes the first
 * playlist that needs an update and awaits synchronize on it, starting over whenever RefreshAsync
 * is called during a run.
 */
using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

/// <summary>
/// Determines when a Mix playlist's video list should be reloaded from the server.
/// </summary>
public static class MixPlaylistSyncPolicy
{
    public static bool IsMix(PlaylistItem playlist) =>
        string.Equals(playlist.PlaylistType, "mix", StringComparison.OrdinalIgnoreCase);

    public static bool NeedsUpdate(
        PlaylistItem playlist,
        IReadOnlyDictionary<string, DateTimeOffset> versions,
        IReadOnlyDictionary<string, List<VideoItem>> videos)
    {
        // Example: UpdatedAt 10:05 with a recorded load at 10:00 gives true; equal times give
        // false unless the video list is missing.
        return IsMix(playlist) &&
            playlist.Id is { } id &&
            playlist.UpdatedAt is { } updatedAt &&
            (!videos.ContainsKey(id) || !versions.TryGetValue(id, out var loadedAt) || updatedAt > loadedAt);
    }

    public static bool CanApply(PlaylistItem requested, PlaylistItem? current)
    {
        // A null current means the playlist is gone, so the result is discarded; a changed
        // UpdatedAt means a newer version arrived during the load.
        return current is not null &&
            ClientContentCachePolicy.SamePlaylistSource(requested, current) &&
            requested.UpdatedAt == current.UpdatedAt;
    }
}

/// <summary>
/// Serializes Mix synchronization without discarding later server updates.
/// </summary>
public sealed class MixPlaylistSyncQueue(
    Func<IReadOnlyList<PlaylistItem>> playlists,
    Func<PlaylistItem, bool> needsUpdate,
    Func<PlaylistItem, Task> synchronize,
    Func<Exception, Task> logFailure)
{
    /// <summary>
    /// Bumped on every RefreshAsync so a running loop can tell that a newer request arrived.
    /// </summary>
    private int _generation;
    private Task _running = Task.CompletedTask;

    public Task RefreshAsync()
    {
        _generation++;
        // While a run is active, the caller gets that same task; the bumped generation makes the
        // loop look at every playlist again instead of starting a second loop.
        return _running.IsCompleted ? _running = RunAsync() : _running;
    }

    private async Task RunAsync()
    {
        // Playlists already tried in this generation are skipped, so one whose synchronize fails
        // or leaves it stale is not retried forever.
        var attempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var generation = _generation;

        try
        {
            while (true)
            {
                if (generation != _generation)
                {
                    attempted.Clear();
                    generation = _generation;
                }

                // The playlists and needsUpdate are read again on each pass, so changes made by
                // the previous synchronize are taken into account.
                var playlist = playlists()
                    .FirstOrDefault(item => item.Id is not null &&
                        !attempted.Contains(item.Id) &&
                        needsUpdate(item));

                if (playlist is null)
                    return;

                attempted.Add(playlist.Id!);
                try
                {
                    await synchronize(playlist);
                }
                catch (Exception ex)
                {
                    // One playlist's failure is logged and the loop moves on to the next one.
                    await logFailure(ex);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures from the playlists or needsUpdate delegates, which end the run.
            await logFailure(ex);
        }
    }
}
