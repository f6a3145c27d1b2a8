using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrivoTix.Launcher.Services;

/// <summary>What the launcher offers: the bundled catalog, a newer saved copy, or a newer one from privotix.com.</summary>
internal sealed class Catalog
{
    private const string Url = "https://privotix.com/launcher/catalog.json";

    public string Version { get; private set; } = "";
    /// <summary>"bundled", "saved" or "online".</summary>
    public string Source { get; private set; } = "bundled";
    /// <summary>The whole JSON, for the page, which also reads fields the engine ignores.</summary>
    public JsonNode Raw { get; private set; } = new JsonObject();
    public List<CatalogItem> Items { get; private set; } = [];

    private static string BundledFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json");
    private static string SavedFile => Path.Combine(Paths.Cache, "catalog.json");

    public CatalogItem? Find(string id) => Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));

    public static Catalog LoadLocal()
    {
        var bundled = Parse(File.ReadAllText(BundledFile), "bundled");
        try
        {
            if (File.Exists(SavedFile))
            {
                var saved = Parse(File.ReadAllText(SavedFile), "saved");
                // A launcher update can bring a bundled catalog newer than the one saved earlier.
                if (Versions.Compare(saved.Version, bundled.Version) >= 0) return saved;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Saved catalog unreadable: " + ex.Message);
        }
        return bundled;
    }

    public static async Task<Catalog?> TryFetchNewerAsync(Catalog current, CancellationToken ct)
    {
        try
        {
            string text = await Http.Client.GetStringAsync(Url, ct);
            var fetched = Parse(text, "online");
            if (Versions.Compare(fetched.Version, current.Version) <= 0) return null;
            File.WriteAllText(SavedFile, text);
            return fetched;
        }
        catch (Exception ex)
        {
            Log.Warn("Catalog fetch: " + ex.Message);
            return null;
        }
    }

    private static Catalog Parse(string json, string source)
    {
        JsonNode raw = JsonNode.Parse(json)!;
        return new Catalog
        {
            Raw = raw,
            Source = source,
            Version = raw["version"]?.ToString() ?? "",
            Items = raw["items"]?.Deserialize<List<CatalogItem>>(Store.Json) ?? [],
        };
    }
}

internal sealed class CatalogItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"apps", "games" or "mods".</summary>
    public string Category { get; set; } = "";
    public bool Installable { get; set; }
    public FeedSpec? Feed { get; set; }
    public InstallSpec? Install { get; set; }
    public List<DetectSpec> Detect { get; set; } = [];
    public GameSpec? Game { get; set; }
    public LaunchSpec? Launch { get; set; }
    public List<RequirementSpec> Requirements { get; set; } = [];
}

internal sealed class FeedSpec
{
    /// <summary>"version-json", "latest-json", "keyvalue-cod4" or "keyvalue-frontline".</summary>
    public string? Type { get; set; }
    public string? Url { get; set; }
}

internal sealed class InstallSpec
{
    /// <summary>"portable", "zip" or "setup".</summary>
    public string? Type { get; set; }
    /// <summary>May hold "{version}".</summary>
    public string? Url { get; set; }
    public List<string> Hosts { get; set; } = [];
    public string? Folder { get; set; }
    public string? Exe { get; set; }
    public string? FileName { get; set; }
    public string? Args { get; set; }
    /// <summary>"setup", "game-files" or "uninstall-key"; none for portable and zip.</summary>
    public string? Uninstall { get; set; }
    public string? UninstallNote { get; set; }
    public List<string> UninstallFiles { get; set; } = [];
    public string? StartMenuName { get; set; }
}

internal sealed class DetectSpec
{
    public string? Type { get; set; }
    public string? Key { get; set; }
    public string? Value { get; set; }
    public string? Path { get; set; }
    public string? FeedFile { get; set; }
    public string? Pattern { get; set; }
    public string? Property { get; set; }
}

internal sealed class GameSpec
{
    public string? Name { get; set; }
    public string? Exe { get; set; }
    public int? SteamAppId { get; set; }
    /// <summary>Files that hold the game's folder.</summary>
    public List<string> DirFiles { get; set; } = [];
    /// <summary>"key|value" entries naming the game's folder.</summary>
    public List<string> Registry { get; set; } = [];
}

internal sealed class LaunchSpec
{
    /// <summary>"exe", "url", "paths" or "game".</summary>
    public string? Type { get; set; }
    public string? Url { get; set; }
    public List<string> Paths { get; set; } = [];
    public string? Label { get; set; }
    public List<AlternateSpec> Alternates { get; set; } = [];
}

internal sealed class AlternateSpec
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public List<string> Paths { get; set; } = [];
}

internal sealed class RequirementSpec
{
    public List<string> Files { get; set; } = [];
    public List<string> FoundText { get; set; } = [];
    public string? MissingText { get; set; }
}
