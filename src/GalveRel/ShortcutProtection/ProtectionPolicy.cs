/*
 * Builds a profile fingerprint and an edition check, then turns the requested setting, the hook
 * result and the protection service's last snapshot into one status message. The checks run in
 * priority order: a failed restore and stale or mismatched active blocking come before the off
 * state and the per-state reasons.
 */
using System.Security.Cryptography;
using System.Text;

namespace GalveRel.ShortcutProtection;

public static class ProtectionPolicy
{
    public static string ProfileHash(string endpoint, Guid localId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            new Uri(endpoint).AbsoluteUri.TrimEnd('/') + "|" + localId.ToString("D"))));

    /// <summary>
    /// The prefix match ignores case, so a value such as "EnterpriseS" passes; null counts as
    /// unsupported.
    /// </summary>
    public static bool SupportedEdition(string? edition) =>
        edition is not null && (
            edition.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase) ||
            edition.StartsWith("Education", StringComparison.OrdinalIgnoreCase) ||
            edition.StartsWith("IoTEnterprise", StringComparison.OrdinalIgnoreCase));

    public static string Describe(bool requested, bool hookActive, bool supportedEdition,
        ProtectionSnapshot? snapshot, string profileHash, DateTimeOffset now)
    {
        // A snapshot is fresh if it was updated within the last 20 seconds and is at most 5
        // seconds in the future, which allows for some clock skew; a snapshot 25 s old is stale.
        bool fresh = snapshot is not null &&
            now - snapshot.UpdatedAtUtc <= TimeSpan.FromSeconds(20) &&
            snapshot.UpdatedAtUtc <= now + TimeSpan.FromSeconds(5);

        if (snapshot?.State == "restore_failed")
        {
            return "System shortcut restoration failed. Shortcuts may still be blocked; ask an administrator to restore them";
        }

        // If a stale snapshot still reports active, blocking may remain with nothing live to lift
        // it, so this check outranks the requested flag.
        if (!fresh && snapshot?.Active == true)
        {
            return "The protection status is stale. Shortcut restoration cannot be confirmed. Check the protection service";
        }

        if (fresh && snapshot!.Active && snapshot.ProfileHash != profileHash)
        {
            return "System shortcut blocking is still active, but the service configuration does not match this client";
        }

        if (!requested && fresh && snapshot!.Active)
        {
            return "Disable requested. Waiting for the protection service to restore system shortcuts";
        }

        if (!requested)
        {
            return "System shortcut blocking: off";
        }

        string shortcuts = hookActive
            ? "Standard shortcuts are blocked"
            : "Standard shortcut blocking failed";
        if (!supportedEdition)
        {
            return shortcuts + "; this Windows edition does not support blocking Ctrl+Alt+Del";
        }

        // From here on, snapshot is non-null: fresh implies it, and the short-circuit skips the
        // hash check when the snapshot is not fresh.
        if (!fresh || snapshot!.ProfileHash != profileHash)
        {
            return shortcuts + "; the protection service is not ready; Ctrl+Alt+Del blocking is unconfirmed";
        }

        if (snapshot.Active)
        {
            return shortcuts + "; Windows system shortcut blocking is active";
        }

        // Unknown states are shown as the reason unchanged.
        string reason = snapshot.State switch
        {
            "administrator_exempt" => "This is an administrator account. Use a dedicated standard user account",
            "waiting_for_app" => "The configured client and viewing account were not detected",
            "unavailable" => "The component is not configured, rules could not be applied, or the server is unavailable",
            "disabled" => "System protection is disabled in the client policy",
            "stopped" => "The protection service has stopped",
            _ => snapshot.State
        };
        return shortcuts + $"; system protection is inactive ({reason})";
    }
}
