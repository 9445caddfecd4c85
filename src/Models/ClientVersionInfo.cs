/*
 * Version-check result with the latest version, download link, server time and UTC offset, any of
 * which may be absent.
 */
namespace GalveRel.Client.Models;

public sealed class ClientVersionInfo
{
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public DateTimeOffset? ServerTimeUtc { get; set; }
    public int? ServerUtcOffsetMinutes { get; set; }
}
