/*
 * Holds the signed-in account's fields, each read from the camelCase JSON property named in its
 * JsonPropertyName attribute; the class only carries data and has no logic of its own.
 */
using System.Text.Json.Serialization;

namespace GalveRel.Client.Models;

/// <summary>
/// The signed-in account as SafeTubeApiClient.LoginAsync reports it.
/// </summary>
public sealed class UserInfo
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("firstName")] public string? FirstName { get; set; }
    [JsonPropertyName("lastName")] public string? LastName { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("isAdmin")] public bool IsAdmin { get; set; }
    /// <summary>
    /// Defaults to true, so a response that omits "isActive" leaves the account counted as active.
    /// </summary>
    [JsonPropertyName("isActive")] public bool IsActive { get; set; } = true;
    [JsonPropertyName("enableAutoPlay")] public bool EnableAutoPlay { get; set; }
    [JsonPropertyName("isAppAlwaysOnTop")] public bool IsAppAlwaysOnTop { get; set; }
    [JsonPropertyName("isPlayVideoOnlyFromList")] public bool IsPlayVideoOnlyFromList { get; set; }
    /// <summary>
    /// Null when the JSON omits the time or sends null.
    /// </summary>
    [JsonPropertyName("lastLoginAt")] public DateTimeOffset? LastLoginAt { get; set; }
}
