/*
 * Checks settings, system detection, clipboard and shell requests, and the hidden background mode
 * against a running launcher. Settings are checked through their effects outside the process: the
 * WebView's zoom line on standard error, the Run value in Mono's registry files and what survives
 * a quit and start. System detection is fed by writing registry values and running a process named
 * like a screen reader, and background mode is watched through windows on the display.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace PrivoTix.Launcher.Tests;

public class SettingsTests
{
    [Fact]
    public void Saved_settings_change_only_what_is_sent_take_effect_and_survive_a_restart()
    {
        using var launcher = new Launcher();
        // saveSettings replies with the whole settings object, so unsent notifyUpdates shows its
        // stored value, which is true.
        JsonNode saved = launcher.Result("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["runAtSignIn"] = true, ["textScale"] = 1.5 } })!;
        Assert.True(saved["notifyUpdates"]!.GetValue<bool>());
        // The text scale reaches the page as the WebView's zoom, which is reported on standard
        // error.
        launcher.WaitError("zoom 1.5");
        string runValues = launcher.RegistryFile(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // Run at sign-in writes a Run value whose command carries --background.
        Assert.Contains("--background", File.ReadAllText(runValues));

        // Sending only notifyUpdates must keep the earlier runAtSignIn.
        saved = launcher.Result("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["notifyUpdates"] = false } })!;
        Assert.True(saved["runAtSignIn"]!.GetValue<bool>());

        launcher.Result("quit");
        Assert.True(launcher.Exited());
        launcher.Start();
        JsonNode settings = launcher.Result("init")!["settings"]!;
        Assert.False(settings["notifyUpdates"]!.GetValue<bool>());
        Assert.Equal(1.5, settings["textScale"]!.GetValue<double>());
        // After the restart the saved scale is applied to the WebView again, not just kept in the
        // settings.
        launcher.WaitError("zoom 1.5");

        launcher.Result("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["runAtSignIn"] = false } });
        // Turning run at sign-in off removes the launcher's Run value from the key's file.
        Assert.DoesNotContain("PrivoTix Launcher", File.ReadAllText(runValues));
    }

    [Fact]
    public void System_finds_steam_a_running_screen_reader_and_nvda()
    {
        using var launcher = new Launcher();
        JsonNode before = launcher.Result("system")!;
        Assert.False(before["steamFound"]!.GetValue<bool>());
        Assert.False(before["nvda"]!.GetValue<bool>());

        Directory.CreateDirectory(Path.Combine(launcher.Root, "Steam"));
        // Steam is found through the SteamPath registry value naming a folder that exists; an NVDA
        // uninstall key is written beside it.
        launcher.SetRegistry(@"Software\Valve\Steam", "SteamPath", Path.Combine(launcher.Root, "Steam"));
        launcher.SetRegistry(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\NVDA", "UninstallString", @"C:\nvda\uninstall.exe");
        string reader = Path.Combine(launcher.Root, "nvda");
        // A copy of sleep named nvda gives a running process of that name for the screen reader
        // check; the loop waits until the process list shows it.
        File.Copy("/bin/sleep", reader);
        Launcher.Run("chmod", "+x \"" + reader + "\"");
        using Process running = Process.Start(new ProcessStartInfo(reader, "60") { UseShellExecute = false })!;
        while (Process.GetProcessesByName("nvda").Length == 0) Thread.Sleep(50);
        // finally kills the sleeping process even when an assertion fails, so it doesn't outlive
        // the test.
        try
        {
            JsonNode after = launcher.Result("system")!;
            Assert.True(after["steamFound"]!.GetValue<bool>());
            Assert.Equal("NVDA", after["screenReader"]!.ToString());
            Assert.True(after["nvda"]!.GetValue<bool>());
        }
        finally { running.Kill(); }
    }

    [Fact]
    public void Copy_fills_the_clipboard_and_the_shell_opens_the_log_and_addresses()
    {
        using var launcher = new Launcher();
        // setChrome with light colours must succeed before the clipboard and shell requests.
        launcher.Result("setChrome", new JsonObject { ["dark"] = false, ["color"] = "#f0f0f0" });
        launcher.Result("copy", new JsonObject { ["text"] = "Steam: found" });
        // xclip reads back the clipboard selection, which must hold the copied text exactly.
        Assert.Equal("Steam: found", Launcher.Run("xclip", "-o -selection clipboard"));

        launcher.Result("openLog");
        launcher.Result("openUrl", new JsonObject { ["url"] = "https://privotix.com/guides/" });
        // The shell log is read after two entries and checked with Contains, so the two opens may
        // arrive in either order.
        string[] opened = launcher.Opened(2);
        Assert.Contains(Path.Combine(launcher.Data, "launcher.log"), opened);
        Assert.Contains("https://privotix.com/guides/", opened);
    }

    [Fact]
    public void Started_in_the_background_it_stays_hidden_checks_and_announces_each_new_version_and_finished_job_once()
    {
        using var launcher = new Launcher();
        launcher.Result("refresh", new JsonObject { ["force"] = true });
        launcher.Result("install", new JsonObject { ["id"] = "sample-zip" });
        launcher.JobDone("sample-zip");
        // Lowering the installed version gives the background start an item update to announce,
        // and launcher updates are switched off before it.
        File.WriteAllText(Path.Combine(launcher.Library, "Zip App", "app.json"), "{ \"version\": \"1.0.0\" }");
        launcher.Result("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["launcherUpdates"] = "off" } });
        launcher.Result("quit");
        Assert.True(launcher.Exited());

        // Its first background check finds the update and announces it; the window is never shown.
        launcher.Start("--background");
        // Launcher.Window looks for the balloon on the display by its text.
        Assert.True(Launcher.Window("PrivoTix Zip App 1.5.0 is ready to install."), "no balloon: PrivoTix Zip App 1.5.0 is ready to install.");
        // The main window's title must not become viewable within a second, since a background
        // start stays hidden.
        Assert.False(Launcher.Window("PrivoTix Launcher", seconds: 1));

        // A finished job is announced while the window is hidden, in the balloon's place; the same update isn't again.
        launcher.Result("install", new JsonObject { ["id"] = "sample-setup" });
        launcher.JobDone("sample-setup");
        Assert.True(Launcher.Window("PrivoTix Sample version 2.0.0 is installed."), "no balloon: PrivoTix Sample version 2.0.0 is installed.");
        launcher.Result("refresh", new JsonObject { ["force"] = true });
        // After a forced refresh the same update must not be announced again within three seconds.
        Assert.False(Launcher.Window("PrivoTix Zip App 1.5.0 is ready to install.", seconds: 3));

        launcher.Result("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["notifyInstallFinished"] = false } });
        launcher.Result("uninstall", new JsonObject { ["id"] = "sample-setup" });
        launcher.JobDone("sample-setup");
        // With notifyInstallFinished off, a finished uninstall shows no balloon.
        Assert.False(Launcher.Window("PrivoTix Sample has been removed.", seconds: 3));
    }
}
