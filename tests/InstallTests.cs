/*
 * Drives a launcher process through the install, update, start and removal of the catalog's sample
 * items, checking each step through the replies and events it sends back. Every test creates its
 * own Launcher, forces a catalog refresh first so the items are known, then sends requests whose
 * long-running work ends in a jobDone event that JobDone waits for. The Install helper pairs the
 * install request with its jobDone, and status and rescan replies are read field by field to see
 * what the launcher believes is on disk. Several tests edit files behind the launcher's back and
 * then check that status notices.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace PrivoTix.Launcher.Tests;

/// <summary>Installing, updating, starting and removing the sample items that privotix.com's stand-in serves.</summary>
public class InstallTests
{
    /// <summary>
    /// Builds the args most requests take; with no alternate the "alternate" key is still sent,
    /// holding JSON null.
    /// </summary>
    private static JsonObject Id(string id, string? alternate = null) => new() { ["id"] = id, ["alternate"] = alternate };

    /// <summary>
    /// Asserts that the install request reports it started, then blocks until that item's jobDone
    /// arrives with ok true, so later lines see the finished install.
    /// </summary>
    private static void Install(Launcher launcher, string id)
    {
        Assert.True(launcher.Result("install", Id(id))!["started"]!.GetValue<bool>());
        launcher.JobDone(id);
    }

    /// <summary>
    /// The started app runs as its own process and writes its file later, so this polls up to 100
    /// times at 100 ms, about ten seconds, before the assertion reports the missing path.
    /// </summary>
    private static void WaitForFile(string file)
    {
        for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
        Assert.True(File.Exists(file), file);
    }

    [Fact]
    public void Portable_app_installs_starts_opens_its_folder_and_is_removed()
    {
        using var launcher = new Launcher();
        // A forced refresh must report "online", which shows that the catalog used below came from
        // the served site rather than from anything saved earlier.
        Assert.Equal("online", launcher.Result("refresh", new JsonObject { ["force"] = true })!["source"]!.ToString());
        launcher.Result("install", Id("sample-portable"));
        // The downloading progress event is awaited before jobDone, so the test fails if the
        // launcher finishes without reporting that phase.
        launcher.Event("progress", p => p["id"]!.ToString() == "sample-portable" && p["phase"]!.ToString() == "downloading");
        launcher.JobDone("sample-portable");

        JsonNode status = launcher.Status("sample-portable");
        Assert.True(status["installed"]!.GetValue<bool>());
        Assert.Equal("2.0.0", status["installedVersion"]!.ToString());
        Assert.Equal("2.0.0", status["latestVersion"]!.ToString());
        string folder = Path.Combine(launcher.Library, "Sample Portable");
        string shortcut = Path.Combine(launcher.StartMenu, "PrivoTix Sample Portable.lnk");
        // Checks the shortcut's first byte, so a file that merely exists under the name doesn't
        // pass.
        Assert.Equal(0x4C, File.ReadAllBytes(shortcut)[0]);

        launcher.Result("launch", Id("sample-portable"));
        // The app appends to "<exe>.starts" when it runs, so the file appearing proves launch
        // started the installed exe.
        WaitForFile(Path.Combine(folder, "Sample.exe.starts"));
        launcher.Result("openFolder", Id("sample-portable"));
        // openFolder reaches the shell, whose log the Launcher helper reads; the first line must
        // be the item's library folder.
        Assert.Equal(folder, launcher.Opened(1)[0]);

        // Without the launcher's own record, the exe's file version still tells what is installed.
        launcher.Result("quit");
        Assert.True(launcher.Exited());
        // state.json is removed only after Exited confirms the process is gone, so the restarted
        // launcher can't rewrite it from memory.
        File.Delete(Path.Combine(launcher.Data, "state.json"));
        launcher.Start();
        Assert.Equal("2.0.0", launcher.Status("sample-portable")["installedVersion"]!.ToString());

        launcher.Result("uninstall", Id("sample-portable"));
        launcher.JobDone("sample-portable");
        Assert.False(Directory.Exists(folder));
        Assert.False(launcher.Status("sample-portable")["installed"]!.GetValue<bool>());
        // After removal both launch and openFolder must fail, and their error texts are compared
        // whole because the person reads them as they are.
        Assert.Equal("PrivoTix Sample Portable isn't installed, so there is nothing to start.", launcher.Error("launch", Id("sample-portable")));
        Assert.Equal("There's no folder for PrivoTix Sample Portable on this PC.", launcher.Error("openFolder", Id("sample-portable")));
    }

    [Fact]
    public void Zip_is_flattened_and_an_older_version_is_updated_then_removed_with_its_shortcut()
    {
        using var launcher = new Launcher();
        launcher.Result("refresh", new JsonObject { ["force"] = true });
        Install(launcher, "sample-zip");
        string folder = Path.Combine(launcher.Library, "Zip App");
        Assert.True(File.Exists(Path.Combine(folder, "ZipApp.exe")));
        Assert.Equal("1.5.0", launcher.Status("sample-zip")["installedVersion"]!.ToString());

        // Overwriting app.json with a lower version makes the installed copy look older, and
        // rescan returns every item's status as an array, from which this item is picked.
        File.WriteAllText(Path.Combine(folder, "app.json"), "{ \"version\": \"1.0.0\" }");
        JsonNode older = launcher.Result("rescan")!.AsArray().Single(s => s!["id"]!.ToString() == "sample-zip")!;
        Assert.True(older["updateAvailable"]!.GetValue<bool>());
        // Installing again over the older copy is the update; its status must then show the served
        // 1.5.0 and no further update.
        Install(launcher, "sample-zip");
        JsonNode updated = launcher.Status("sample-zip");
        Assert.Equal("1.5.0", updated["installedVersion"]!.ToString());
        Assert.False(updated["updateAvailable"]!.GetValue<bool>());

        string shortcut = Path.Combine(launcher.StartMenu, "PrivoTix Zip App.lnk");
        Assert.True(File.Exists(shortcut));
        launcher.Result("uninstall", Id("sample-zip"));
        launcher.JobDone("sample-zip");
        Assert.False(Directory.Exists(folder));
        // The Start menu shortcut made at install must go with the folder on uninstall.
        Assert.False(File.Exists(shortcut));
    }

    [Fact]
    public void Setup_is_found_by_its_uninstall_key_and_removed_by_its_uninstaller()
    {
        using var launcher = new Launcher();
        launcher.Result("refresh", new JsonObject { ["force"] = true });
        Install(launcher, "sample-setup");
        JsonNode status = launcher.Status("sample-setup");
        Assert.Equal("2.0.0", status["installedVersion"]!.ToString());
        // The setup copies itself under the local application data folder, which with HOME pointed
        // at the test's folder lies under Home's .local/share, and status must report that folder
        // as installPath.
        Assert.Equal(Path.Combine(launcher.Home, ".local", "share", "Programs", "PrivoTix Sample"), status["installPath"]!.ToString());

        launcher.Result("uninstall", Id("sample-setup"));
        // The setup's removal runs through its registered uninstall command, and the jobDone text
        // is the message the person sees.
        Assert.Equal("PrivoTix Sample has been removed.", launcher.JobDone("sample-setup"));
        Assert.False(launcher.Status("sample-setup")["installed"]!.GetValue<bool>());
    }

    [Fact]
    public void Text_file_version_and_a_web_address_launch()
    {
        using var launcher = new Launcher();
        launcher.Result("refresh", new JsonObject { ["force"] = true });
        Install(launcher, "sample-frontline");
        JsonNode status = launcher.Status("sample-frontline");
        // The version comes from a text file in the install, kept whole with its label in brackets
        // rather than cut to a number.
        Assert.Equal("3.4.1 (Spring Update)", status["installedVersion"]!.ToString());
        Assert.Equal("Play online", status["launchLabel"]!.ToString());
        Assert.Equal("Starting PrivoTix Frontline.", launcher.Result("launch", Id("sample-frontline"))!["launched"]!.ToString());
        // A web address as the launch target goes to the shell, so it shows up in the shell log
        // instead of a process starting.
        Assert.Equal("https://privotix.com/play/frontline", launcher.Opened(1)[0]);
    }

    [Fact]
    public void Bad_downloads_hosts_and_items_are_refused_and_a_slow_one_is_cancelled()
    {
        using var launcher = new Launcher();
        launcher.Result("refresh", new JsonObject { ["force"] = true });
        // Four installs are started before any result is awaited; JobDone matches jobDone events
        // by id, so their outcomes can arrive in any order.
        foreach (string id in new[] { "bad-checksum", "bad-size", "wrong-host", "sample-soon" }) launcher.Result("install", Id(id));
        Assert.Contains("didn't match its published checksum", launcher.JobDone("bad-checksum", ok: false));
        Assert.Contains("was the wrong size", launcher.JobDone("bad-size", ok: false));
        Assert.Equal("Refused a download from files.notprivotix.com, which isn't a PrivoTix server.", launcher.JobDone("wrong-host", ok: false));
        Assert.Equal("PrivoTix Coming Soon can't be installed from the launcher yet.", launcher.JobDone("sample-soon", ok: false));

        launcher.Result("install", Id("slow-download"));
        // Waiting for a progress event with received above zero makes sure the download is under
        // way before the duplicate install and the cancel are sent.
        launcher.Event("progress", p => p["id"]!.ToString() == "slow-download" && p["received"]!.GetValue<long>() > 0);
        Assert.True(launcher.Status("slow-download")["busy"]!.GetValue<bool>());
        launcher.Result("install", Id("slow-download"));
        // The second install of a busy item is refused with its own jobDone; Event marks that one
        // as taken, so the JobDone after cancel finds the later event rather than this one.
        Assert.Equal("Slow Download is already being installed.", launcher.JobDone("slow-download", ok: false));
        launcher.Result("cancel", Id("slow-download"));
        Assert.Equal("Installing Slow Download was cancelled.", launcher.JobDone("slow-download", ok: false));
        JsonNode after = launcher.Status("slow-download");
        // After cancelling, the item must be neither busy nor installed, so nothing of the partial
        // download counts as installed.
        Assert.False(after["busy"]!.GetValue<bool>());
        Assert.False(after["installed"]!.GetValue<bool>());
    }

    [Fact]
    public void Mod_is_found_in_its_game_checked_by_hash_started_and_its_files_removed()
    {
        using var launcher = new Launcher();
        launcher.Result("refresh", new JsonObject { ["force"] = true });
        // Before the game's files exist the mod reports no game and an unmet first requirement.
        JsonNode missing = launcher.Status("sample-mod");
        Assert.False(missing["gameFound"]!.GetValue<bool>());
        Assert.False(missing["requirements"]![0]!["met"]!.GetValue<bool>());

        string game = Path.Combine(launcher.Root, "Sample Game");
        string mod = Path.Combine(game, "mods", "privotix_sample");
        Directory.CreateDirectory(mod);
        // Both game exes are copies of the sample app, so a launch of either leaves its own
        // ".starts" file to look for.
        File.Copy(Path.Combine(Launcher.Site, "Sample.exe"), Path.Combine(game, "game.exe"));
        File.Copy(Path.Combine(Launcher.Site, "Sample.exe"), Path.Combine(game, "game_mp.exe"));
        // An empty patch17.dat is enough for the requirement to be reported as met, as the message
        // asserted below shows.
        File.WriteAllText(Path.Combine(game, "patch17.dat"), "");
        foreach (string file in new[] { "mod.ff", "readme.txt" })
            File.Copy(Path.Combine(Launcher.Site, "www", "files", "mods", "privotix_sample", file), Path.Combine(mod, file));
        // A file in Home holding the game folder's path is what lets the launcher find the game,
        // as the gameFolder assertion below checks.
        File.WriteAllText(Path.Combine(launcher.Home, ".privotix-sample-game"), game);

        JsonNode found = launcher.Status("sample-mod");
        Assert.Equal(game, found["gameFolder"]!.ToString());
        Assert.Equal("Sample Mod 1.2", found["installedVersion"]!.ToString());
        Assert.False(found["updateAvailable"]!.GetValue<bool>());
        Assert.Equal("Sample Game patch 1.7 found", found["requirements"]![0]!["message"]!.ToString());
        Assert.Equal("mp", found["alternates"]![0]!["id"]!.ToString());

        // Launching with the "mp" alternate must start game_mp.exe, which the next line confirms
        // by its starts file.
        launcher.Result("launch", Id("sample-mod", "mp"));
        WaitForFile(Path.Combine(game, "game_mp.exe.starts"));

        // Appending to mod.ff changes its content, so the hash check no longer matches any
        // version: no installedVersion is reported and an update is offered.
        File.AppendAllText(Path.Combine(mod, "mod.ff"), "changed");
        JsonNode changed = launcher.Status("sample-mod");
        Assert.True(changed["updateAvailable"]!.GetValue<bool>());
        Assert.Null(changed["installedVersion"]);

        launcher.Result("uninstall", Id("sample-mod"));
        launcher.JobDone("sample-mod");
        // Uninstall deletes the mod's own files but leaves the game's exe in place.
        Assert.False(File.Exists(Path.Combine(mod, "mod.ff")));
        Assert.True(File.Exists(Path.Combine(game, "game.exe")));
    }
}
