/*
 * Builds a readable shortcut-protection status from three inputs: the status.json snapshot under
 * common application data, the Windows edition from the registry, and a profile hash of the
 * endpoint and client UUID. These are passed to ProtectionPolicy.Describe with the current UTC
 * time. A missing file leaves the snapshot null. A read or parse failure is logged and returns a
 * fixed "unconfirmed" message instead.
 */
using System.Text.Json;
using Microsoft.Win32;
using GalveRel.ShortcutProtection;

namespace GalveRel.Client.Services;

public static class ShortcutProtectionStatusReader
{
    public static async Task<string> ReadAsync(bool requested, bool hookActive, string? endpoint, Guid clientUuid)
    {
        ProtectionSnapshot? snapshot = null;
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalveRel", "ShortcutProtection", "status.json");
        try
        {
            if (File.Exists(path))
            {
                var text = await File.ReadAllTextAsync(path);
                snapshot = JsonSerializer.Deserialize<ProtectionSnapshot>(text);
            }
        }
        catch (Exception exception)
        {
            await AppLogger.WriteExceptionAsync("shortcuts.status_read_failed", exception);
            return "The protection status could not be read. Shortcut blocking or restoration is unconfirmed";
        }

        // A missing key, or an EditionID that is not a string, passes null to SupportedEdition.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return ProtectionPolicy.Describe(
            requested,
            hookActive,
            ProtectionPolicy.SupportedEdition(key?.GetValue("EditionID") as string),
            snapshot,
            ProtectionPolicy.ProfileHash(endpoint, clientUuid),
            DateTimeOffset.UtcNow);
    }
}
