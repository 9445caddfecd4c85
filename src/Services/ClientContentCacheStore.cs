using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

/// <summary>
/// Keeps the offline content cache as JSON in the data folder (or the given folder).
/// </summary>
public sealed class ClientContentCacheStore
{
    private readonly string _path;

    public ClientContentCacheStore(string? directory = null)
        => _path = Path.Combine(directory ?? LocalDataProtection.DataDirectory, "content-cache.json");

    /// <summary>
    /// A missing or corrupt cache gives null. The playlist dictionaries are re-wrapped, because
    /// deserialization creates them with case-sensitive keys.
    /// </summary>
    public async Task<ClientContentCache?> LoadAsync()
    {
        var cache = await JsonFileStore.ReadAsync<ClientContentCache>(_path);
        if (cache is null) return null;
        cache.PlaylistVideos = new(cache.PlaylistVideos, StringComparer.OrdinalIgnoreCase);
        cache.PlaylistVideoVersions = new(cache.PlaylistVideoVersions, StringComparer.OrdinalIgnoreCase);
        return cache;
    }

    public Task SaveAsync(ClientContentCache cache) => JsonFileStore.WriteAsync(_path, cache);
}
