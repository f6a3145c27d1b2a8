/*
 * Drives a Launcher through requests to check what it loads from privotix.com: a forced refresh
 * replaces the bundled catalog and reads each feed type, and fetchDoc opens guides only from that
 * host.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace PrivoTix.Launcher.Tests;

/// <summary>What the launcher reads from privotix.com: the catalog, every kind of feed, and guides.</summary>
public class SiteTests
{
    [Fact]
    public void Refresh_takes_the_newer_catalog_and_reads_every_feed_type()
    {
        using var launcher = new Launcher();
        Assert.Equal("bundled", launcher.Result("init")!["catalogSource"]!.ToString());
        JsonNode refreshed = launcher.Result("refresh", new JsonObject { ["force"] = true })!;
        Assert.Equal("online", refreshed["source"]!.ToString());
        Assert.Equal("1.1.0", refreshed["catalog"]!["version"]!.ToString());

        // Maps each item id to its latestVersion, null when absent, so one sample item can stand
        // for each feed type.
        var latest = refreshed["items"]!.AsArray().ToDictionary(s => s!["id"]!.ToString(), s => s!["latestVersion"]?.ToString());
        Assert.Equal("2.0.0", latest["sample-portable"]);                  // version-json
        Assert.Equal("1.5.0", latest["sample-zip"]);                       // latest-json
        Assert.Equal("Sample Mod 1.2", latest["sample-mod"]);              // keyvalue-cod4
        Assert.Equal("3.4.1 (Spring Update)", latest["sample-frontline"]); // keyvalue-frontline
        // No item may carry a feedError, so a feed that failed but still left a version is caught
        // here.
        Assert.All(refreshed["items"]!.AsArray(), s => Assert.Null(s!["feedError"]));

        launcher.Result("quit");
        Assert.True(launcher.Exited());
        // Start restarts the same launcher, so init must now report the catalog that refresh
        // stored as saved rather than the bundled one.
        launcher.Start();
        Assert.Equal("saved", launcher.Result("init")!["catalogSource"]!.ToString());
    }

    [Fact]
    public void Guides_open_from_privotix_com_only()
    {
        using var launcher = new Launcher();
        JsonNode guide = launcher.Result("fetchDoc", new JsonObject { ["url"] = "https://privotix.com/guides/sample-mod.html" })!;
        Assert.Contains("<html", guide["html"]!.ToString());
        Assert.False(guide["offline"]!.GetValue<bool>());

        Assert.Equal("Only guides from privotix.com open in the launcher.",
            launcher.Error("fetchDoc", new JsonObject { ["url"] = "https://privotix.com.example.org/guides/sample-mod.html" }));
        // Only the leading sentence is checked, so any detail after it may vary.
        Assert.StartsWith("The guide couldn't be loaded.",
            launcher.Error("fetchDoc", new JsonObject { ["url"] = "https://privotix.com/guides/missing.html" }));
    }
}
