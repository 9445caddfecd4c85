namespace GalveRel.Client.Services;

/// <summary>
/// What an identity repair found: the id read from the primary file and from its backup (null
/// when that file was missing or unreadable), before the lost copy was rewritten.
/// </summary>
public sealed record IdentityRepairResult(Guid? Primary, Guid? Backup);

/// <summary>
/// A client id kept in a file and in a backup beside it (path + ".bak"), so it survives restarts
/// and the loss of either file.
/// </summary>
public static class ClientInstallation
{
    /// <summary>
    /// The stored id, repaired from the surviving copy; with neither file a new id is written to
    /// both.
    /// </summary>
    public static async Task<Guid> GetOrCreateAsync(string path)
    {
        if (ClientIdentityRepair.Resolve(Repair(path)) is Guid id) return id;
        id = Guid.NewGuid();
        await JsonFileStore.WriteTextAsync(path, id.ToString("D"));
        await JsonFileStore.WriteTextAsync(path + ".bak", id.ToString("D"));
        return id;
    }

    /// <summary>
    /// The primary wins: a lost or differing backup is rewritten from it, and a lost primary is
    /// restored from the backup. With neither file nothing is written.
    /// </summary>
    public static IdentityRepairResult Repair(string path)
    {
        var result = new IdentityRepairResult(Read(path), Read(path + ".bak"));
        if (result.Primary is Guid primary && result.Backup != primary)
            JsonFileStore.WriteText(path + ".bak", primary.ToString("D"));
        else if (result.Primary is null && result.Backup is Guid backup)
            JsonFileStore.WriteText(path, backup.ToString("D"));
        return result;
    }

    private static Guid? Read(string path)
    {
        try { return Guid.TryParse(File.ReadAllText(path).Trim(), out var id) ? id : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
