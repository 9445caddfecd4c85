using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

/// <summary>
/// Keeps the client state as JSON and the client UUID in the data folder (or the given folder).
/// The token is never stored, so it never comes back from a load.
/// </summary>
public sealed class ClientStateStore
{
    internal const string StateFileName = "client-state.json";
    private readonly string _statePath;
    private readonly string _identityPath;

    public ClientStateStore(string? directory = null)
    {
        directory ??= LocalDataProtection.DataDirectory;
        _statePath = Path.Combine(directory, StateFileName);
        // The same file as the installation id, so both startup paths yield one client UUID.
        _identityPath = Path.Combine(directory, "installation-id.txt");
    }

    /// <summary>
    /// A missing or unreadable state file gives a new state.
    /// </summary>
    public async Task<ClientState> LoadAsync() => await JsonFileStore.ReadAsync<ClientState>(_statePath) ?? new ClientState();

    public Task SaveAsync(ClientState state) => JsonFileStore.WriteAsync(_statePath, state);

    /// <summary>
    /// Usage counters, observed time and the remembered email live in the same file; the whole
    /// state is written, so an overlapping full save is never replaced by older values.
    /// </summary>
    public Task SaveRuntimeStateAsync(ClientState state) => SaveAsync(state);

    public Task<Guid> GetOrCreateClientUuidAsync() => ClientInstallation.GetOrCreateAsync(_identityPath);

    public IdentityRepairResult RepairIdentityFromBackup() => ClientInstallation.Repair(_identityPath);
}
