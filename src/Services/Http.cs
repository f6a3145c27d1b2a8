/*
 * Holds two shared HttpClients, each sending the launcher version in its user agent and dropping
 * pooled connections after five minutes. Client decompresses responses and times out after 30
 * seconds. Downloads has no overall timeout but gives up on connecting after 20 seconds.
 */
using System.Net.Http;

namespace PrivoTix.Launcher.Services;

internal static class Http
{
    public static readonly HttpClient Client = Create();
    public static readonly HttpClient Downloads;

    private static HttpClient Create()
    {
        var client = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All, PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("RenleVio/" + AppInfo.Version);
        return client;
    }

    /// <summary>
    /// Client is set by its field initializer before this body runs.
    /// </summary>
    static Http()
    {
        // no overall timeout: an update can take a while on a slow line
        Downloads = new HttpClient(new SocketsHttpHandler
        { PooledConnectionLifetime = TimeSpan.FromMinutes(5), ConnectTimeout = TimeSpan.FromSeconds(20) })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        Downloads.DefaultRequestHeaders.Add("User-Agent", "RenleVio/" + AppInfo.Version);
    }
}
