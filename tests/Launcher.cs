using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace PrivoTix.Launcher.Tests;

/// <summary>
/// Starts the built launcher as a person does, from a folder and with a HOME of its own (its data, library,
/// shortcuts and Mono's registry), and talks to it over the page's channel: requests on its standard input,
/// replies and events on its standard output.
/// </summary>
sealed class Launcher : IDisposable
{
    public static readonly string Repo = FindRepo();
    public static readonly string Site = Path.Combine(Repo, "stubs", "privotix", "out");
    private static readonly string Build = Path.Combine(Repo, "src", "bin",
        AppDomain.CurrentDomain.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug", "net48");

    private readonly List<JsonObject> _messages = [];
    private readonly List<string> _errors = [];
    private Process _process = null!;
    private int _nextId, _seen;

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "privotix-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public string Home => Path.Combine(Root, "home");
    public string AppDir => Path.Combine(Root, "app");
    public string Data => Path.Combine(Home, ".local", "share", "PrivoTix", "Launcher");
    public string Library => Path.Combine(Home, "PrivoTix");
    public string ShellLog => Path.Combine(Root, "explorer.log");

    public Launcher(params string[] args)
    {
        Directory.CreateDirectory(Home);
        foreach (string file in Directory.EnumerateFiles(Build, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(AppDir, file.Substring(Build.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        Start(args);
    }

    public void Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDir, "PrivoTix.Launcher.exe") + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["EXPLORER_LOG"] = ShellLog;
        info.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        _process = Process.Start(info)!;
        Process current = _process;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.StartsWith("{") != true) return;
            lock (_messages) { _messages.Add(JsonNode.Parse(e.Data)!.AsObject()); Monitor.PulseAll(_messages); }
        };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_messages) { _errors.Add(e.Data); Monitor.PulseAll(_messages); } };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Sends a request and waits for the reply with its id.</summary>
    public JsonObject Call(string method, JsonObject? args = null, int seconds = 60)
    {
        string id = Interlocked.Increment(ref _nextId).ToString();
        Send(new JsonObject { ["id"] = id, ["method"] = method, ["args"] = args ?? new JsonObject() });
        return Wait(m => m["id"]?.ToString() == id, seconds, "the reply to " + method).Message;
    }

    /// <summary>The result of a request that must succeed.</summary>
    public JsonNode? Result(string method, JsonObject? args = null, int seconds = 60)
    {
        JsonObject reply = Call(method, args, seconds);
        Assert.True(reply["ok"]!.GetValue<bool>(), method + " failed: " + reply["error"]);
        return reply["result"];
    }

    /// <summary>The text of a request that must fail.</summary>
    public string Error(string method, JsonObject? args = null)
    {
        JsonObject reply = Call(method, args);
        Assert.False(reply["ok"]!.GetValue<bool>(), method + " succeeded: " + reply["result"]);
        return reply["error"]!.ToString();
    }

    public void Send(JsonObject message) => _process.StandardInput.WriteLine(message.ToJsonString());

    /// <summary>The next event of that name (after the last one waited for) whose data matches.</summary>
    public JsonNode Event(string name, Func<JsonNode, bool>? where = null, int seconds = 60)
    {
        var (message, index) = Wait(m => m["event"]?.ToString() == name && (where == null || where(m["data"]!)), seconds, "the event " + name, _seen);
        _seen = index + 1;
        return message["data"]!;
    }

    /// <summary>Waits for a line on standard error that holds the text.</summary>
    public void WaitError(string text, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_messages)
            while (!_errors.Any(e => e.Contains(text)))
                if (!Monitor.Wait(_messages, Deadline(deadline))) throw new TimeoutException($"No \"{text}\" on standard error: {string.Join("\n", _errors)}");
    }

    public bool Exited(int seconds = 20) => _process.WaitForExit(seconds * 1000);

    public void Dispose()
    {
        // A launcher that restarted itself is no child of ours: every process started from this folder goes.
        Process.Start("pkill", $"-f \"{Root}\"")?.WaitForExit();
        try { _process.Kill(); } catch (InvalidOperationException) { }
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private (JsonObject Message, int Index) Wait(Func<JsonObject, bool> match, int seconds, string what, int from = 0)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_messages)
            while (true)
            {
                for (int i = from; i < _messages.Count; i++)
                    if (match(_messages[i])) return (_messages[i], i);
                if (!Monitor.Wait(_messages, Deadline(deadline)))
                    throw new TimeoutException($"No {what} within {seconds} s. Standard error:\n{string.Join("\n", _errors)}");
            }
    }

    private static TimeSpan Deadline(DateTime deadline) => deadline - DateTime.UtcNow is { Ticks: > 0 } left ? left : TimeSpan.Zero;

    private static string FindRepo()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "PrivoTix.Launcher.csproj"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
