using System.Net;
using System.Windows.Forms;

namespace PrivoTix.Launcher;

/// <summary>net48 has HttpClientHandler only; these are the two settings the launcher asks of the newer handler.</summary>
internal class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan PooledConnectionLifetime { get; set; } = Timeout.InfiniteTimeSpan;
    public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;
}

internal static class Compat
{
    extension(DecompressionMethods)
    {
        // Newer frameworks name GZip | Deflate (and Brotli, which net48 lacks) "All".
        public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
    }

    extension(FolderBrowserDialog dialog)
    {
        // net48's dialog always shows the description inside it; there is no title to put it in.
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
