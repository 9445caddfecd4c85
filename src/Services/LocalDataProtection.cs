namespace GalveRel.Client.Services;

/// <summary>
/// The per-user folder that holds the client's state, cache, log and WebView2 profile.
/// </summary>
public static class LocalDataProtection
{
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveRel", "Client");

    /// <summary>
    /// The path of a file in the data folder; the folder is created on first use.
    /// </summary>
    public static string GetPath(string fileName)
    {
        Directory.CreateDirectory(DataDirectory);
        return Path.Combine(DataDirectory, fileName);
    }
}
