namespace GalveRel.Client.Services;

/// <summary>
/// Steps through the autoplay playlists one playlist at a time, in list order or, in "random"
/// mode, in an order shuffled deterministically by the seed (the whitelist id), so the same
/// whitelist always gets the same order.
/// </summary>
public sealed class AutoplayPlaylistCycle
{
    private List<string> _order = [];
    private string? _current;

    /// <summary>
    /// True after a move ran past either end with loop off; the next successful move clears it.
    /// </summary>
    public bool Completed { get; private set; }

    /// <summary>
    /// Forgets the position and the completion, so the next move starts fresh.
    /// </summary>
    public void Reset()
    {
        _current = null;
        Completed = false;
    }

    /// <summary>
    /// Sets the playlists (blank ids are left out). The position is kept unless a resume id from
    /// the list is given, which becomes the current playlist so the next move goes on after it.
    /// </summary>
    public void Configure(IEnumerable<string?> playlistIds, string? mode, string seed, string? resumeAfterPlaylistId)
    {
        var ids = playlistIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id!).ToList();
        _order = string.Equals(mode, "random", StringComparison.OrdinalIgnoreCase)
            ? ids.OrderBy(id => StableHash(seed + "\n" + id)).ThenBy(id => id, StringComparer.Ordinal).ToList()
            : ids;
        if (_order.FirstOrDefault(id => string.Equals(id, resumeAfterPlaylistId, StringComparison.OrdinalIgnoreCase)) is { } resume)
            _current = resume;
    }

    /// <summary>
    /// Moves one playlist forward (1) or back (-1). From a fresh start, forward gives the first
    /// playlist and back the last. Past either end it wraps when loop is on; otherwise it
    /// returns null, sets Completed and stays on the current playlist.
    /// </summary>
    public string? Move(int direction, bool loop)
    {
        if (_order.Count == 0) return null;
        var index = _current is null ? -1 : _order.IndexOf(_current);
        var next = index < 0 ? (direction > 0 ? 0 : _order.Count - 1) : index + direction;
        if (next < 0 || next >= _order.Count)
        {
            if (!loop)
            {
                Completed = true;
                return null;
            }
            next = (next + _order.Count) % _order.Count;
        }
        Completed = false;
        return _current = _order[next];
    }

    /// <summary>
    /// FNV-1a over the UTF-16 characters, mixed by the MurmurHash3 finalizer so the seed changes
    /// the order; unlike string.GetHashCode it is the same in every process.
    /// </summary>
    private static uint StableHash(string text)
    {
        var hash = 2166136261u;
        foreach (var c in text) hash = (hash ^ c) * 16777619u;
        hash = (hash ^ (hash >> 16)) * 0x85ebca6bu;
        hash = (hash ^ (hash >> 13)) * 0xc2b2ae35u;
        return hash ^ (hash >> 16);
    }
}
