/*
 * Holds the client's mutable state: endpoint, signed-in family and user, the device's whitelist
 * policy, usage counters and local settings. When written with System.Text.Json, Token is left out
 * because of JsonIgnore, and Whitelist is stored under the key "Device". FamilyInfo, WhitelistInfo
 * and ClientSettings are nested inside it. Properties left out of the JSON keep their initializer
 * values, such as the endpoint and the autoplay defaults.
 */
using System.Text.Json.Serialization;
namespace GalveRel.Client.Models;

public sealed class ClientState
{
    public string EndpointUrl { get; set; } = "https://service.example/";
    public string? LastLoginEmail { get; set; }
    public FamilyInfo? Family { get; set; }
    public UserInfo? User { get; set; }
    /// <summary>
    /// The JSON key stays "Device" whatever the C# property is called, so renaming the attribute
    /// breaks reading JSON written earlier.
    /// </summary>
    [JsonPropertyName("Device")] public WhitelistInfo? Whitelist { get; set; }
    public string? UsageDate { get; set; }
    public int UsageMinutes { get; set; }
    public long UsageSeconds { get; set; }
    public DateTimeOffset? LastObservedUtc { get; set; }
    public int? TrustedUtcOffsetMinutes { get; set; }
    /// <summary>
    /// Never serialized, so after deserialization Token is null until something assigns it again.
    /// </summary>
    [JsonIgnore] public string? Token { get; set; }
    /// <summary>
    /// Non-null when the key is absent from the JSON, because the initializer runs before
    /// deserialization; an explicit null in the JSON still sets it to null.
    /// </summary>
    public ClientSettings Settings { get; set; } = new();
    public bool AllowInsecureEndpoint { get; set; }
    public string? YoutubeSearchQuery { get; set; }
}

public sealed class FamilyInfo
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}

public sealed class WhitelistInfo
{
    public Guid? ClientUuid { get; set; }
    public Guid? ClientId { get; set; }
    public string? ClientName { get; set; }
    public bool? ClientIsActive { get; set; }
    public bool? ProfileIsActive { get; set; }
    public bool WatchOnlyMode { get; set; }
    public bool EnablePlaybackSchedule { get; set; }
    public bool BlockSystemShortcuts { get; set; }
    public Guid Id { get; set; }
    public Guid FamilyId { get; set; }
    public string? Name { get; set; }
    public int? DailyMaxScreenTimeWeekdays { get; set; }
    public int? DailyMaxScreenTimeWeekends { get; set; }
    public string? StartTimeWeekdays { get; set; }
    public string? EndTimeWeekdays { get; set; }
    public string? StartTimeWeekends { get; set; }
    public string? EndTimeWeekends { get; set; }
    public string? ShutdownTimeWeekdays { get; set; }
    public string? ShutdownTimeWeekends { get; set; }
    public bool ShutdownComputerAtShutdownTime { get; set; }
    public string? PlaylistMode { get; set; }
    public Guid? DefaultPlaylistId { get; set; }
    public string? Pin { get; set; }
    public bool? PinRequired { get; set; }
    public string? PinVerifier { get; set; }
    public bool AllowOverrideByClient { get; set; }
    public bool IsOverrideWhitelistPinSeting { get; set; }
    /// <summary>
    /// These two use snake_case keys while the other members keep their C# names.
    /// </summary>
    [JsonPropertyName("policy_version")] public string? PolicyVersion { get; set; }
    [JsonPropertyName("policy_sources")] public Dictionary<string, string>? PolicySources { get; set; }
    public bool IsActive { get; set; }
    public bool EnableAutoPlay { get; set; }
    public bool IsAutoPlayOnly { get; set; }
    public bool IsAppAlwaysOnTop { get; set; }
    public bool IsPlayVideoOnlyFromList { get; set; }
    /// <summary>
    /// A name that is blank or only whitespace falls back to the Guid text, so a Name of " "
    /// displays as the Id.
    /// </summary>
    public override string ToString() => !string.IsNullOrWhiteSpace(Name) ? Name : Id.ToString();
    /// <summary>
    /// These three defaults apply whenever the JSON omits the keys: sequential mode, looping on,
    /// and an empty order list.
    /// </summary>
    public string AutoplayPlaylistMode { get; set; } = "sequential";
    public bool AutoplayLoop { get; set; } = true;
    public List<string> AutoplayPlaylistOrder { get; set; } = new();
}

/// <summary>
/// Local preferences chosen in the settings dialog; a null Theme follows the system theme.
/// </summary>
public sealed class ClientSettings
{
    public bool StartInAppSettingsNavigation { get; set; }
    public string? Theme { get; set; }
    public string? CurrentLanguage { get; set; }
}
