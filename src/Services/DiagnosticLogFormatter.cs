namespace GalveRel.Client.Services;

public static class DiagnosticLogFormatter
{
    private static readonly string[] SecretNames = ["token", "password", "key", "clientuuid", "code"];

    /// <summary>
    /// The URL as it may be logged: without user info or fragment, and with the values of secret
    /// query parameters (tokens, passwords, keys, the client UUID) masked.
    /// </summary>
    public static string SafeUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "(invalid url)";
        var query = string.Join('&', uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
        {
            var name = pair.Split('=', 2)[0];
            return SecretNames.Any(secret => name.Contains(secret, StringComparison.OrdinalIgnoreCase)) ? name + "=***" : pair;
        }));
        return uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped) + (query.Length > 0 ? "?" + query : string.Empty);
    }
}
