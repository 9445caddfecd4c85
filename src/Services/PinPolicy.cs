/*
 * Checks the PIN before leaving child mode. The policy's PinRequired flag decides this when it is
 * set; otherwise a verifier or a plain Pin turns protection on. A verifier is checked by running
 * PBKDF2-SHA256 and comparing the result in constant time, while a plain Pin is accepted only when
 * PinRequired is unset.
 */
using System.Security.Cryptography;
using GalveRel.Client.Models;

namespace GalveRel.Client.Services;

/// <summary>
/// Applies server-controlled PIN protection to local child-mode exits.
/// </summary>
public static class PinPolicy
{
    public static bool RequiresPin(WhitelistInfo? policy) =>
        policy is not null && (policy.PinRequired ?? (
                !string.IsNullOrEmpty(policy.PinVerifier) ||
                !string.IsNullOrEmpty(policy.Pin)));

    public static bool CanExit(WhitelistInfo? currentPolicy, string input)
    {
        if (!RequiresPin(currentPolicy))
            return true;

        var verifier = currentPolicy?.PinVerifier;
        // With no verifier, an explicit PinRequired of true rejects every input.
        if (string.IsNullOrEmpty(verifier))
            return currentPolicy?.PinRequired is null &&
                !string.IsNullOrEmpty(currentPolicy?.Pin) &&
                string.Equals(currentPolicy.Pin, input, StringComparison.Ordinal);

        try
        {
            // Expected form: $galverel$1$iterations$base64 salt$base64 hash, where the empty first
            // part comes from the leading '$'.
            var parts = verifier.Split('$');
            // Anything other than six parts with this tag and version, or an iteration count
            // outside 100,000 to 1,000,000, is rejected before any hashing.
            if (parts.Length != 6 || parts[1] != "galverel" || parts[2] != "1" ||
                !int.TryParse(parts[3], out var iterations) || iterations is < 100_000 or > 1_000_000)
                return false;
            var salt = Convert.FromBase64String(parts[4]);
            var expected = Convert.FromBase64String(parts[5]);
            // Only a 16-byte salt and a 32-byte hash are accepted, matching the 32-byte output
            // derived below.
            if (salt.Length != 16 || expected.Length != 32)
                return false;
            var actual = Rfc2898DeriveBytes.Pbkdf2(input, salt, iterations, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException)
        {
            // Malformed base64 in the salt or hash means no exit.
            return false;
        }
    }
}
