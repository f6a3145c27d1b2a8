/*
 * Holds the launcher's per-mod view: numbered requirement results, alternate mods by id and label,
 * and one mutable ItemStatus with flags and data on install state, the latest feed release, launch
 * and uninstall options, and the game folder. Its properties have public setters, so any code may
 * change them.
 */
namespace PrivoTix.Launcher.Services;

internal sealed record RequirementStatus(int Index, bool Met, string Message);
internal sealed record AlternateStatus(string Id, string Label);

/// <summary>What the launcher knows about one mod for the current setup.</summary>
internal sealed class ItemStatus
{
    public string Id { get; set; } = "";
    public bool Installable { get; set; }
    public bool Installed { get; set; }
    public string? InstalledVersion { get; set; }
    public string? LatestVersion { get; set; }
    public string? LatestNotes { get; set; }
    public long? LatestSize { get; set; }
    public string? LatestPublished { get; set; }
    public bool UpdateAvailable { get; set; }
    public bool CanLaunch { get; set; }
    public string? LaunchLabel { get; set; }
    public bool CanUninstall { get; set; }
    public string? InstallPath { get; set; }
    public bool Busy { get; set; }
    public string? FeedError { get; set; }
    public bool? GameFound { get; set; }
    public string? GameFolder { get; set; }
    /// <summary>
    /// Both lists start empty, so reading them is safe until null is assigned.
    /// </summary>
    public List<RequirementStatus> Requirements { get; set; } = [];
    public List<AlternateStatus> Alternates { get; set; } = [];
}
