/*
 * Fetches a catalogue item's update feed and turns it into a LatestRelease. ReadAsync adds a
 * timestamp query parameter to get past caches, downloads the text with the shared Http.Client,
 * and picks a parser from the feed's Type: one reads JSON, and two read key=value text through the
 * shared KeyValues helper. It returns null when there is no feed url or no version, and it throws
 * on an unknown type. A catalogue install url then replaces the download url.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace PrivoTix.Launcher.Services;

internal static class Feeds
{
    public static async Task<LatestRelease?> ReadAsync(CatalogItem item, CancellationToken ct)
    {
        var spec = item.Feed;
        if (spec is null || string.IsNullOrEmpty(spec.Url)) return null;
        // A url that already has a query string gets the stamp after "&", so "?a=1" becomes
        // "?a=1&t=<seconds>".
        var sep = spec.Url.Contains('?') ? "&" : "?";
        var uncached = spec.Url + sep + "t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Network, cancellation and parse exceptions are not caught here; they reach the caller.
        var text = await Http.Client.GetStringAsync(uncached, ct);
        var latest = spec.Type switch
        {
            "version-json" or "latest-json" => FromJson(text, spec.Url),
            "keyvalue-cod4" => FromCod4(text),
            "keyvalue-frontline" => FromFrontline(text),
            _ => throw new NotSupportedException("Unknown feed type " + spec.Type)
        };
        if (latest is null) return null;
        // A catalogue install url (with {version}) overrides whatever the feed advertises.
        if (!string.IsNullOrEmpty(item.Install?.Url))
            latest = latest with { DownloadUrl = item.Install.Url.Replace("{version}", latest.Version) };
        return latest;
    }

    // JSON feed: { version, url | setup, sha256, size, notes, published }
    private static LatestRelease? FromJson(string text, string feedUrl)
    {
        // Parse throws on malformed JSON, and AsObject throws if the root is not an object.
        var node = JsonNode.Parse(text)?.AsObject(); if (node is null) return null;
        var version = node["version"]?.ToString(); if (string.IsNullOrWhiteSpace(version)) return null;
        // "url" wins over "setup" when both are present.
        var url = node["url"]?.ToString() ?? node["setup"]?.ToString();
        // Relative paths resolve against the feed url without the timestamp, so "setup.exe" under
        // ".../mods/feed.json" becomes ".../mods/setup.exe".
        if (!string.IsNullOrEmpty(url) && !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            url = new Uri(new Uri(feedUrl), url).ToString();   // relative to the feed
        // Size becomes null unless the JSON value converts to a long.
        return new LatestRelease(version.Trim(), null, url,
            node["sha256"]?.ToString(),
            node["size"] is JsonValue v && v.TryGetValue<long>(out var s) ? s : null,
            node["notes"]?.ToString(), node["published"]?.ToString());
    }

    // Key/value lines (version, name, notes) plus "file=<path> sha256=<hash>" lines.
    private static LatestRelease? FromCod4(string text)
    {
        var kv = KeyValues(text);
        if (!kv.TryGetValue("version", out var version)) return null;
        kv.TryGetValue("name", out var name);
        kv.TryGetValue("notes", out var notes);   // "|" in the feed text means a newline
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.Split('\n'))
        {
            // Only lines with a full 64-hex-digit hash count; a path listed twice keeps the later
            // hash.
            var m = Regex.Match(line.Trim(), @"^file=(\S+)\s+sha256=([0-9a-fA-F]{64})");
            if (m.Success) files[m.Groups[1].Value] = m.Groups[2].Value;
        }
        return new LatestRelease(version, name, null, null, null,
            notes?.Replace("|", "\n"), null) { FileHashes = files };
    }

    // Key/value lines: Version=, PubVer=, Notes=
    private static LatestRelease? FromFrontline(string text)
    {
        var kv = KeyValues(text);
        kv.TryGetValue("pubver", out var pub);
        if (!kv.TryGetValue("version", out var version)) return null;
        kv.TryGetValue("notes", out var notes);
        // PubVer is optional and becomes the display version.
        return new LatestRelease(version, pub, null, null, null, notes, null);
    }

    // key=value lines; keys compare case-insensitively and the first occurrence wins.
    private static Dictionary<string, string> KeyValues(string text)
    {
        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Split('\n'))
        {
            var pair = raw.Trim();
            var eq = pair.IndexOf('=');
            // A line with no '=' or a leading '=' is skipped, and the value keeps any further '='
            // characters.
            if (eq > 0) kv.TryAdd(pair[..eq].Trim(), pair[(eq + 1)..].Trim());
        }
        return kv;
    }
}
