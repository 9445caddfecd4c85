/*
 * Holds the last status the protection service reported, which is checked for freshness and a
 * matching profile.
 */
namespace GalveRel.ShortcutProtection;

public sealed record ProtectionSnapshot(
    string State,
    bool Active,
    DateTimeOffset UpdatedAtUtc,
    string ProfileHash,
    string? Detail = null);
