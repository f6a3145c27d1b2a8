namespace PrivoTix.Launcher.Services;

internal static class Log
{
    private static readonly object Gate = new();

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception ex) => Write("ERROR", message + ": " + ex);

    // Logging must never be the reason something else fails, so a line that can't be written is dropped.
    private static void Write(string level, string text)
    {
        try
        {
            lock (Gate) File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {text}{Environment.NewLine}");
        }
        catch { }
    }
}
