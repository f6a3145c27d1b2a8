/*
 * Works out, for each catalog project, whether and where it is installed on this PC and which
 * version, compares that with the latest release read from its feed, and carries out installs,
 * launches and removals. Status combines ResolveGame, Detect and the cached feed release into an
 * ItemStatus, which the setup and uninstall paths also rebuild afterwards to judge what actually
 * happened. An install goes FetchAsync, then DownloadAsync, then the portable, zip or setup
 * installer, and Record writes the outcome into the shared Store state. The _jobs map keeps each
 * project to one install or uninstall at a time, _setupGate lets only one external setup or
 * uninstaller run at once, and progress goes out through ProgressChanged via Report.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrivoTix.Launcher.Services;

/// <summary>
/// Decides what each project is on this computer, checks its feed, and installs, launches, and removes it.
/// </summary>
internal sealed class InstallEngine
{
    /// <summary>
    /// Raised synchronously from inside Report, on whichever thread the install or uninstall is
    /// running on at that moment.
    /// </summary>
    public event Action<Progress>? ProgressChanged;

    /// <summary>
    /// Read by every refresh and status call; the feed cache loaded at construction was filtered
    /// against the catalog passed to the constructor.
    /// </summary>
    public Catalog Catalog { get; set; }

    /// <summary>
    /// Holds one entry per project with an install or uninstall in progress. IsBusy reports whether
    /// an entry is present, and TryAdd on this map is the guard that refuses a second job for the
    /// same id.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _jobs =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest known release per project id. It is filled from the disk cache at start-up, by
    /// RefreshFeedsAsync, and by FetchAsync when no release was known yet.
    /// </summary>
    private readonly ConcurrentDictionary<string, LatestRelease> _latest = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the message shown for the last failed feed check of each id. It is cleared as soon as
    /// a read for that id completes without throwing.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _feedErrors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One slot shared by all projects, so only one setup or uninstaller process runs at a time
    /// across the whole engine.
    /// </summary>
    private readonly SemaphoreSlim _setupGate = new(1, 1);

    public InstallEngine(Catalog catalog)
    {
        Catalog = catalog;
        // Loaded here so Status can show the last known versions before any network refresh has
        // finished.
        LoadFeedCache();
    }

    private static string FeedCacheFile
        => Path.Combine(Paths.Cache, "feeds.json");

    /// <summary>
    /// Drops entries for ids the current catalog doesn't contain. A missing file leaves _latest
    /// empty, and a read or parse error is only logged, so a bad cache never stops construction.
    /// </summary>
    private void LoadFeedCache()
    {
        try
        {
            if (!File.Exists(FeedCacheFile)) return;
            var cached = JsonSerializer.Deserialize<Dictionary<string, LatestRelease>>(
                File.ReadAllText(FeedCacheFile), Store.Json);
            foreach ((string id, LatestRelease release) in cached ?? new())
                if (Catalog.Find(id) is not null) _latest[id] = release;
        }
        catch (Exception ex)
        {
            Log.Warn("Feed cache unreadable: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the concurrent map into a plain dictionary so it serialises as an ordinary JSON
    /// object; write failures are only logged.
    /// </summary>
    private void SaveFeedCache()
    {
        try
        {
            File.WriteAllText(FeedCacheFile,
                JsonSerializer.Serialize(_latest.ToDictionary(p => p.Key, p => p.Value), Store.Json));
        }
        catch (Exception ex)
        {
            Log.Warn("Feed cache not saved: " + ex.Message);
        }
    }

    /// <summary>
    /// True while InstallAsync or UninstallAsync holds a job for this id.
    /// </summary>
    public bool IsBusy(string id) => _jobs.ContainsKey(id);

    // ------------------------------------------------------------------
    // Checking
    // ------------------------------------------------------------------

    public async Task RefreshFeedsAsync(CancellationToken ct)
    {
        // All feeds are read in parallel. Items without a feed are skipped entirely, so they never
        // get an entry in either map here.
        await Task.WhenAll(Catalog.Items
            .Where(i => i.Feed is not null)
            .Select(async item =>
            {
                try
                {
                    LatestRelease? release = await Feeds.ReadAsync(item, ct);
                    // A null release keeps the previously cached one but still clears the error,
                    // since the read itself succeeded.
                    if (release is not null) _latest[item.Id] = release;
                    _feedErrors.TryRemove(item.Id, out _);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Exceptions raised after cancellation is requested are not caught, so
                    // cancelling propagates out of WhenAll. Network failures and timeouts get the
                    // connection message, and anything else gets the generic one.
                    _feedErrors[item.Id] = ex is HttpRequestException or TaskCanceledException
                        ? "Couldn't reach privotix.com to check for the latest version."
                        : "The update information for this project couldn't be read.";
                    Log.Warn($"Feed {item.Id}: {ex.Message}");
                }
            }));
        // Saved even when some feeds failed, so the successful reads survive a restart. This is
        // not reached if cancellation propagated.
        SaveFeedCache();
    }

    public LatestRelease? Latest(string id) => _latest.TryGetValue(id, out var r) ? r : null;

    // ------------------------------------------------------------------
    // Status
    // ------------------------------------------------------------------

    public List<ItemStatus> AllStatus() => Catalog.Items.Select(Status).ToList();

    /// <summary>
    /// Builds the whole picture for one project on each call from disk, registry and process state.
    /// For example, installed 1.2 with feed 1.3 sets UpdateAvailable. If the installed version
    /// equals the feed's 1.3 and the feed has a display label such as "1.3 beta", that label
    /// replaces the installed version.
    /// </summary>
    public ItemStatus Status(CatalogItem item)
    {
        var s = new ItemStatus { Id = item.Id, Installable = item.Installable, Busy = IsBusy(item.Id) };

        (string? gameFolder, bool viaSteam) = ResolveGame(item.Game);
        // GameFound and GameFolder stay at their defaults for projects without a game spec.
        if (item.Game is not null)
        {
            s.GameFound = gameFolder is not null;
            s.GameFolder = gameFolder;
        }

        LatestRelease? latest = Latest(item.Id);
        (bool installed, string? installedVersion, string? installPath, bool hashDiffers) =
            Detect(item, gameFolder, latest);
        s.Installed = installed;
        s.InstalledVersion = installedVersion;
        s.InstallPath = installPath;

        if (latest is not null)
        {
            s.LatestVersion = latest.DisplayVersion ?? latest.Version;
            s.LatestNotes = latest.Notes;
            s.LatestSize = latest.Size;
            s.LatestPublished = latest.Published;
            // An update is offered either when a hash-match rule saw the file differ from the
            // feed's hash, which reports no installed version, or when the feed version compares
            // newer than the installed one.
            s.UpdateAvailable = installed
                && (hashDiffers || Versions.IsNewer(latest.Version, installedVersion));
            // When the installed version equals the feed version, the feed's display label
            // replaces it so both columns read the same.
            if (installedVersion is not null
                && latest.DisplayVersion is not null
                && Versions.Compare(installedVersion, latest.Version) == 0)
            {
                s.InstalledVersion = latest.DisplayVersion;
            }
        }

        s.FeedError = _feedErrors.TryGetValue(item.Id, out string? feedError) ? feedError : null;

        string? launchTarget = ResolveLaunch(item, installPath, gameFolder, viaSteam);
        s.CanLaunch = installed && launchTarget is not null;
        // Without an explicit label, mods and games say Play and every other category says Open.
        s.LaunchLabel = item.Launch?.Label
            ?? (item.Category is "mods" or "games" ? "Play" : "Open");

        // Removal is offered only when the project is installed and its uninstall route can work.
        // "setup" always can, "game-files" needs a known game folder, and "uninstall-key" needs a
        // registry uninstall command. Any other route needs a portable or zip install.
        s.CanUninstall = installed && item.Install?.Uninstall switch
        {
            "setup" => true,
            "game-files" => gameFolder is not null,
            "uninstall-key" => UninstallCommand(item) is not null,
            _ => item.Install?.Type is "portable" or "zip",
        };

        // Lists only alternates with at least one existing path, and none at all when the project
        // is not installed.
        s.Alternates = installed
            ? (item.Launch?.Alternates ?? [])
                .Where(a => FirstExisting(a.Paths, gameFolder, installPath) is not null)
                .Select(a => new AlternateStatus(a.Id, a.Label)).ToList()
            : [];

        s.Requirements = CheckRequirements(item, gameFolder);
        return s;
    }

    /// <summary>For each requirement, which listed path is actually on disk.</summary>
    private static List<RequirementStatus> CheckRequirements(CatalogItem item, string? gameFolder)
    {
        // Requirements without file patterns produce no entry, so each RequirementStatus carries
        // the requirement's position r rather than its index in this list.
        var result = new List<RequirementStatus>();
        for (int r = 0; r < item.Requirements.Count; r++)
        {
            RequirementSpec req = item.Requirements[r];
            if (req.Files.Count == 0) continue;
            int found = -1;
            // Stops at the first pattern that exists on disk and uses its index to pick the
            // matching FoundText entry, with a generic text when FoundText is shorter. Patterns
            // that need {game} are skipped while the game folder is unknown.
            for (int f = 0; f < req.Files.Count && found < 0; f++)
            {
                if (req.Files[f].Contains("{game}") && gameFolder is null) continue;
                if (SystemInfo.FileExistsPattern(SystemInfo.ExpandPath(req.Files[f], gameFolder, null))) found = f;
            }
            result.Add(found >= 0
                ? new RequirementStatus(r, true, found < req.FoundText.Count ? req.FoundText[found] : "Found on this PC")
                : new RequirementStatus(r, false, req.MissingText ?? "Not found on this PC"));
        }
        return result;
    }

    /// <summary>Where the game is installed, and whether it was found through Steam.</summary>
    public static (string? Folder, bool ViaSteam) ResolveGame(GameSpec? game)
    {
        // Without a game spec there is nothing to look for.
        if (game is null) return (null, false);

        // Sources are tried in a fixed order: the Steam app id, then folder-pointer files, then
        // registry values. The first folder that passes ContainsGame wins.
        if (game.SteamAppId is int appId)
        {
            string? steam = SystemInfo.SteamGameFolder(appId);
            if (steam is not null && ContainsGame(steam)) return (steam, true);
        }
        foreach (string file in game.DirFiles)
        {
            try
            {
                var expanded = SystemInfo.ExpandPath(file, null, null);
                if (!File.Exists(expanded)) continue;
                // Each pointer file is expected to hold just a folder path, possibly quoted. A
                // read or path error makes that file be skipped silently.
                string folder = File.ReadAllText(expanded).Trim().Trim('"');
                if (ContainsGame(folder)) return (folder, false);
            }
            catch { }
        }
        foreach (string reg in game.Registry)
        {
            // Entries have the form key|valueName and are split at the last bar. For example,
            // "HKCU\Software\Vendor\Game|Path" gives key "HKCU\Software\Vendor\Game" and value
            // "Path".
            int bar = reg.LastIndexOf('|');
            if (bar < 0) continue;
            string key = reg[..bar];
            string value = reg[(bar + 1)..];
            try
            {
                // Any key not starting with HKCU is read from HKLM; the subkey is everything after
                // the first backslash.
                RegistryHive hive = key.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase)
                    ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
                string subKey = key[(key.IndexOf('\\') + 1)..];
                // Both the 64-bit and 32-bit registry views are tried, because an installer may
                // have written into either.
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using RegistryKey? root = RegistryKey.OpenBaseKey(hive, view);
                    using RegistryKey? sub = root.OpenSubKey(subKey);
                    // A trailing backslash is stripped both for the check and in the returned
                    // folder.
                    if (sub?.GetValue(value) is string folder && ContainsGame(folder.TrimEnd('\\')))
                        return (folder.TrimEnd('\\'), false);
                }
            }
            catch { }
        }
        return (null, false);

        // A folder counts only if it exists and, when the spec names an exe, contains that file
        // directly.
        bool ContainsGame(string? folder) =>
            folder is not null
            && Directory.Exists(folder)
            && (game.Exe is null || File.Exists(Path.Combine(folder, game.Exe)));
    }

    /// <summary>
    /// Tries the item's detection rules in catalog order and returns the first one that matches. A
    /// rule that throws is logged and the next is tried, and if none matches the item is reported
    /// as not installed.
    /// </summary>
    private (bool Installed, string? Version, string? Path, bool HashDiffers) Detect(
        CatalogItem item, string? gameFolder, LatestRelease? latest)
    {
        // Whatever this launcher wrote last time, even if the folder has since moved.
        Store.State.Items.TryGetValue(item.Id, out var record);
        // This is the folder that install-relative paths expand against: the recorded path if
        // there is one, otherwise the spec folder under the current library.
        string? folder = record?.Path;
        if (folder == null && item.Install?.Folder is { } f) folder = Path.Combine(Store.Settings.EffectiveLibrary, f);

        foreach (DetectSpec d in item.Detect)
        {
            try
            {
                switch (d.Type)
                {
                    case "record":
                        // The record is believed only while its path still exists as a folder or a
                        // file.
                        if (record is { } rec && (Directory.Exists(rec.Path) || File.Exists(rec.Path)))
                            return (true, rec.Version, rec.Path, false);
                        break;

                    case "uninstall-key":
                        if (d.Key is null) break;
                        // The version value name defaults to DisplayVersion. When d.Path names a
                        // file inside InstallLocation, that file's own version takes precedence.
                        var uninstallVersion = SystemInfo.UninstallValue(d.Key, d.Value ?? "DisplayVersion");
                        if (uninstallVersion is not null)
                        {
                            string? location = SystemInfo.UninstallValue(d.Key, "InstallLocation");
                            if (location is not null && d.Path is not null)
                            {
                                string? file = SystemInfo.FileVersion(Path.Combine(location, d.Path));
                                if (file is not null) uninstallVersion = file;
                            }
                            return (true, uninstallVersion, location, false);
                        }
                        break;

                    case "hash-match":
                        if (d.Path is null || (d.Path.Contains("{game}") && gameFolder is null)) break;
                        string? live = SystemInfo.ExpandPath(d.Path, gameFolder, folder);
                        if (!File.Exists(live)) break;
                        // The reported folder is the game folder for {game} paths, otherwise the
                        // directory of the file itself.
                        string where = d.Path.Contains("{game}") ? gameFolder! : Path.GetDirectoryName(live)!;
                        string feedName = d.FeedFile ?? Path.GetFileName(live);
                        // With a feed hash for this file name, a match means the feed version is
                        // installed. A mismatch reports the project installed with an unknown
                        // version and HashDiffers set, which Status turns into an update. Without
                        // a hash, the recorded version is used.
                        if (latest is not null && latest.FileHashes.TryGetValue(feedName, out var hash))
                        {
                            return HashOf(live).Equals(hash, StringComparison.OrdinalIgnoreCase)
                                ? (true, latest.Version, where, false)
                                : (true, null, where, true);
                        }
                        return (true, record?.Version, where, false);

                    case "exists":
                    case "file-version":
                    case "text-file":
                    case "json-file":
                        if (d.Path is null || (d.Path.Contains("{game}") && gameFolder is null)) break;
                        string target = SystemInfo.ExpandPath(d.Path, gameFolder, folder);
                        if (!File.Exists(target)) break;
                        // An "exists" rule yields no version of its own. A version read as null
                        // falls back to the last recorded one.
                        string? version = d.Type switch
                        {
                            "file-version" => SystemInfo.FileVersion(target),
                            "text-file" => ReadTextVersion(target, d.Pattern),
                            "json-file" => ReadJsonVersion(target, d.Property ?? "version"),
                            _ => null,
                        };
                        return (true, version ?? record?.Version,
                                d.Path.Contains("{game}") ? gameFolder : Path.GetDirectoryName(target), false);
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Detect {item.Id}/{d.Type}: {ex.Message}");
            }
        }
        return (false, null, null, false);
    }

    private static string HashOf(string file)
    {
        // The file is opened with read, write and delete sharing, so hashing works while another
        // process holds it open.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Returns the first candidate, in list order, that expands to an existing file. Candidates
    /// whose {game} or {install} placeholder can't be filled are skipped.
    /// </summary>
    private static string? FirstExisting(IEnumerable<string> candidates, string? gameFolder, string? installPath)
    {
        foreach (string candidate in candidates)
        {
            if (candidate.Contains("{game}") && gameFolder is null) continue;
            if (candidate.Contains("{install}") && installPath is null) continue;
            string expanded = SystemInfo.ExpandPath(candidate, gameFolder, installPath)!;
            if (File.Exists(expanded)) return expanded;
        }
        return null;
    }

    private static string? ReadTextVersion(string file, string? pattern)
    {
        string text = File.ReadAllText(file);
        // Without a pattern, the first line of the trimmed text is used. With one, the result is
        // group 1 of the first case-insensitive, multiline match; for example "version=(\S+)" on
        // "version=2.4" gives "2.4".
        if (string.IsNullOrEmpty(pattern)) return text.Trim().Split('\n')[0].Trim();
        Match match = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static string? ReadJsonVersion(string file, string property)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        JsonElement element = doc.RootElement;
        // The property is a dotted path: "app.version" reads root.app.version, and any missing
        // step returns null. Non-string values come back as their JSON text.
        foreach (string part in property.Split('.'))
            if (!element.TryGetProperty(part, out element)) return null;
        return element.ToString();
    }

    /// <summary>
    /// Items without a launch spec use the default exe route. A null result means there is nothing
    /// to start, which Status reads as not launchable.
    /// </summary>
    private string? ResolveLaunch(CatalogItem item, string? installPath, string? gameFolder, bool viaSteam)
    {
        LaunchSpec launch = item.Launch ?? new LaunchSpec { Type = "exe" };
        switch (launch.Type)
        {
            case "url": return launch.Url;
            case "paths": return FirstExisting(launch.Paths, gameFolder, installPath);
            case "game":
                var outsideGamePaths = launch.Paths.Where(p => !p.Contains("{game}"));
                string? outsideGame = FirstExisting(outsideGamePaths, gameFolder, installPath);
                if (outsideGame is not null) return outsideGame;
                if (viaSteam && item.Game?.SteamAppId is int id) return $"steam://rungameid/{id}";
                return FirstExisting(launch.Paths, gameFolder, installPath);
            default:
                // The default route needs both an install path and a listed exe, and that file
                // must exist.
                if (installPath is null || item.Install?.Exe is null) return null;
                string exe = Path.Combine(installPath, item.Install.Exe);
                return File.Exists(exe) ? exe : null;
        }
    }

    // ------------------------------------------------------------------
    // Installing and launching
    // ------------------------------------------------------------------

    public string Launch(CatalogItem item, string? alternateId = null)
    {
        (string? gameFolder, bool viaSteam) = ResolveGame(item.Game);
        // Status is recomputed so the install path reflects what detection finds now, not what was
        // shown earlier.
        ItemStatus status = Status(item);
        // An unknown alternate id throws. A known one whose paths are all missing yields null and
        // falls through to the not-installed message below.
        string? target = alternateId is not null
            ? FirstExisting(item.Launch?.Alternates.FirstOrDefault(a => a.Id == alternateId)?.Paths
                            ?? throw new UserFacingException("That way of starting it isn't available."),
                            gameFolder, status.InstallPath)
            : ResolveLaunch(item, status.InstallPath, gameFolder, viaSteam);

        if (target is null)
            throw new UserFacingException(item.Name + " isn't installed, so there is nothing to start.");

        var info = new ProcessStartInfo(target) { UseShellExecute = true };
        if (File.Exists(target)) info.WorkingDirectory = Path.GetDirectoryName(target);
        // A web or steam: address goes to the shell, which opens it under Mono too.
        if (File.Exists(target)) Process.Start(info)?.Dispose(); else Paths.OpenInShell(target);
        // The message names the game when there is one, and adds "through Steam" for steam:
        // targets.
        return "Starting " + (item.Game?.Name ?? item.Name)
               + (target.StartsWith("steam:", StringComparison.OrdinalIgnoreCase) ? " through Steam." : ".");
    }

    public void Cancel(string id)
    {
        // Only InstallAsync passes the registered token into its work; an id with no job is
        // ignored.
        if (_jobs.TryGetValue(id, out CancellationTokenSource? cts)) cts.Cancel();
    }

    /// <summary>
    /// Registers the job, fetches the file, hands it to the installer for its type, then removes
    /// the download. Failures other than UserFacingException are logged, reported as failed and
    /// rewrapped with a friendly message. A UserFacingException passes through without a failed
    /// report.
    /// </summary>
    public async Task<string> InstallAsync(CatalogItem item)
    {
        if (!item.Installable || item.Install is null)
            throw new UserFacingException(item.Name + " can't be installed from the launcher yet.");

        var cts = new CancellationTokenSource();
        // TryAdd is atomic, so two concurrent calls for the same id can't both proceed.
        if (!_jobs.TryAdd(item.Id, cts))
            throw new UserFacingException(item.Name + " is already being installed.");

        try
        {
            (string downloaded, string version) = await FetchAsync(item, cts.Token);

            string result = item.Install.Type switch
            {
                "portable" => InstallPortable(item, downloaded, version),
                "zip" => InstallZip(item, downloaded, version),
                "setup" => await RunSetupAsync(item, downloaded, version, cts.Token),
                _ => throw new UserFacingException("Unknown install type " + item.Install.Type),
            };

            // The download is removed only on success. A portable install has already moved it
            // away, so nothing is found here in that case.
            TryDelete(downloaded);
            Report(item.Id, "done", 0, null, result);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation during the download and during the wait for a setup; the user
            // sees a cancelled report and message.
            Report(item.Id, "cancelled", 0, null, item.Name + ": cancelled.");
            throw new UserFacingException("Installing " + item.Name + " was cancelled.");
        }
        catch (Exception ex) when (ex is not UserFacingException)
        {
            Log.Error("Install " + item.Id + " failed", ex);
            Report(item.Id, "failed", 0, null, ex.Message);
            throw new UserFacingException(Friendly(item, ex));
        }
        finally
        {
            // Runs on every exit path, so the item stops being busy even after a failure.
            _jobs.TryRemove(item.Id, out _);
            cts.Dispose();
        }
    }

    /// <summary>
    /// Uses the cached release if there is one, otherwise reads the feed once now and caches the
    /// result.
    /// </summary>
    private async Task<(string File, string Version)> FetchAsync(CatalogItem item, CancellationToken ct)
    {
        InstallSpec spec = item.Install!;
        LatestRelease? release = Latest(item.Id);
        if (release is null)
        {
            Report(item.Id, "checking", 0, null, "Checking for the latest version");
            release = await Feeds.ReadAsync(item, ct);
            if (release is not null) _latest[item.Id] = release;
        }

        // A feed-supplied download URL takes precedence. Otherwise the spec URL's {version}
        // placeholder is filled with the release version, or with nothing when no release is
        // known, and with neither URL there is no download.
        string url = release?.DownloadUrl ?? spec.Url?.Replace("{version}", release?.Version ?? "")
            ?? throw new UserFacingException("There is no download for " + item.Name + " yet.");
        if (url.Contains("{version}"))
            throw new UserFacingException("The latest version of " + item.Name
                                          + " couldn't be found. Check your connection and try again.");

        string version = release?.Version ?? "";
        // The saved file name comes from the spec's name template, or else from the last segment
        // of the URL path.
        string name = spec.FileName?.Replace("{version}", version)
                      ?? Path.GetFileName(new Uri(url).LocalPath);
        // The host check runs before any bytes are requested.
        CheckHost(url, spec.Hosts);
        string file = await DownloadAsync(item, url, version, name, release?.Sha256, release?.Size, ct);
        return (file, version);
    }

    /// <summary>
    /// Runs a setup, allowing one at a time so two installers never fight over the same screen.
    /// </summary>
    private async Task<int> RunGatedAsync(CatalogItem item, string exe, string args, string message,
        CancellationToken ct)
    {
        // The waiting report goes out even when the gate is free, and is replaced by running-setup
        // as soon as the gate is taken.
        Report(item.Id, "waiting", 0, null, "Waiting for another setup to finish before " + item.Name);
        // Cancelling while waiting throws before the try block, so the Release in the finally
        // below is not reached for a gate that was never taken.
        await _setupGate.WaitAsync(ct);
        try
        {
            Report(item.Id, "running-setup", 0, null, message);
            Process process;
            try
            {
                // The process starts through the shell, and a null Process is treated as a failed
                // start.
                process = Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    Arguments = args,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? Paths.Downloads,
                }) ?? throw new UserFacingException("The " + item.Name + " setup didn't start.");
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Mapped to a user-facing message saying administrator permission was declined.
                throw new UserFacingException(item.Name + " needs administrator permission for this, and it was declined.");
            }
            using (process)
            {
                // Cancelling ends this wait but does not stop the setup process itself.
                await process.WaitForExitAsync(ct);
                return process.ExitCode;
            }
        }
        finally
        {
            // Each successful WaitAsync is paired with exactly one Release, whatever happens while
            // the process runs.
            _setupGate.Release();
        }
    }

    /// <summary>
    /// Maps exceptions caught by InstallAsync to messages. The two IOException HRESULTs checked
    /// here are the ones reported as the program being open.
    /// </summary>
    private static string Friendly(CatalogItem item, Exception ex) => ex switch
    {
        HttpRequestException => "The download of " + item.Name
                                + " failed: the website couldn't be reached. Check your connection and try again.",
        IOException io when unchecked(io.HResult == (int)0x80070020 || io.HResult == (int)0x80070021) =>
            item.Name + " is open, so its files can't be replaced. Close it and try again.",
        UnauthorizedAccessException => "Windows refused access to the install folder for " + item.Name + ". Try a different library folder in Settings.",
        _ => item.Name + " couldn't be installed: " + ex.Message,
    };

    /// <summary>A download must come from somewhere this launcher knows is PrivoTix.</summary>
    private static void CheckHost(string url, List<string> allowed)
    {
        // Only https passes. The host must equal an allowed entry or end with a dot plus one, so
        // "cdn.example.com" passes for "example.com" while "otherexample.com" does not. Allowed
        // entries are compared as given against the lower-cased host.
        var uri = new Uri(url);
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new UserFacingException("Refused a download that isn't over HTTPS.");
        string host = uri.Host.ToLowerInvariant();
        if (!allowed.Any(a => host == a || host.EndsWith("." + a)))
            throw new UserFacingException("Refused a download from " + host + ", which isn't a PrivoTix server.");
    }

    /// <summary>
    /// Downloads to a .part file, resuming a leftover partial file with an HTTP Range request, then
    /// checks size and SHA-256 before renaming the file into place. For example, id "tool", version
    /// "1.4" and file "tool.exe" give "tool-1.4-tool.exe"; without a version the middle part is
    /// "latest".
    /// </summary>
    private async Task<string> DownloadAsync(CatalogItem item, string url, string version, string fileName,
        string? sha256, long? expectedSize, CancellationToken ct)
    {
        // Invalid file-name characters are removed by splitting on them and joining the pieces.
        string safeName = string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));
        string final = Path.Combine(Paths.Downloads, $"{item.Id}-{(version.Length > 0 ? version : "latest")}-{safeName}");
        string part = final + ".part";

        // A finished file from an earlier run is never reused; it is deleted and fetched again.
        if (File.Exists(final)) File.Delete(final);

        using HttpRequestMessage request = new(HttpMethod.Get, url);
        long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
        // For example, a 3 MB .part file asks the server for bytes from offset 3 MB onward.
        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);

        Report(item.Id, "downloading", existing, expectedSize, "Downloading " + item.Name);

        using HttpResponseMessage response = await Http.Downloads.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (existing > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
            existing = 0; // the server ignored the range request; start again
        // Any error status throws HttpRequestException here, before the .part file is opened.
        response.EnsureSuccessStatusCode();

        // On a resumed download Content-Length covers only the remaining bytes, so the amount
        // already on disk is added. For example, 3 MB on disk plus 7 MB of content gives a 10 MB
        // total; without the header, the feed's expected size is used.
        long? total = response.Content.Headers.ContentLength is long length
            ? length + existing : expectedSize;

        using (Stream input = await response.Content.ReadAsStreamAsync(ct))
        using (FileStream output = new(part, existing > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            var buffer = new byte[64 * 1024];
            long received = existing;
            var clock = Stopwatch.StartNew();
            long lastBytes = received;
            double speed = 0;
            TimeSpan lastReport = TimeSpan.Zero;

            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;

                // Speed over a moving window, so it doesn't jump around or read zero between TLS packets.
                TimeSpan now = clock.Elapsed;
                // Progress is reported at most about four times a second.
                if (now - lastReport > TimeSpan.FromMilliseconds(250))
                {
                    double seconds = (now - lastReport).TotalSeconds;
                    double instant = (received - lastBytes) / Math.Max(seconds, 0.001);
                    // Exponential smoothing weights the new reading at 30 percent, and the first
                    // reading is taken as it is. For example, a current speed of 1.0 MB/s and a
                    // reading of 2.0 MB/s give 1.3 MB/s.
                    speed = speed == 0 ? instant : speed * 0.7 + instant * 0.3;
                    lastBytes = received;
                    lastReport = now;
                    Report(item.Id, "downloading", received, total, "Downloading " + item.Name, speed);
                }
            }
        }

        // The size is checked against the feed's figure, not the server's header. A mismatch
        // deletes the partial file so the next attempt starts fresh instead of resuming.
        if (expectedSize is long expected && new FileInfo(part).Length != expected)
        {
            File.Delete(part);
            throw new UserFacingException("The download of " + item.Name
                                          + " was the wrong size, so it was thrown away. Please try again.");
        }

        if (!string.IsNullOrWhiteSpace(sha256))
        {
            Report(item.Id, "verifying", 0, null, "Checking the download of " + item.Name);
            using FileStream check = File.OpenRead(part);
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(check, ct));
            if (!hash.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The stream is closed first so the delete isn't refused while this handle is
                // still open.
                check.Close();
                File.Delete(part);
                throw new UserFacingException("The download of " + item.Name
                    + " didn't match its published checksum, so it was thrown away. Please try again.");
            }
        }

        // The rename happens only after all checks have passed.
        File.Move(part, final, overwrite: true);
        return final;
    }

    /// <summary>
    /// Moves the single downloaded file into the install folder under the exe name, so no copy of
    /// it remains among the downloads.
    /// </summary>
    private string InstallPortable(CatalogItem item, string downloaded, string version)
    {
        InstallSpec spec = item.Install!;
        Report(item.Id, "installing", 0, null, "Installing " + item.Name);

        string folder = InstallFolder(item);
        Directory.CreateDirectory(folder);

        // The name is the listed exe, then the spec's file name, then the downloaded file's own
        // name.
        string exeName = spec.Exe ?? spec.FileName ?? Path.GetFileName(downloaded);
        string target = Path.Combine(folder, exeName);
        // Refuses to overwrite a running copy of this exact exe.
        EnsureNotRunning(item, target);
        File.Move(downloaded, target, overwrite: true);

        // A version embedded in the file wins over the feed version.
        string? foundVersion = SystemInfo.FileVersion(target) ?? version;
        Record(item, foundVersion, folder, CreateShortcuts(item, target));
        return item.Name + " " + Pretty(foundVersion) + " is installed.";
    }

    private string InstallZip(CatalogItem item, string downloaded, string version)
    {
        Report(item.Id, "installing", 0, null, "Unpacking " + item.Name);

        string folder = InstallFolder(item);
        // Unpacks into a per-item staging folder first, after removing one left over from a
        // previous run.
        string staging = Path.Combine(Paths.Downloads, item.Id + "-unpack");
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        ZipFile.ExtractToDirectory(downloaded, staging);

        // A zip with one folder inside is put in directly rather than nested an extra level.
        string source = staging;
        string[] top = Directory.GetFileSystemEntries(staging);
        // For example, a zip holding only "Tool/" has Tool's contents copied straight into the
        // install folder.
        if (top.Length == 1 && Directory.Exists(top[0])) source = top[0];

        if (item.Install?.Exe is { } listedExe) EnsureNotRunning(item, Path.Combine(folder, listedExe));

        // Files are copied over whatever is already there; files in the install folder that the
        // new zip lacks stay in place.
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string destination = Path.Combine(folder, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
        Directory.Delete(staging, true);

        string? target = item.Install?.Exe is { } exe ? Path.Combine(folder, exe) : null;
        // Shortcuts are made only when the listed exe exists after unpacking.
        List<string> shortcuts = target is not null && File.Exists(target) ? CreateShortcuts(item, target) : [];
        Record(item, version, folder, shortcuts);
        return item.Name + " " + Pretty(version) + " is installed.";
    }

    /// <summary>
    /// Runs the setup, then checks what is installed afterwards and reports that, rather than trusting the
    /// setup's exit code alone.
    /// </summary>
    private async Task<string> RunSetupAsync(CatalogItem item, string setup, string version,
        CancellationToken ct)
    {
        // The setup's arguments come from the spec, or are empty when none are given.
        int exit = await RunGatedAsync(item, setup, item.Install?.Args ?? "",
            "The " + item.Name + " setup is open. Follow it through; the launcher carries on when it closes.",
            ct);

        // A fresh status is built after the setup closes, using the feed release already cached.
        ItemStatus fresh = Status(item);
        // Judged from what detection finds on this PC, not from the exit code alone.
        if (fresh.Installed && !fresh.UpdateAvailable)
        {
            string recorded = fresh.InstalledVersion ?? version;
            // With keepPath, the previously recorded folder is kept when detection reported no
            // path.
            Record(item, recorded, fresh.InstallPath ?? "", [], keepPath: true);
            return item.Name + " " + Pretty(recorded) + " is installed.";
        }
        // Installed but still behind the feed means the setup didn't update, and nothing is
        // recorded.
        if (fresh.Installed)
            return "The " + item.Name + " setup closed, but the older version is still installed. If you meant to update, run it again.";

        // When the only detection is the launcher's own record, detection can't confirm the setup,
        // so a zero exit code is taken as success.
        if (exit == 0 && !item.Detect.Any(d => d.Type != "record"))
        {
            Record(item, version, "", [], keepPath: true);
            return "The " + item.Name + " setup finished.";
        }

        throw new UserFacingException(exit == 0
            ? $"The {item.Name} setup closed, but {item.Name} doesn't appear to be installed. If you cancelled it, that's fine; otherwise try again."
            : $"The {item.Name} setup closed with error code {exit}. The launcher didn't change anything.");
    }

    /// <summary>
    /// Looks through uninstall-key rules in order, preferring the quiet uninstall command over the
    /// normal one for each key.
    /// </summary>
    private string? UninstallCommand(CatalogItem item)
    {
        foreach (DetectSpec d in item.Detect.Where(d => d.Type == "uninstall-key" && d.Key is not null))
        {
            string? command = SystemInfo.UninstallValue(d.Key!, "QuietUninstallString")
                              ?? SystemInfo.UninstallValue(d.Key!, "UninstallString");
            if (command is not null) return command;
        }
        return null;
    }

    /// <summary>
    /// There are three routes. Portable and zip installs are deleted directly, game-files items
    /// have their listed files removed from the game folder, and anything else runs the setup again
    /// or the registered uninstaller, then re-detects to decide whether the record can go.
    /// </summary>
    public async Task<string> UninstallAsync(CatalogItem item)
    {
        // The source registered here only marks the item busy; the external steps below run with
        // CancellationToken.None.
        if (!_jobs.TryAdd(item.Id, new CancellationTokenSource()))
            throw new UserFacingException(item.Name + " is busy. Wait for it to finish first.");

        try
        {
            Report(item.Id, "uninstalling", 0, null, "Removing " + item.Name);

            if (item.Install?.Type is "portable" or "zip")
            {
                Store.State.Items.TryGetValue(item.Id, out InstallRecord? rec);
                // The recorded folder wins over the computed one, so a changed library setting
                // still finds the old location.
                string folder = rec?.Path is { Length: > 0 } p ? p : InstallFolder(item);

                if (item.Install.Exe is { } exe) EnsureNotRunning(item, Path.Combine(folder, exe));
                foreach (string shortcut in rec?.Shortcuts ?? []) Shortcuts.TryDelete(shortcut);
                // The folder is deleted only if it lies strictly inside the current or default
                // library; otherwise only the shortcuts and the record are removed.
                if (Directory.Exists(folder) && IsInsideLibrary(folder))
                    Directory.Delete(folder, true);

                Store.State.Items.Remove(item.Id);
                Store.SaveState();
                return item.Name + " has been removed.";
            }

            if (item.Install?.Uninstall == "game-files")
            {
                (string? game, _) = ResolveGame(item.Game);
                if (game is null)
                    throw new UserFacingException("The " + (item.Game?.Name ?? "game")
                                                  + " folder couldn't be found, so there's nothing to remove.");
                RemoveGameFiles(item, game);
                Store.State.Items.Remove(item.Id);
                Store.SaveState();
                return (item.Name + " has been removed. " + item.Install.UninstallNote).Trim();
            }

            if (item.Install?.Uninstall == "setup")
            {
                // Re-running the setup is the uninstall step.
                string setup = (await FetchAsync(item, CancellationToken.None)).File;
                await RunGatedAsync(item, setup, "",
                    "The " + item.Name + " setup is open. Choose Uninstall in it; the launcher carries on "
                    + "when it closes.",
                    CancellationToken.None);
                TryDelete(setup);
            }
            else
            {
                string? command = UninstallCommand(item);
                if (command is null)
                    throw new UserFacingException(item.Name + " has no uninstaller the launcher can find. Run its setup again and choose Uninstall.");
                (string exe, string args) = SplitCommand(command);
                await RunGatedAsync(item, exe, args,
                    "The " + item.Name + " uninstaller is open. The launcher carries on when it closes.",
                    CancellationToken.None);
            }

            // Whether the record is dropped depends on detection afterwards, not on the
            // uninstaller's exit code.
            ItemStatus remaining = Status(item);
            if (remaining.Installed)
                return $"The {item.Name} uninstaller closed, but {item.Name} still appears to be installed.";

            Store.State.Items.Remove(item.Id);
            Store.SaveState();
            return item.Name + " has been removed.";
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new UserFacingException("Removing " + item.Name + " needs administrator permission, and it was declined.");
        }
        finally
        {
            // The job is removed and idle is reported on every path, so the interface doesn't stay
            // on "Removing".
            _jobs.TryRemove(item.Id, out CancellationTokenSource? cts);
            cts?.Dispose();
            Report(item.Id, "idle", 0, null, "");
        }
    }

    /// <summary>Deletes the files a manual addition put in the game folder, asking Windows only if needed.</summary>
    private static void RemoveGameFiles(CatalogItem item, string game)
    {
        // Refuses if any process with the game exe's name is running, wherever it runs from.
        if (item.Game?.Exe is { } gameExe
            && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(gameExe)).Length > 0)
            throw new UserFacingException(item.Game.Name + " is running. Close it, then try again.");

        // Only listed files that exist are touched. Files refused with an access error are
        // gathered for a single elevated delete.
        var found = item.Install!.UninstallFiles
            .Select(f => SystemInfo.ExpandPath(f, game, null)!)
            .Where(File.Exists).ToList();
        var locked = new List<string>();
        foreach (string file in found)
        {
            try { File.Delete(file); }
            catch (UnauthorizedAccessException) { locked.Add(file); }
        }
        if (locked.Count == 0) return;

        // The game folder is often under Program Files, so only that part needs permission.
        string script = string.Join(" & ", locked.Select(f => "del /f /q \"" + f + "\""));
        try
        {
            using Process? runas = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + script)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // Waits at most 30 seconds; the check below then catches any files that are still
            // there.
            runas?.WaitForExit(30000);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new UserFacingException("Removing " + item.Name
                + " needs administrator permission for the game folder, and it was declined.");
        }
        if (locked.Any(File.Exists))
            throw new UserFacingException("Some of " + item.Name + "'s files couldn't be removed from the game folder.");
    }

    /// <summary>
    /// A quoted command splits at the closing quote, otherwise just after the first ".exe". For
    /// example, C:\App\remove.exe /S gives exe C:\App\remove.exe and args /S; with no .exe, the
    /// whole string is the exe.
    /// </summary>
    private static (string exe, string args) SplitCommand(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            int closing = command.IndexOf('"', 1);
            if (closing > 0) return (command[1..closing], command[(closing + 1)..].Trim());
        }
        int exeIndex = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeIndex > 0
            ? (command[..(exeIndex + 4)], command[(exeIndex + 4)..].Trim())
            : (command, "");
    }

    /// <summary>
    /// Portable and zip installs reuse a recorded path. Otherwise the folder is the spec folder, or
    /// the project name, under the current library.
    /// </summary>
    private static string InstallFolder(CatalogItem item)
    {
        if (Store.State.Items.TryGetValue(item.Id, out InstallRecord? record)
            && record.Path is { Length: > 0 } && item.Install?.Type is "portable" or "zip")
        {
            // Stay where it was first put, so moving the library folder doesn't orphan it.
            return record.Path;
        }
        return Path.Combine(Store.Settings.EffectiveLibrary, item.Install?.Folder ?? item.Name);
    }

    /// <summary>A project is only ever removed from inside the library, never from somewhere else on disk.</summary>
    private static bool IsInsideLibrary(string folder)
    {
        // Both sides end with the directory separator, so a sibling folder like "Library2" doesn't
        // match "Library". The length check refuses the library root itself.
        string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Both the current and the default library count. For example, library D:\Lib accepts
        // D:\Lib\Tool but refuses D:\Lib itself and D:\Lib2\Tool.
        return new[] { Store.Settings.EffectiveLibrary, Paths.DefaultLibrary }
            .Select(r => Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)
            .Any(r => full.StartsWith(r, StringComparison.OrdinalIgnoreCase) && full.Length > r.Length);
    }

    private static void EnsureNotRunning(CatalogItem item, string exePath)
    {
        // Processes are matched by name, then by full main-module path, so a same-named program
        // elsewhere doesn't block. A process whose module can't be read is skipped.
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)))
        {
            try
            {
                if (string.Equals(process.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase))
                    throw new UserFacingException(item.Name + " is running. Close it, then try again.");
            }
            catch (System.ComponentModel.Win32Exception) { }
            finally { process.Dispose(); }
        }
    }

    /// <summary>
    /// Always makes a Start menu shortcut, and a desktop one only when that setting is on. On
    /// failure the shortcuts made so far are still returned and the error is only logged.
    /// </summary>
    private static List<string> CreateShortcuts(CatalogItem item, string target)
    {
        var created = new List<string>();
        string name = item.Install?.StartMenuName ?? item.Name;
        try
        {
            created.Add(Shortcuts.Create(Path.Combine(Paths.StartMenuFolder, name + ".lnk"),
                                         target, null, item.Name));
            if (Store.Settings.CreateDesktopShortcuts)
                created.Add(Shortcuts.Create(Path.Combine(Paths.Desktop, name + ".lnk"),
                                             target, null, item.Name));
        }
        catch (Exception ex)
        {
            Log.Warn("Shortcuts for " + item.Id + ": " + ex.Message);
        }
        return created;
    }

    /// <summary>
    /// Replaces the record as a whole. With keepPath, an empty path keeps the previous one; an
    /// empty shortcut list keeps the previous shortcuts in every case.
    /// </summary>
    private static void Record(CatalogItem item, string version, string path, List<string> shortcuts,
        bool keepPath = false)
    {
        Store.State.Items.TryGetValue(item.Id, out InstallRecord? previous);
        Store.State.Items[item.Id] = new InstallRecord
        {
            Id = item.Id,
            Version = version,
            Path = !keepPath || !string.IsNullOrEmpty(path) ? path : previous?.Path ?? "",
            InstalledAt = DateTime.UtcNow,
            Shortcuts = shortcuts.Count > 0 ? shortcuts : previous?.Shortcuts ?? [],
        };
        Store.SaveState();
    }

    /// <summary>
    /// A null or empty version adds nothing to the message.
    /// </summary>
    private static string Pretty(string? v) => string.IsNullOrEmpty(v) ? "" : "version " + v;

    private static void TryDelete(string file)
    {
        // Deletion failures are ignored.
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    /// <summary>
    /// Tells the interface how far along something is.
    /// </summary>
    private void Report(string id, string phase, long received, long? total, string message,
        double speed = 0)
    {
        // A percentage is given only with a positive total and is capped at 100; for example, 15
        // MB of 60 MB gives 25.
        double? percent = total is > 0 ? Math.Min(100, received * 100.0 / total.Value) : null;
        ProgressChanged?.Invoke(new Progress(id, phase, received, total, percent, speed, message));
    }
}
