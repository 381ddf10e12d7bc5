using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using WindowPin.Services;
using WindowPin.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowPin.Tests;

/// <summary>A data folder of its own, and the program in it: either started as the README starts it,
/// or joined in this process the way Program.Main joins it.</summary>
public sealed class TestApp : IDisposable
{
    public static readonly string Root = FindRoot();
    public readonly string Config = Path.Combine(Path.GetTempPath(), "wp-" + Guid.NewGuid().ToString("N"));
    public string Data => Path.Combine(Config, "WindowPin");
    // A launched copy runs as a user of its own: its lock and pipes are its own.
    public readonly string User = "wp" + Guid.NewGuid().ToString("N").Substring(0, 8);
    public AppCore? Core;
    private readonly List<Process> _procs = new();

    public TestApp(string settings = "", string? notes = null)
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "settings.json"),
            "{\"Language\":\"en\",\"ReceiveNews\":false,\"CheckUpdates\":false,\"ShowManagerOnStart\":false" + settings + "}");
        if (notes != null) File.WriteAllText(Path.Combine(Data, "notes.json"), notes);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
    }

    private static string FindRoot()
    {
        var d = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d)!;
        return d;
    }

    public static string Text(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    public Process Launch(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "WindowPin.exe") + "\" " + string.Join(" ", args))
        { UseShellExecute = false };
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Config;
        psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "win32");
        psi.EnvironmentVariables["USER"] = User;
        var p = Process.Start(psi)!;
        _procs.Add(p);
        return p;
    }

    /// <summary>Starts the core in this process, as Program.Main does after the store is loaded.</summary>
    public AppCore Join()
    {
        // As on the program's own thread: continuations come back through the message loop.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var store = new NoteStore();
        store.Load();
        Loc.Init(store.Settings.Language);
        Core = new AppCore(store);
        Core.Show();
        Pump(() => Core.Tracker.Forms.Count == store.Notes.Count(n => n.Live), 5000);
        Pump(() => false, 300);
        return Core;
    }

    /// <summary>Processes window messages until the condition holds or the time is up.</summary>
    public static bool Pump(Func<bool> done, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            if (done()) return true;
            Thread.Sleep(20);
        }
        return done();
    }

    /// <summary>One JSON-RPC request over the launched program's pipe; the reply's result.</summary>
    public JsonElement Rpc(string method, object? prms = null)
    {
        using var pipe = new NamedPipeClientStream(".", "windowpin-" + User, PipeDirection.InOut);
        pipe.Connect(15000);
        var req = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method, @params = prms }) + "\n");
        pipe.Write(req, 0, req.Length);
        pipe.Flush();
        var line = new StreamReader(pipe, Encoding.UTF8).ReadLine();
        return JsonDocument.Parse(line!).RootElement.GetProperty("result").Clone();
    }

    /// <summary>A real X window to pin to; <paramref name="name"/> is its process name.</summary>
    public Process Xterm(string title, string name = "xterm")
    {
        var exe = "/usr/bin/xterm";
        if (name != "xterm")
        {
            exe = Path.Combine(Config, name);
            File.Copy("/usr/bin/xterm", exe, true);
            Process.Start("chmod", "+x " + exe)!.WaitForExit();
        }
        var p = Process.Start(new ProcessStartInfo(exe, $"-T \"{title}\" -geometry 60x15+200+200") { UseShellExecute = false })!;
        _procs.Add(p);
        return p;
    }

    public static string Sh(string cmd)
    {
        var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + cmd.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o.Trim();
    }

    public void Dispose()
    {
        if (Core != null)
        {
            Core.ExitApp();
            Core.Dispose();
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        }
        foreach (var p in _procs)
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
        try { Directory.Delete(Config, true); } catch { }
    }
}
