/*
 * Checks that the launcher installs itself and moves to the newer 1.1.0 the site serves, each path
 * ending in a second launcher process that Restarted polls with init until its reply shows the
 * wanted state. Update checks follow the launcherUpdates setting, and installing an update is held
 * back while an item installs and is applied at the next start instead. A broken feed checksum
 * must leave no downloaded or staged files behind.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace PrivoTix.Launcher.Tests;

/// <summary>The launcher installing itself and taking the newer version (1.1.0) that privotix.com's stand-in serves.</summary>
public class SelfUpdateTests
{
    /// <summary>
    /// Wraps one named setting in the shape saveSettings expects, so a call changes only that
    /// setting.
    /// </summary>
    private static JsonObject Setting(string name, JsonNode value) => new() { ["settings"] = new JsonObject { [name] = value } };

    [Fact]
    public void Install_copies_the_launcher_and_restarts_it_from_its_install_folder()
    {
        using var launcher = new Launcher();
        Assert.True(launcher.Result("installLauncher", new JsonObject { ["desktop"] = true })!["restarting"]!.GetValue<bool>());

        // The launcher started from the test folder restarts from its install folder, so Restarted
        // keeps sending init until the reply says it runs from there.
        JsonNode init = launcher.Restarted(i => i["app"]!["runningFromInstall"]!.GetValue<bool>());
        Assert.True(init["app"]!["isInstalled"]!.GetValue<bool>());
        Assert.True(init["settings"]!["welcomeDone"]!.GetValue<bool>());
        Assert.True(File.Exists(Path.Combine(launcher.StartMenu, "PrivoTix Launcher.lnk")));
        Assert.True(File.Exists(Path.Combine(launcher.Home, "Desktop", "PrivoTix Launcher.lnk")));
        // Once it runs installed, a second installLauncher reports no restart.
        Assert.False(launcher.Result("installLauncher", new JsonObject { ["desktop"] = false })!["restarting"]!.GetValue<bool>());
    }

    [Fact]
    public void Check_follows_the_setting_and_install_restarts_into_the_new_version_once()
    {
        using var launcher = new Launcher();
        launcher.Result("saveSettings", Setting("launcherUpdates", "notify"));
        JsonNode available = launcher.Result("launcherUpdateCheck")!;
        // With "notify" the check finds 1.1.0 and reports its notes and a download size above
        // zero.
        Assert.Equal("available", available["state"]!.ToString());
        Assert.Equal("1.1.0", available["version"]!.ToString());
        Assert.NotNull(available["notes"]);
        Assert.True(available["size"]!.GetValue<long>() > 0);

        launcher.Result("saveSettings", Setting("launcherUpdates", "off"));
        Assert.Equal("off", launcher.Result("launcherUpdateCheck")!["state"]!.ToString());
        // With "off" an automatic check reports "off", while a manual one still looks and finds
        // the update.
        Assert.Equal("available", launcher.Result("launcherUpdateCheck", new JsonObject { ["manual"] = true })!["state"]!.ToString());

        launcher.Result("saveSettings", Setting("launcherUpdates", "auto"));
        // With "auto" the check goes further and reports "ready", the update already fetched.
        Assert.Equal("ready", launcher.Result("launcherUpdateCheck")!["state"]!.ToString());

        // The old launcher exits before it can answer; the new one answers init.
        launcher.Send(new JsonObject { ["id"] = "apply", ["method"] = "launcherUpdateInstall" });
        JsonNode updated = launcher.Restarted(i => i["app"]!["version"]!.ToString() == "1.1.0");
        Assert.Equal("1.1.0", updated["app"]!["justUpdated"]!.ToString());
        // justUpdated is reported only by the first init after the update; a second init in the
        // same process leaves it out.
        Assert.Null(launcher.Result("init")!["app"]!["justUpdated"]);
        Assert.Equal("current", launcher.Result("launcherUpdateCheck")!["state"]!.ToString());
    }

    [Fact]
    public void Update_waits_for_a_running_install_and_is_applied_at_the_next_start()
    {
        using var launcher = new Launcher();
        launcher.Result("refresh", new JsonObject { ["force"] = true });
        launcher.Result("install", new JsonObject { ["id"] = "slow-download" });
        // An installing item blocks launcherUpdateInstall, yet the update's download still reaches
        // 100 percent and the check reports it ready.
        Assert.StartsWith("Something is still installing.", launcher.Error("launcherUpdateInstall"));
        Assert.Equal(100, launcher.Event("launcherUpdateProgress", p => p["percent"]!.GetValue<double>() == 100)["percent"]!.GetValue<double>());
        Assert.Equal("ready", launcher.Result("launcherUpdateCheck")!["state"]!.ToString());

        launcher.Result("quit");
        Assert.True(launcher.Exited());
        launcher.Start();
        // Starting again after a clean quit applies the waiting update, so this start also
        // restarts into 1.1.0 and reports justUpdated.
        Assert.Equal("1.1.0", launcher.Restarted(i => i["app"]!["version"]!.ToString() == "1.1.0")["app"]!["justUpdated"]!.ToString());
    }

    [Fact]
    public void A_download_that_fails_its_checksum_is_thrown_away()
    {
        string feed = Path.Combine(Launcher.Site, "www", "privotix.com", "launcher", "latest.json");
        string served = File.ReadAllText(feed);
        // Every sha256 in the served feed is overwritten so the download can't match it; finally
        // restores the text, since the site folder is shared by all tests.
        File.WriteAllText(feed, Regex.Replace(served, "\"sha256\": \"\\w+\"", "\"sha256\": \"" + new string('0', 64) + "\""));
        try
        {
            using var launcher = new Launcher();
            Assert.StartsWith("The launcher update didn't match its published checksum", launcher.Error("launcherUpdateInstall"));
            // The failed update leaves neither a staging folder nor a file in Downloads.
            Assert.False(Directory.Exists(Path.Combine(launcher.Data, "update")));
            Assert.Empty(Directory.GetFiles(Path.Combine(launcher.Data, "Downloads")));
        }
        finally { File.WriteAllText(feed, served); }
    }
}
