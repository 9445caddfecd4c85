namespace GalveRel.Client.Services;

public static class ClientStateMigration
{
    internal const string LegacyStateKey = "ClientState";

    /// <summary>
    /// A state string left in the packaged-app settings under "ClientState" becomes the state file
    /// when none exists yet (an existing file wins), and is then removed from the settings, so it
    /// moves once.
    /// </summary>
    public static void MigrateLegacyData(IDictionary<string, object> values, string? directory = null)
    {
        if (!values.TryGetValue(LegacyStateKey, out var value)) return;
        var path = Path.Combine(directory ?? LocalDataProtection.DataDirectory, ClientStateStore.StateFileName);
        if (value is string json && !File.Exists(path)) JsonFileStore.WriteText(path, json);
        values.Remove(LegacyStateKey);
    }
}
