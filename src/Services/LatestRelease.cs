namespace PrivoTix.Launcher.Services;

/// <summary>
/// Latest release as read from a feed; only Version is always set, every other field may be null.
/// </summary>
internal sealed record LatestRelease(
    string Version,
    string? DisplayVersion,
    string? DownloadUrl,
    string? Sha256,
    long? Size,
    string? Notes,
    string? Published)
{
    // For per-file feeds (keyvalue-cod4): remote file path -> sha256.
    public Dictionary<string, string> FileHashes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
