using System.Text.Json;

namespace PrivoTix.Launcher.Services;

/// <summary>The launcher's settings and what it remembers between runs, each a JSON file in Paths.Data.</summary>
internal static class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static readonly object Gate = new();
    private static Settings? _settings;
    private static LauncherState? _state;

    private static string SettingsFile => Path.Combine(Paths.Data, "settings.json");
    private static string StateFile => Path.Combine(Paths.Data, "state.json");

    public static Settings Settings
    {
        get { lock (Gate) return _settings ??= Load<Settings>(SettingsFile); }
        set { lock (Gate) _settings = value; }
    }

    public static LauncherState State
    {
        get { lock (Gate) return _state ??= Load<LauncherState>(StateFile); }
    }

    public static void SaveSettings() => Save(SettingsFile, Settings);

    public static void SaveState() => Save(StateFile, State);

    private static T Load<T>(string file) where T : new()
    {
        try
        {
            if (File.Exists(file)) return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) ?? new T();
        }
        catch (Exception ex)
        {
            Log.Warn("Unreadable " + Path.GetFileName(file) + ", defaults used: " + ex.Message);
        }
        return new T();
    }

    // Jobs save from several threads; one lock keeps a half-written file from being read or overwritten.
    private static void Save<T>(string file, T value)
    {
        lock (Gate)
        {
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(value, Json));
            File.Move(file + ".tmp", file, overwrite: true);
        }
    }
}

internal sealed class Settings
{
    /// <summary>Null means the default library.</summary>
    public string? LibraryFolder { get; set; }
    public string EffectiveLibrary => string.IsNullOrWhiteSpace(LibraryFolder) ? Paths.DefaultLibrary : LibraryFolder!;
    public bool WelcomeDone { get; set; }
    public bool NotifyUpdates { get; set; } = true;
    public bool NotifyInstallFinished { get; set; } = true;
    /// <summary>"auto", "notify" or "off".</summary>
    public string LauncherUpdates { get; set; } = "auto";
    public bool RunAtSignIn { get; set; }
    public double TextScale { get; set; } = 1.0;
    public bool CreateDesktopShortcuts { get; set; }
}

internal sealed class LauncherState
{
    /// <summary>Item id to the latest version already announced.</summary>
    public Dictionary<string, string> Notified { get; set; } = [];
    public Dictionary<string, InstallRecord> Items { get; set; } = [];
}

/// <summary>What this launcher installed, where, and the shortcuts it made for it.</summary>
internal sealed class InstallRecord
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string Path { get; set; } = "";
    public DateTime InstalledAt { get; set; }
    public List<string> Shortcuts { get; set; } = [];
}
