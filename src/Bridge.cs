/*
 * Connects the web page hosted in WebView2 to the native launcher. Each request message is parsed,
 * routed by its method name to the install engine, catalog, settings store, self-updater or main
 * window, and answered with its id plus either a result or an error text. Events such as progress,
 * statuses, jobDone and launcherUpdate leave through the same Post path, which serializes on the
 * calling thread and then hands the JSON to the UI context. Installs and uninstalls answer at once
 * and report their outcome later as events. The refresh throttle time and the last launcher update
 * check are shared between page requests and the background timer.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using PrivoTix.Launcher.Services;

namespace PrivoTix.Launcher;

/// <summary>The JavaScript side never sees anything but this channel: a method name, an arguments object, an id to match the reply, and events pushed either way.</summary>
sealed class Bridge
{
    private readonly MainForm _form;
    private readonly CoreWebView2 _core;
    private readonly InstallEngine _engine;
    /// <summary>
    /// Captured at construction; every window action and every message to the page is queued
    /// through this context rather than run on the thread that produced it.
    /// </summary>
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// Holds the last check result so a later launcherUpdateInstall can download it without
    /// checking again; null until a check finds an update.
    /// </summary>
    private SelfManager.SelfUpdate? _launcherUpdate;
    /// <summary>
    /// MinValue means the first non-forced refresh always runs; BackgroundCheckAsync puts it back
    /// to MinValue.
    /// </summary>
    private DateTime _lastRefresh = DateTime.MinValue;

    public Bridge(MainForm form, CoreWebView2 core)
    {
        _form = form;
        _core = core;
        // Where the constructor runs with no context installed, a new WinForms context is created
        // and used for all posting instead.
        _ui = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
        _engine = new InstallEngine(Catalog.LoadLocal());
        // Progress can be raised from any thread; Emit only serializes it and queues the send on
        // the UI context.
        _engine.ProgressChanged += p => Emit("progress", p);
    }

    /// <summary>
    /// True while any catalog item is busy; both launcher update paths use it to hold back a
    /// restart.
    /// </summary>
    public bool HasActiveJobs => _engine.Catalog.Items.Any(i => _engine.IsBusy(i.Id));

    /// <summary>
    /// Each request gets one reply carrying its own id so the page can match it; if parsing fails
    /// before the id is read, the error reply goes out with a null id.
    /// </summary>
    public async void Handle(string json)
    {
        string? id = null;
        try
        {
            var message = JsonNode.Parse(json)!.AsObject();
            id = message["id"]?.ToString();
            string method = message["method"]?.ToString() ?? "";
            // Missing or non-object args become an empty object, so lookups return null and Text
            // turns that into a "Missing …" message.
            var args = message["args"] as JsonObject ?? new JsonObject();
            var result = await Dispatch(method, args);
            Post(new { id, ok = true, result });
        }
        catch (UserFacingException ex)
        {
            Post(new { id, ok = false, error = ex.Message });
        }
        catch (Exception ex)
        {
            Log.Error("Bridge call failed", ex);
            Post(new { id, ok = false, error = "Something went wrong: " + ex.Message });
        }
    }

    private async Task<object?> Dispatch(string method, JsonObject a)
    {
        // A missing key becomes a message the page can show, e.g. no "url" gives "Missing url.".
        string Text(string key) => a[key]?.ToString() ?? throw new UserFacingException("Missing " + key + ".");
        CatalogItem ItemOf() => _engine.Catalog.Find(Text("id")) ?? throw new UserFacingException("That project isn't in the catalog.");

        switch (method)
        {
            case "init":
                return InitPayload();

            case "refresh":
                // force defaults to false, so a refresh within twenty seconds of the last one only
                // re-reads statuses.
                await RefreshAsync(a["force"]?.GetValue<bool>() ?? false);
                return new { items = await StatusesAsync(), catalog = _engine.Catalog.Raw, source = _engine.Catalog.Source };

            case "status":
                { var item = ItemOf(); return await Task.Run(() => _engine.Status(item)); }

            case "install":
            case "update":
                {
                    var item = ItemOf();
                    // Fire and forget: the page gets {started: true} before the job ends and
                    // learns the outcome from a jobDone event. Install and update share one engine
                    // call.
                    _ = RunJob(item, () => _engine.InstallAsync(item), "install");
                    return new { started = true };
                }

            case "uninstall":
                {
                    var item = ItemOf();
                    _ = RunJob(item, () => _engine.UninstallAsync(item), "uninstall");
                    return new { started = true };
                }

            case "cancel":
                // The raw id goes straight to the engine with no catalog lookup.
                _engine.Cancel(Text("id"));
                return null;

            case "launch":
                {
                    var item = ItemOf();
                    // alternate is optional and passed as null when absent.
                    return new { launched = _engine.Launch(item, a["alternate"]?.ToString()) };
                }

            case "openFolder":
                {
                    var item = ItemOf();
                    var status = await Task.Run(() => _engine.Status(item));
                    // The install path is preferred; the game folder is the fallback.
                    string? dir = status.InstallPath ?? status.GameFolder;
                    if (dir == null || !Directory.Exists(dir)) throw new UserFacingException("There's no folder for " + item.Name + " on this PC.");
                    Paths.OpenInShell(dir);
                    return null;
                }

            case "openUrl":
                MainForm.OpenExternal(Text("url"));
                return null;

            case "fetchDoc":
                return await FetchDocAsync(Text("url"));

            case "system":
                return await Task.Run(SystemPayload);

            case "saveSettings":
                ApplySettings(a["settings"] as JsonObject ?? new JsonObject());
                return Store.Settings;

            case "chooseLibrary":
                return ChooseLibrary();

            case "setChrome":
                // Defaults are dark and "#0a0b12" when the page sends nothing; an unreadable
                // colour throws and becomes the generic error reply.
                bool dark = a["dark"]?.GetValue<bool>() ?? true;
                var color = System.Drawing.ColorTranslator.FromHtml(a["color"]?.ToString() ?? "#0a0b12");
                _form.ApplyTitleBar(dark, color);
                return null;

            case "copy":
                System.Windows.Forms.Clipboard.SetText(Text("text"));
                return null;

            case "installLauncher":
                // A desktop shortcut is made unless the page sends desktop: false.
                SelfManager.InstallSelf(a["desktop"]?.GetValue<bool>() ?? true);
                Store.Settings.WelcomeDone = true;
                Store.SaveSettings();
                // A copy running from elsewhere starts the installed exe and quits, both deferred
                // to the UI context.
                if (!Paths.IsRunningFromInstallDir)
                {
                    _ui.Post(_ =>
                    {
                        Process.Start(new ProcessStartInfo(Paths.LauncherInstalledExe) { UseShellExecute = false });
                        _form.Quit();
                    }, null);
                    return new { restarting = true };
                }
                return new { restarting = false };

            case "launcherUpdateCheck":
                return await LauncherUpdateCheckAsync(a["manual"]?.GetValue<bool>() ?? false);

            case "launcherUpdateInstall":
                // A download happens only when nothing is staged; the cached check is reused,
                // otherwise a fresh check runs, and finding nothing is reported as already up to
                // date.
                if (SelfManager.StagedVersion() == null)
                {
                    var update = _launcherUpdate ?? await SelfManager.CheckAsync(CancellationToken.None)
                        ?? throw new UserFacingException("The launcher is already up to date.");
                    await SelfManager.DownloadAsync(update, new Progress<double>(p => Emit("launcherUpdateProgress", new { percent = p })), CancellationToken.None);
                }
                // This test comes after the download, so a blocked install still leaves the update
                // staged.
                if (HasActiveJobs) throw new UserFacingException("Something is still installing. The launcher will update when you next start it, or try again when it's finished.");
                _ui.Post(_ => SelfManager.ApplyAndRestart(restart: false), null);
                return null;

            case "rescan":
                return await StatusesAsync();

            case "openLog":
                Paths.OpenInShell(Paths.LogFile);
                return null;

            case "quit":
                _ui.Post(_ => _form.Quit(), null);
                return null;
        }
        // Any method name not matched above ends here.
        throw new UserFacingException("Unknown request " + method);
    }

    // ---------- payloads ----------

    private object InitPayload() => new
    {
        app = new
        {
            name = "PrivoTix Launcher",
            version = AppInfo.Version,
            isInstalled = SelfManager.IsInstalled,
            runningFromInstall = Paths.IsRunningFromInstallDir,
            hub = "https://privotix.com",
            justUpdated = SelfManager.TakeJustUpdated(),
        },
        settings = Store.Settings,
        catalog = _engine.Catalog.Raw,
        catalogSource = _engine.Catalog.Source,
        statuses = _engine.AllStatus(),
        system = SystemPayload(),
    };

    /// <summary>
    /// Build 22000 or higher is labelled Windows 11; every lower build is labelled Windows 10.
    /// </summary>
    private static object SystemPayload() => new
    {
        steamFound = SystemInfo.SteamPath() != null,
        screenReader = SystemInfo.ScreenReaderName(),
        nvda = SystemInfo.NvdaInstalled(),
        windowsName = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10",
        libraryFolder = Store.Settings.EffectiveLibrary,
    };

    private Task<List<ItemStatus>> StatusesAsync() => Task.Run(() => _engine.AllStatus());

    // ---------- refreshing and notifying ----------

    private async Task RefreshAsync(bool force)
    {
        // The launcher opens often and the catalog changes rarely; re-reading them no more than every twenty seconds loses nothing.
        if (!force && DateTime.UtcNow - _lastRefresh < TimeSpan.FromSeconds(20)) return;
        // The time is stamped before fetching, so a failed fetch still holds off non-forced
        // refreshes for twenty seconds.
        _lastRefresh = DateTime.UtcNow;
        // One 25-second budget covers both the catalog fetch and the feed refresh.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        var newer = await Catalog.TryFetchNewerAsync(_engine.Catalog, cts.Token);
        // The catalog is replaced only when a newer one was fetched.
        if (newer != null) _engine.Catalog = newer;
        await _engine.RefreshFeedsAsync(cts.Token);
        await NotifyUpdatesAsync(announceNone: false);
    }

    private async Task NotifyUpdatesAsync(bool announceNone)
    {
        var statuses = await StatusesAsync();
        // An item counts as fresh when an update is available and its latest version differs from
        // the one recorded as announced: recorded "1.2" with latest "1.3" is fresh, latest "1.2"
        // is not.
        var fresh = statuses.Where(s => s.UpdateAvailable && s.LatestVersion != null
                                        && (!Store.State.Notified.TryGetValue(s.Id, out var seen) || seen != s.LatestVersion))
                            .ToList();
        if (fresh.Count > 0 && Store.Settings.NotifyUpdates)
        {
            var names = fresh.Select(s => _engine.Catalog.Find(s.Id)?.Name + " " + s.LatestVersion).ToList();
            string body = names.Count == 1
                ? $"{names[0]} is ready to install."
                : $"{string.Join(", ", names)} are ready to install.";
            // The title switches to a count for several items, e.g. "3 updates available".
            _ui.Post(_ => _form.Notify(names.Count == 1 ? "Update available" : $"{names.Count} updates available", body), null);
        }
        // Versions are recorded even with notifications switched off, so turning them on later
        // does not replay old updates.
        foreach (var s in fresh) Store.State.Notified[s.Id] = s.LatestVersion!;
        // The "up to date" notice appears only when asked for, nothing was fresh and no item has
        // any update.
        if (fresh.Count > 0) Store.SaveState();
        else if (announceNone && !statuses.Any(s => s.UpdateAvailable))
            _ui.Post(_ => _form.Notify("Everything is up to date", "No updates are waiting."), null);
        // The full status list goes to the page whether or not anything was announced.
        Emit("statuses", statuses);
    }

    private async Task<object?> LauncherUpdateCheckAsync(bool manual)
    {
        string mode = Store.Settings.LauncherUpdates;
        // "off" stops automatic checks only; a manual check still goes ahead.
        if (mode == "off" && !manual) return new { state = "off" };

        var staged = SelfManager.StagedVersion();
        object result;
        if (staged != null)
        {
            // A staged download wins over a new check; notes come from the cached check and may be
            // null.
            result = new { state = "ready", version = staged, notes = _launcherUpdate?.Notes };
        }
        else
        {
            _launcherUpdate = await SelfManager.CheckAsync(CancellationToken.None);
            var update = _launcherUpdate;
            if (update == null) return new { state = "current", version = AppInfo.Version };
            // In auto mode the update is downloaded immediately.
            if (mode == "auto")
            {
                try { await SelfManager.DownloadAsync(update, null, CancellationToken.None); }
                catch (Exception ex)
                {
                    // A failed download falls back to the "available" state, so the user can still
                    // install it by hand.
                    Log.Warn("Launcher update download: " + ex.Message);
                    result = new { state = "available", version = update.Version, notes = update.Notes, size = update.Size };
                    Emit("launcherUpdate", result);
                    return result;
                }
                // Applying and restarting happens only while the window is hidden and nothing is
                // installing; otherwise the page is told it is ready.
                if (!_form.Visible && !HasActiveJobs)
                {
                    _ui.Post(_ => SelfManager.ApplyAndRestart(restart: true), null);
                    return new { state = "installing", version = update.Version };
                }
                result = new { state = "ready", version = update.Version, notes = update.Notes };
            }
            else
            {
                result = new { state = "available", version = update.Version, notes = update.Notes, size = update.Size };
                // A tray notice is shown only when the window lacks focus and update notices are
                // enabled.
                if (!_form.ContainsFocus && Store.Settings.NotifyUpdates)
                    _ui.Post(_ => _form.Notify("Launcher update available", $"Version {update.Version} of the launcher is ready to install. Open the launcher to update."), null);
            }
        }
        Emit("launcherUpdate", result);
        return result;
    }

    /// <summary>Checked on a timer while the launcher sits in the tray, so a new version is known about long before the next person opens it. The update itself waits for a moment nothing is wrong — it never restarts the launcher under somebody installing a game.</summary>
    public async Task BackgroundCheckAsync(bool announce = false)
    {
        try
        {
            // Clearing the stamp lets the page's next non-forced refresh run in full.
            _lastRefresh = DateTime.MinValue;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            // Unlike RefreshAsync, this does not fetch a newer catalog, only the feeds.
            await _engine.RefreshFeedsAsync(cts.Token);
            await NotifyUpdatesAsync(announce);
            await LauncherUpdateCheckAsync(manual: false);
        }
        catch (Exception ex) { Log.Warn("Background check: " + ex.Message); }
    }

    // ---------- long jobs ----------

    private async Task RunJob(CatalogItem item, Func<Task<string>> job, string kind)
    {
        // The job marks the project busy before its first await, so the status emitted next
        // shows the busy state straight away.
        Task<string> running = job();
        // Emitted before awaiting, while the job is still running.
        Emit("status", _engine.Status(item));
        try
        {
            string message = await running;
            Emit("jobDone", new { id = item.Id, kind, ok = true, message });
            // A tray notice is shown only when the window lacks focus and the setting allows it.
            if (Store.Settings.NotifyInstallFinished && !_form.ContainsFocus)
                _ui.Post(_ => _form.Notify(item.Name, message), null);
        }
        catch (UserFacingException ex) { Emit("jobDone", new { id = item.Id, kind, ok = false, message = ex.Message }); }
        catch (Exception ex)
        {
            Log.Error("Job " + kind + " " + item.Id, ex);
            Emit("jobDone", new { id = item.Id, kind, ok = false, message = item.Name + ": " + ex.Message });
        }
        // Forgetting the announced version means a later update for this item is announced again.
        Store.State.Notified.Remove(item.Id);
        // The final status is read off the UI thread after the job has ended, whatever its
        // outcome.
        Emit("status", await Task.Run(() => _engine.Status(item)));
    }

    private static async Task<object> FetchDocAsync(string url)
    {
        var uri = new Uri(url);
        // Only https on privotix.com or its subdomains is accepted. An unparseable url makes new
        // Uri throw, and that surfaces as the generic error, not a UserFacingException.
        if (uri.Scheme != Uri.UriSchemeHttps || (uri.Host != "privotix.com" && !uri.Host.EndsWith(".privotix.com")))
            throw new UserFacingException("Only guides from privotix.com open in the launcher.");
        // The cache name is the hex SHA-1 of the URL, so a given URL always maps to the same file.
        string cacheFile = Path.Combine(Paths.Cache, "docs", Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))) + ".html");
        try
        {
            string html = await Http.Client.GetStringAsync(uri);
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
            await File.WriteAllTextAsync(cacheFile, html);
            return new { html, url, offline = false };
        }
        catch (Exception) when (File.Exists(cacheFile))
        {
            string html = await File.ReadAllTextAsync(cacheFile);
            return new { html, url, offline = true };
        }
        catch (Exception) { throw new UserFacingException("The guide couldn't be loaded. Check your internet connection, or open it in your browser instead."); }
    }

    private void ApplySettings(JsonObject changes)
    {
        // Changes are merged by property name: current settings are serialized, each sent field
        // overwrites its counterpart, and the result is read back, so keys must match names as
        // written by Store.Json.
        var node = JsonSerializer.SerializeToNode(Store.Settings, Store.Json)!.AsObject();
        foreach (var (name, value) in changes) node[name] = value?.DeepClone();
        // A null result keeps the current settings.
        var updated = JsonSerializer.Deserialize<Settings>(node, Store.Json) ?? Store.Settings;

        var previous = Store.Settings;
        Store.Settings = updated;
        Store.SaveSettings();

        // Sign-in registration changes only when the value changed; background checks are started
        // when it is switched on.
        if (previous.RunAtSignIn != updated.RunAtSignIn)
        {
            SelfManager.SetRunAtSignIn(updated.RunAtSignIn);
            if (updated.RunAtSignIn) _form.StartBackgroundChecks();
        }
        if (previous.TextScale != updated.TextScale) _form.ApplyZoom(updated.TextScale);
        // Tray visibility is reapplied on every save, whatever changed.
        _form.UpdateTrayVisibility();
    }

    private object? ChooseLibrary()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose where the launcher puts the apps and games it installs",
            UseDescriptionForTitle = true,
            SelectedPath = Store.Settings.EffectiveLibrary,
            ShowNewFolderButton = true,
        };
        // Cancelling the dialog returns null and leaves settings unchanged.
        if (dialog.ShowDialog(_form) != System.Windows.Forms.DialogResult.OK) return null;
        string path = dialog.SelectedPath;
        // The check is a plain prefix match, case-insensitive, against Program Files, Program
        // Files (x86) and the Windows folder. A blank one (where the system has no such folder)
        // is left out, since every path starts with "".
        if (new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
            .Any(b => b.Length > 0 && path.StartsWith(b, StringComparison.OrdinalIgnoreCase)))
            throw new UserFacingException("Apps here update themselves, and Windows protects that folder. Choose a folder of your own instead, such as one in Documents or on another drive.");
        // Saved through the same merge as page settings, under the key libraryFolder.
        ApplySettings(new JsonObject { ["libraryFolder"] = path });
        return new { folder = path };
    }

    // ---------- outgoing channel ----------

    public void Emit(string name, object data) => Post(new { @event = name, data });

    private void Post(object payload)
    {
        // Serialization happens on the calling thread; only the send runs on the UI context.
        string json = JsonSerializer.Serialize(payload, Store.Json);
        _ui.Post(_ =>
        {
            // A failed send is logged and dropped, never retried.
            try { _core.PostWebMessageAsJson(json); }
            catch (Exception ex) { Log.Warn("Post to page failed: " + ex.Message); }
        }, null);
    }
}
