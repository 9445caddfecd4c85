/*
 * Tests the files the client keeps on disk, each test working in its own temporary directory.
 * ClientStateStore saves state as client-state.json without the token and loads a fresh state from
 * a corrupt file. ClientContentCacheStore round-trips its dictionaries with case-insensitive keys
 * and loads null when no file exists. The installation id lives in installation-id.txt with a
 * ".bak" copy, and either file is rewritten from the other. A legacy settings migration moves the
 * "ClientState" value into the state file once.
 */
using GalveRel.Client.Models;
using GalveRel.Client.Services;
using Xunit;

namespace GalveRel.Client.Tests;

public sealed class ClientStateStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with a fresh empty
    /// directory, which Dispose deletes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The backup id file is this path plus ".bak", as the repair tests show.
    /// </summary>
    private string PrimaryIdPath => Path.Combine(_dir, "installation-id.txt");

    [Fact]
    public async Task State_RoundTripsWithoutToken()
    {
        await new ClientStateStore(_dir).SaveAsync(new ClientState
        {
            Token = "secret", LastLoginEmail = "a@example.com", UsageSeconds = 900,
            Whitelist = new WhitelistInfo { Name = "Kids" }, Settings = new ClientSettings { Theme = "Dark" }
        });

        var loaded = await new ClientStateStore(_dir).LoadAsync();

        Assert.Null(loaded.Token);
        Assert.Equal(("a@example.com", 900L, "Kids", "Dark"), (loaded.LastLoginEmail, loaded.UsageSeconds, loaded.Whitelist?.Name, loaded.Settings.Theme));
        // The token is neither restored on load nor present anywhere in the saved file text.
        Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(_dir, "client-state.json")));
    }

    [Fact]
    public async Task State_CorruptFile_LoadsAsNewState()
    {
        File.WriteAllText(Path.Combine(_dir, "client-state.json"), "{ not json");

        var loaded = await new ClientStateStore(_dir).LoadAsync();

        Assert.Null(loaded.LastLoginEmail);
    }

    [Fact]
    public async Task Cache_RoundTripsWithCaseInsensitiveKeys()
    {
        await new ClientContentCacheStore(_dir).SaveAsync(new ClientContentCache
        {
            PlaylistVideos = { ["PL-a"] = [new VideoItem { Id = "v1" }] },
            PlaylistVideoVersions = { ["PL-a"] = DateTimeOffset.UnixEpoch }
        });

        var loaded = await new ClientContentCacheStore(_dir).LoadAsync();

        // An entry saved under "PL-a" is found as "pl-A", so the loaded dictionaries compare keys
        // without regard to case.
        Assert.Equal("v1", loaded!.PlaylistVideos["pl-A"].Single().Id);
        Assert.True(loaded.PlaylistVideoVersions.ContainsKey("PL-A"));
    }

    [Fact]
    public async Task Cache_MissingFile_LoadsAsNull()
        => Assert.Null(await new ClientContentCacheStore(_dir).LoadAsync());

    [Fact]
    public async Task ClientUuid_IsKeptAcrossRestarts()
    {
        var first = await new ClientStateStore(_dir).GetOrCreateClientUuidAsync();

        // Two separate store instances return the same id, so the id is read back from disk rather
        // than created again.
        Assert.Equal(first, await new ClientStateStore(_dir).GetOrCreateClientUuidAsync());
    }

    [Fact]
    public async Task ClientUuid_PrimaryLost_IsRestoredFromBackup()
    {
        var id = await ClientInstallation.GetOrCreateAsync(PrimaryIdPath);
        File.Delete(PrimaryIdPath);

        // With only the backup left, the result reports no primary id and the backup's id, and the
        // primary file is rewritten with it.
        var result = new ClientStateStore(_dir).RepairIdentityFromBackup();

        Assert.Equal(new IdentityRepairResult(null, id), result);
        Assert.Equal(id, ClientIdentityRepair.Resolve(result));
        Assert.Equal(id, Guid.Parse(File.ReadAllText(PrimaryIdPath)));
    }

    [Fact]
    public async Task ClientUuid_BackupLost_IsRewrittenFromPrimary()
    {
        var id = await ClientInstallation.GetOrCreateAsync(PrimaryIdPath);
        File.Delete(PrimaryIdPath + ".bak");

        // With only the primary left, the result reports the primary's id and no backup id, and
        // the backup file is rewritten.
        var result = new ClientStateStore(_dir).RepairIdentityFromBackup();

        Assert.Equal(new IdentityRepairResult(id, null), result);
        Assert.Equal(id, Guid.Parse(File.ReadAllText(PrimaryIdPath + ".bak")));
    }

    [Fact]
    public void ClientUuid_BothLost_ResolvesToNull()
        => Assert.Null(ClientIdentityRepair.Resolve(new ClientStateStore(_dir).RepairIdentityFromBackup()));

    [Fact]
    public async Task Migration_MovesLegacyStateOnce()
    {
        // The legacy value is the state serialized as a JSON string under the "ClientState" key.
        var values = new Dictionary<string, object> { ["ClientState"] = """{"LastLoginEmail":"old@example.com"}""" };

        ClientStateMigration.MigrateLegacyData(values, _dir);

        // Migration removes the key from the legacy values and writes its state to the state file.
        Assert.Empty(values);
        Assert.Equal("old@example.com", (await new ClientStateStore(_dir).LoadAsync()).LastLoginEmail);
    }

    [Fact]
    public async Task Migration_ExistingStateFileWins()
    {
        await new ClientStateStore(_dir).SaveAsync(new ClientState { LastLoginEmail = "new@example.com" });
        var values = new Dictionary<string, object> { ["ClientState"] = """{"LastLoginEmail":"old@example.com"}""" };

        ClientStateMigration.MigrateLegacyData(values, _dir);

        // The legacy key is removed even though an existing state file is kept unchanged.
        Assert.Empty(values);
        Assert.Equal("new@example.com", (await new ClientStateStore(_dir).LoadAsync()).LastLoginEmail);
    }
}
