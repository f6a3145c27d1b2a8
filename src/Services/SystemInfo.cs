using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrivoTix.Launcher.Services;

/// <summary>What this PC has: Steam and its games, a screen reader, NVDA, uninstall entries and file versions.</summary>
internal static class SystemInfo
{
    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    private static readonly Dictionary<string, string> ScreenReaders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["nvda"] = "NVDA", ["jfw"] = "JAWS", ["Narrator"] = "Narrator", ["ZoomText"] = "ZoomText",
    };

    public static string? SteamPath()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        return key?.GetValue("SteamPath") is string path && Directory.Exists(path) ? path : null;
    }

    /// <summary>Looks in Steam's own library and each one libraryfolders.vdf lists for the game's manifest.</summary>
    public static string? SteamGameFolder(int appId)
    {
        string? steam = SteamPath();
        if (steam is null) return null;
        var libraries = new List<string> { steam };
        string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
            libraries.AddRange(Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"")
                .Cast<Match>().Select(m => m.Groups[1].Value.Replace(@"\\", @"\")));
        foreach (string library in libraries)
        {
            string manifest = Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf");
            if (!File.Exists(manifest)) continue;
            Match dir = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]+)\"");
            string folder = Path.Combine(library, "steamapps", "common", dir.Groups[1].Value);
            if (dir.Success && Directory.Exists(folder)) return folder;
        }
        return null;
    }

    public static string? ScreenReaderName()
    {
        foreach (var reader in ScreenReaders)
        {
            Process[] running = Process.GetProcessesByName(reader.Key);
            foreach (Process p in running) p.Dispose();
            if (running.Length > 0) return reader.Value;
        }
        return null;
    }

    public static bool NvdaInstalled() => UninstallValue("NVDA", "UninstallString") is not null;

    /// <summary>Fills in {game} and {install}, then environment variables; null when a folder it names isn't known.</summary>
    public static string? ExpandPath(string path, string? game, string? install)
    {
        if ((path.Contains("{game}") && game is null) || (path.Contains("{install}") && install is null)) return null;
        return Environment.ExpandEnvironmentVariables(path.Replace("{game}", game).Replace("{install}", install));
    }

    /// <summary>Whether the file is there; the last part may hold * and ?.</summary>
    public static bool FileExistsPattern(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string name = Path.GetFileName(path);
        if (name.IndexOfAny(['*', '?']) < 0) return File.Exists(path);
        string? folder = Path.GetDirectoryName(path);
        return folder is not null && Directory.Exists(folder) && Directory.EnumerateFiles(folder, name).Any();
    }

    /// <summary>A value of the program's Uninstall entry: the user's first, then the machine's, 64- then 32-bit.</summary>
    public static string? UninstallValue(string key, string name)
    {
        foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? entry = root.OpenSubKey(UninstallRoot + key);
                if (entry?.GetValue(name)?.ToString() is { Length: > 0 } value) return value;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return null;
    }

    public static string? FileVersion(string path)
    {
        if (!File.Exists(path)) return null;
        string? version = FileVersionInfo.GetVersionInfo(path).FileVersion;
        return string.IsNullOrWhiteSpace(version) ? null : version!.Trim();
    }
}
