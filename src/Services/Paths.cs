using System.Diagnostics;

namespace PrivoTix.Launcher.Services;

internal static class Paths
{
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string Data => Created(Path.Combine(LocalAppData, "PrivoTix", "Launcher"));
    public static string Cache => Created(Path.Combine(Data, "Cache"));
    public static string Downloads => Created(Path.Combine(Data, "Downloads"));
    public static string LogFile => Path.Combine(Data, "launcher.log");
    public static string DefaultLibrary => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PrivoTix");

    // Spelled out rather than SpecialFolder.Programs, which Mono returns as "".
    public static string StartMenuFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Windows", "Start Menu", "Programs", "PrivoTix");

    public static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    public static string LauncherInstallDir => Path.Combine(LocalAppData, "Programs", "PrivoTix Launcher");
    public static string LauncherInstalledExe => Path.Combine(LauncherInstallDir, "PrivoTix.Launcher.exe");

    public static bool IsRunningFromInstallDir => string.Equals(
        Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar),
        Path.GetFullPath(LauncherInstallDir).TrimEnd(Path.DirectorySeparatorChar),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens a folder, a file or a web address the way Windows opens any of them: through the shell.
    /// explorer.exe is started directly, because Mono's UseShellExecute can't open folders or addresses.
    /// </summary>
    public static void OpenInShell(string target)
        => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + target + "\"") { UseShellExecute = false })?.Dispose();

    private static string Created(string folder)
    {
        Directory.CreateDirectory(folder);
        return folder;
    }
}
