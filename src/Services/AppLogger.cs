using System.Text;

namespace GalveRel.Client.Services;

/// <summary>
/// Appends one line per event to client.log in the data folder. Writes are serialized, and a
/// failed write is dropped: logging never throws to the caller.
/// </summary>
public static class AppLogger
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static string? _path;

    public static void Initialize()
    {
        try { _path = LocalDataProtection.GetPath("client.log"); }
        catch { _path = null; }
    }

    public static Task WriteAsync(string eventName, string? details = null)
        => AppendAsync(eventName + (string.IsNullOrEmpty(details) ? string.Empty : " " + details));

    public static Task WriteEventAsync(string eventName, params (string Key, string? Value)[] fields)
        => AppendAsync(eventName + Format(fields));

    public static Task WriteExceptionAsync(string eventName, Exception exception, params (string Key, string? Value)[] fields)
        => AppendAsync(eventName + Format(fields) + Format([("error", exception.GetType().Name), ("message", exception.Message)]));

    /// <summary>
    /// Scheme, host and port only, so paths, queries and credentials stay out of the log.
    /// </summary>
    public static string DescribeEndpoint(string? endpoint)
        => Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ? $"{uri.Scheme}://{uri.Host}:{uri.Port}" : "(invalid)";

    /// <summary>
    /// Keeps the first character of the local part and the domain: "anna@example.com" gives
    /// "a***@example.com".
    /// </summary>
    public static string MaskEmail(string? email)
    {
        var at = email?.IndexOf('@') ?? -1;
        return at > 0 ? email![0] + "***" + email[at..] : "***";
    }

    private static string Format((string Key, string? Value)[] fields)
    {
        var text = new StringBuilder();
        foreach (var (key, value) in fields)
            text.Append(' ').Append(key).Append('=').Append(value?.ReplaceLineEndings(" ") ?? "-");
        return text.ToString();
    }

    private static async Task AppendAsync(string line)
    {
        if (_path is null) return;
        try
        {
            await Gate.WaitAsync();
            try { await File.AppendAllTextAsync(_path, $"{DateTimeOffset.UtcNow:O} {line}{Environment.NewLine}"); }
            finally { Gate.Release(); }
        }
        catch
        {
            // A log that cannot be written must not break the operation being logged.
        }
    }
}
