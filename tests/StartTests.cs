/*
 * Checks the launcher's first answers: init returns app, settings, catalog, status and system
 * sections, and bad requests get fixed error messages before quit ends the process.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace PrivoTix.Launcher.Tests;

public class StartTests
{
    [Fact]
    public void Init_answers_with_app_settings_catalog_statuses_and_system()
    {
        using var launcher = new Launcher();
        JsonNode init = launcher.Result("init")!;

        Assert.Equal("1.0.0", init["app"]!["version"]!.ToString());
        Assert.False(init["app"]!["runningFromInstall"]!.GetValue<bool>());
        Assert.Equal("auto", init["settings"]!["launcherUpdates"]!.ToString());
        // Both the effective library setting and the reported library folder must equal the folder
        // this test launcher was given.
        Assert.Equal(launcher.Library, init["settings"]!["effectiveLibrary"]!.ToString());
        Assert.NotNull(init["catalog"]!["items"]);
        Assert.NotNull(init["statuses"]);
        Assert.Equal(launcher.Library, init["system"]!["libraryFolder"]!.ToString());
        launcher.WaitError("index.html (found)");
    }

    [Fact]
    public void Unknown_projects_and_requests_are_refused_and_quit_ends_the_program()
    {
        using var launcher = new Launcher();
        // An id that is given but not in the catalog gets a different message from a request with
        // no id at all.
        Assert.Equal("That project isn't in the catalog.", launcher.Error("status", new JsonObject { ["id"] = "nope" }));
        Assert.Equal("Missing id.", launcher.Error("status"));
        Assert.Equal("Unknown request nothing", launcher.Error("nothing"));

        launcher.Result("quit");
        Assert.True(launcher.Exited());
    }
}
