namespace PrivoTix.Launcher.Services;

internal static class AppInfo
{
    /// <summary>The build's version (the project's &lt;Version&gt;), e.g. "1.0.0".</summary>
    public static readonly string Version = typeof(AppInfo).Assembly.GetName().Version!.ToString(3);
}
