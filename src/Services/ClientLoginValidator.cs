using System.Net.Mail;

namespace GalveRel.Client.Services;

public static class ClientLoginValidator
{
    /// <summary>
    /// The message shown for a refused sign-in; a 422 shows the server's own message when it gave
    /// one.
    /// </summary>
    public static string MapServerFailure(int statusCode, string? serverMessage) => statusCode switch
    {
        401 => "The email address or password is incorrect.",
        403 => "This account is disabled. Contact the family administrator.",
        422 => string.IsNullOrWhiteSpace(serverMessage) ? "The sign-in details are incomplete." : serverMessage,
        _ => $"Sign-in failed (HTTP {statusCode})."
    };

    /// <summary>
    /// Only an explicit false disables an account; a server that does not report the flag leaves
    /// it allowed.
    /// </summary>
    public static bool IsAccountAllowed(bool? isActive) => isActive != false;

    /// <summary>
    /// Null when the API address can be used; otherwise the reason. HTTPS is required except for
    /// this machine's loopback address or when insecure addresses are allowed.
    /// </summary>
    public static string? ValidateEndpoint(string? endpoint, bool allowInsecure = false)
    {
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return "Enter a valid HTTP or HTTPS API address in Settings.";
        if (uri.Scheme == Uri.UriSchemeHttp && !allowInsecure && !uri.IsLoopback)
            return "The API address must use HTTPS. Allow insecure addresses in Settings to use HTTP.";
        return null;
    }

    /// <summary>
    /// The trimmed, lower-case address, or null when it is not a plain email address.
    /// </summary>
    public static string? Normalize(string? email)
    {
        var value = email?.Trim();
        return MailAddress.TryCreate(value, out var address) && address.Address == value && address.Host.Contains('.')
            ? value.ToLowerInvariant()
            : null;
    }
}
