/*
 * Login response: all three members are required and set once at construction.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveRel.Client.Models;
public sealed class LoginResult {
    public required string Token { get; init; }
    public required FamilyInfo Family { get; init; }
    public required UserInfo User { get; init; }
}
