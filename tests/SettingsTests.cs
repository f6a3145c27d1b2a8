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
        JsonNode saved = launcher.Result("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["runAtSignIn"] = true, ["textScale"] = 1.5 } })!;
        Assert.True(saved["notifyUpdates"]!.GetValue<bool>());
        launcher.WaitError("zoom 1.5");
        string runValues = launcher.RegistryFile(@"Software\Microsoft\Windows\CurrentVersion\Run");
        Assert.Contains("--background", File.ReadAllText(runValues));

        saved = launcher.Result("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["notifyUpdates"] = false } })!;
        Assert.True(saved["runAtSignIn"]!.GetValue<bool>());

        launcher.Result("quit");
        Assert.True(launcher.Exited());
        launcher.Start();
        JsonNode settings = launcher.Result("init")!["settings"]!;
        Assert.False(settings["notifyUpdates"]!.GetValue<bool>());
        Assert.Equal(1.5, settings["textScale"]!.GetValue<double>());
        launcher.WaitError("zoom 1.5");

        launcher.Result("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["runAtSignIn"] = false } });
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
        launcher.SetRegistry(@"Software\Valve\Steam", "SteamPath", Path.Combine(launcher.Root, "Steam"));
        launcher.SetRegistry(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\NVDA", "UninstallString", @"C:\nvda\uninstall.exe");
        string reader = Path.Combine(launcher.Root, "nvda");
        File.Copy("/bin/sleep", reader);
        Launcher.Run("chmod", "+x \"" + reader + "\"");
        using Process running = Process.Start(new ProcessStartInfo(reader, "60") { UseShellExecute = false })!;
        while (Process.GetProcessesByName("nvda").Length == 0) Thread.Sleep(50);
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
        launcher.Result("setChrome", new JsonObject { ["dark"] = false, ["color"] = "#f0f0f0" });
        launcher.Result("copy", new JsonObject { ["text"] = "Steam: found" });
        Assert.Equal("Steam: found", Launcher.Run("xclip", "-o -selection clipboard"));

        launcher.Result("openLog");
        launcher.Result("openUrl", new JsonObject { ["url"] = "https://privotix.com/guides/" });
        string[] opened = launcher.Opened(2);
        Assert.Contains(Path.Combine(launcher.Data, "launcher.log"), opened);
        Assert.Contains("https://privotix.com/guides/", opened);
    }
}
