using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace PrivoTix.Launcher.Services;

/// <summary>The launcher installing and updating itself.</summary>
internal static class SelfManager
{
    internal sealed record SelfUpdate(string Version, string Url, string? Sha256, long? Size, string? Notes);

    private const string FeedUrl = "https://privotix.com/launcher/latest.json";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "PrivoTix Launcher";

    private static string RunningExe => Assembly.GetEntryAssembly()!.Location;
    private static string RunningDir => Path.GetDirectoryName(RunningExe)!;
    private static string Staging => Path.Combine(Paths.Data, "update");
    private static string StagedFiles => Path.Combine(Staging, "files");
    private static string StagedVersionFile => Path.Combine(Staging, "version");
    private static string JustUpdatedFile => Path.Combine(Paths.Data, "just-updated");

    public static bool IsInstalled => File.Exists(Paths.LauncherInstalledExe);

    public static void InstallSelf(bool desktop)
    {
        if (!Paths.IsRunningFromInstallDir) CopyFolder(RunningDir, Paths.LauncherInstallDir, aside: false);
        Shortcuts.Create(Path.Combine(Paths.StartMenuFolder, Name + ".lnk"), Paths.LauncherInstalledExe, null, Name);
        if (desktop) Shortcuts.Create(Path.Combine(Paths.Desktop, Name + ".lnk"), Paths.LauncherInstalledExe, null, Name);
    }

    public static void SetRunAtSignIn(bool on)
    {
        using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) run.SetValue(Name, $"\"{RunningExe}\" --background");
        else run.DeleteValue(Name, throwOnMissingValue: false);
    }

    public static async Task<SelfUpdate?> CheckAsync(CancellationToken ct)
    {
        var feed = new CatalogItem { Id = "launcher", Name = Name, Feed = new FeedSpec { Type = "latest-json", Url = FeedUrl } };
        LatestRelease? latest = await Feeds.ReadAsync(feed, ct);
        return latest?.DownloadUrl is { } url && Versions.IsNewer(latest.Version, AppInfo.Version)
            ? new SelfUpdate(latest.Version, url, latest.Sha256, latest.Size, latest.Notes)
            : null;
    }

    public static async Task DownloadAsync(SelfUpdate update, IProgress<double>? percent, CancellationToken ct)
    {
        string zip = Path.Combine(Paths.Downloads, $"launcher-{update.Version}.zip");
        using (HttpResponseMessage response = await Http.Downloads.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength ?? update.Size;
            using Stream input = await response.Content.ReadAsStreamAsync(ct);
            using FileStream output = File.Create(zip);
            var buffer = new byte[64 * 1024];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                if (total is > 0) percent?.Report(Math.Min(100, received * 100.0 / total.Value));
            }
        }
        using (FileStream check = File.OpenRead(zip))
        {
            if (!string.IsNullOrWhiteSpace(update.Sha256)
                && !Convert.ToHexString(SHA256.HashData(check)).Equals(update.Sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                check.Close();
                File.Delete(zip);
                throw new UserFacingException("The launcher update didn't match its published checksum, so it was thrown away. Please try again.");
            }
        }
        if (Directory.Exists(Staging)) Directory.Delete(Staging, true);
        ZipFile.ExtractToDirectory(zip, StagedFiles);
        File.Delete(zip);
        // Written last: a half-unpacked update is never taken for a staged one.
        File.WriteAllText(StagedVersionFile, update.Version);
    }

    public static string? StagedVersion()
    {
        string? version = File.Exists(StagedVersionFile) ? File.ReadAllText(StagedVersionFile).Trim() : null;
        return Versions.IsNewer(version, AppInfo.Version) ? version : null;
    }

    /// <summary>Puts the staged files over the running ones, starts the new launcher and exits this one.</summary>
    public static void ApplyAndRestart(bool restart)
    {
        CopyFolder(StagedFiles, RunningDir, aside: true);
        File.WriteAllText(JustUpdatedFile, File.ReadAllText(StagedVersionFile));
        Directory.Delete(Staging, true);
        Process.Start(new ProcessStartInfo(RunningExe, restart ? "--background" : "") { UseShellExecute = false })?.Dispose();
        Environment.Exit(0);
    }

    public static string? TakeJustUpdated()
    {
        if (!File.Exists(JustUpdatedFile)) return null;
        File.Delete(JustUpdatedFile);
        return AppInfo.Version;
    }

    // Windows won't overwrite a file in use, but will rename it: with aside, each existing file is moved out of the way first.
    private static void CopyFolder(string source, string target, bool aside)
    {
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (aside && File.Exists(destination))
            {
                string old = destination + ".old";
                if (File.Exists(old)) File.Delete(old);
                File.Move(destination, old);
            }
            File.Copy(file, destination, overwrite: true);
        }
    }
}
