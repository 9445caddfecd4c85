namespace GalveRel.Client.Services;

public static class ClientIdentityRepair
{
    /// <summary>
    /// The id a repair settled on: the primary copy, else the backup; null when both were lost, so
    /// the caller creates a new one.
    /// </summary>
    public static Guid? Resolve(IdentityRepairResult result) => result.Primary ?? result.Backup;
}
