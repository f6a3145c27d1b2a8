using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

// One launcher at a time: they share the display, where the tests look for windows and balloons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
    private readonly HashSet<int> _taken = [];
    private int _nextId;

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "privotix-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public string Home => Path.Combine(Root, "home");
    public string AppDir => Path.Combine(Root, "app");
    public string Data => Path.Combine(Home, ".local", "share", "PrivoTix", "Launcher");
    public string Library => Path.Combine(Home, "PrivoTix");
    public string ShellLog => Path.Combine(Root, "explorer.log");
    public string StartMenu => Path.Combine(Home, ".config", "Microsoft", "Windows", "Start Menu", "Programs", "PrivoTix");
    private string LogText => File.Exists(Path.Combine(Data, "launcher.log")) ? File.ReadAllText(Path.Combine(Data, "launcher.log")) : "";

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
        int index = Wait((m, _) => m["id"]?.ToString() == id, seconds, "reply to " + method);
        lock (_messages) return _messages[index];
    }

    /// <summary>init, from the launcher that a restart started in this one's place; requests the old one took are sent again.</summary>
    public JsonNode Restarted(Func<JsonNode, bool> ready)
    {
        for (int tries = 0; ; tries++)
        {
            try
            {
                JsonObject reply = Call("init", seconds: 5);
                if (reply["ok"]!.GetValue<bool>() && ready(reply["result"]!)) return reply["result"]!;
            }
            catch (TimeoutException) when (tries < 12) { }
            Thread.Sleep(500);
        }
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

    /// <summary>The first event of that name, not already taken by an earlier call, whose data matches.</summary>
    public JsonNode Event(string name, Func<JsonNode, bool>? where = null, int seconds = 60)
    {
        int index = Wait((m, i) => !_taken.Contains(i) && m["event"]?.ToString() == name && (where == null || where(m["data"]!)), seconds, "event " + name);
        lock (_messages) { _taken.Add(index); return _messages[index]["data"]!; }
    }

    /// <summary>The outcome of a long job: its jobDone message, after checking whether it succeeded.</summary>
    public string JobDone(string id, bool ok = true, int seconds = 120)
    {
        JsonNode done = Event("jobDone", d => d["id"]!.ToString() == id, seconds);
        Assert.True(done["ok"]!.GetValue<bool>() == ok, done["message"] + "\n" + LogText);
        return done["message"]!.ToString();
    }

    public JsonNode Status(string id) => Result("status", new JsonObject { ["id"] = id })!;

    /// <summary>Waits for a line on standard error that holds the text.</summary>
    public void WaitError(string text, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_messages)
            while (!_errors.Any(e => e.Contains(text)))
                if (!Monitor.Wait(_messages, Deadline(deadline))) throw new TimeoutException($"No \"{text}\" on standard error: {string.Join("\n", _errors)}");
    }

    /// <summary>Where Mono keeps the values of this launcher's HKCU key: files under HOME, folders in lower case.</summary>
    public string RegistryFile(string key)
        => Path.Combine(new[] { Home, ".mono", "registry", "CurrentUser" }.Concat(key.ToLowerInvariant().Split('\\')).Append("values.xml").ToArray());

    public void SetRegistry(string key, string name, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RegistryFile(key))!);
        File.WriteAllText(RegistryFile(key), $"<values><value name=\"{name}\" type=\"string\">{System.Security.SecurityElement.Escape(value)}</value></values>");
    }

    /// <summary>What a test runs beside the launcher, such as xclip; its standard output.</summary>
    public static string Run(string file, string args)
    {
        using Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>What the shell stand-in was asked to open, once it has been asked that many times.</summary>
    public string[] Opened(int count)
    {
        for (int i = 0; i < 100 && (!File.Exists(ShellLog) || File.ReadAllLines(ShellLog).Length < count); i++) Thread.Sleep(100);
        return File.ReadAllLines(ShellLog);
    }

    /// <summary>Whether a window with this title (a tray balloon's is its text) shows on the display within the time.</summary>
    public static bool Window(string title, int seconds = 10)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; Thread.Sleep(200))
            if (Run("xwininfo", $"-name \"{title}\"").Contains("IsViewable")) return true;
        return false;
    }

    public bool Exited(int seconds = 20) => _process.WaitForExit(seconds * 1000);

    public void Dispose()
    {
        // A launcher that restarted itself is no child of ours: every process started from this folder goes.
        Run("pkill", $"-f \"{Root}\"");
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private int Wait(Func<JsonObject, int, bool> match, int seconds, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_messages)
            while (true)
            {
                for (int i = 0; i < _messages.Count; i++)
                    if (match(_messages[i], i)) return i;
                if (!Monitor.Wait(_messages, Deadline(deadline)))
                    throw new TimeoutException($"No {what} within {seconds} s. Standard error:\n{string.Join("\n", _errors)}\n{LogText}");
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
