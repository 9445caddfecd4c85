using System.Text.Json;

namespace GalveRel.Client.Services;

/// <summary>
/// Shared file access of the local stores: a missing, unreadable or corrupt file reads as null,
/// and every write goes to a temp file that then replaces the target, so a reader never sees a
/// half-written file.
/// </summary>
internal static class JsonFileStore
{
    public static async Task<T?> ReadAsync<T>(string path) where T : class
    {
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static Task WriteAsync<T>(string path, T value) => WriteTextAsync(path, JsonSerializer.Serialize(value));

    public static async Task WriteTextAsync(string path, string text)
    {
        var temp = TempPath(path);
        await File.WriteAllTextAsync(temp, text);
        File.Move(temp, path, overwrite: true);
    }

    public static void WriteText(string path, string text)
    {
        var temp = TempPath(path);
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// A unique temp name per write, so overlapping saves of one file never share a temp file.
    /// </summary>
    private static string TempPath(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        return $"{path}.{Guid.NewGuid():N}.tmp";
    }
}
