// Stand-in for Microsoft's WebView2 (Edge's renderer), which doesn't run here. It has the real API's
// names but carries the page's message channel over the console: each line on standard input is a
// message from the page, each message to the page is one line on standard output. Navigation and
// zoom are reported on standard error. Only the members MainForm uses.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        internal CoreWebView2(SynchronizationContext ui)
        {
            // A background thread, so that it never keeps the process alive after the window closes.
            new Thread(() =>
            {
                string? line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string json = line;
                    if (json.Trim().Length > 0) ui.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)), null);
                }
            }) { IsBackground = true, Name = "page channel" }.Start();
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => _hosts[hostName] = folderPath;

        public void Navigate(string uri)
        {
            var target = new Uri(uri);
            string file = _hosts.TryGetValue(target.Host, out var folder)
                ? Path.Combine(folder, target.AbsolutePath.TrimStart('/'))
                : uri;
            Console.Error.WriteLine($"webview: page {file} ({(File.Exists(file) ? "found" : "missing")})");
        }

        // One message a line, so indented JSON is put on one line, and kept readable on a terminal.
        private static readonly JsonSerializerOptions OneLine = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public void PostWebMessageAsJson(string webMessageAsJson)
            => Console.Out.WriteLine(JsonNode.Parse(webMessageAsJson)?.ToJsonString(OneLine) ?? "null");
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private double _zoom = 1;

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
            return Task.CompletedTask;
        }

        public double ZoomFactor
        {
            get => _zoom;
            set { _zoom = value; Console.Error.WriteLine($"webview: zoom {value}"); }
        }
    }
}
