using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Xunit;

// One program at a time: the translation stand-in's port 443 and the X display are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace STOUniversalTranslator.Tests;

/// <summary>
/// The built program started as a user starts it (mono …/STOUniversalTranslator.exe) with HOME in a
/// folder of its own, playing the page's part through the WebView2 stand-in's standard streams.
/// </summary>
public sealed class App : IDisposable
{
    public static readonly string Root = FindRoot();
    public readonly string Home;
    public readonly JsonElement First;
    private readonly Process process;
    private readonly BlockingCollection<JsonElement> output = new();

    public App(string? home = null)
    {
        Home = home ?? NewHome();
        var start = new ProcessStartInfo("mono", Path.Combine(Root, "src/STOUniversalTranslator/bin/Debug/net48/STOUniversalTranslator.exe"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["HOME"] = Home;
        start.Environment.Remove("XDG_DATA_HOME");
        start.Environment.Remove("XDG_CONFIG_HOME");
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) output.CompleteAdding();
            else if (e.Data.StartsWith('{')) output.Add(JsonDocument.Parse(e.Data).RootElement.Clone());
        };
        process.BeginOutputReadLine();
        // Messages sent before the page exists would be lost, so wait for its first state.
        First = Next("chatTranslatorState");
    }

    public string Logs => Path.Combine(Home, "logs");
    public string SettingsPath => SettingsFile(Home);

    public static string SettingsFile(string home) => Path.Combine(home, ".local/share/STOUniversalTranslator/chattranslator.json");

    /// <summary>A fresh HOME with an empty logs folder and, when given, a settings file.</summary>
    public static string NewHome(Dictionary<string, object>? settings = null)
    {
        var home = Directory.CreateTempSubdirectory("sto-test-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "logs"));
        if (settings is not null)
        {
            settings.TryAdd("directory", Path.Combine(home, "logs"));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile(home))!);
            File.WriteAllText(SettingsFile(home), JsonSerializer.Serialize(settings));
        }
        return home;
    }

    public static string Line(string type, string body, string sender = "Pilot@", string channel = "Fleet Chat") =>
        $"[0,20261213T101500,0,{sender},x,{channel},{type}]{body}";

    public void Append(string file, params string[] lines) =>
        File.AppendAllLines(Path.Combine(Logs, file), lines);

    public void Send(object message)
    {
        process.StandardInput.WriteLine(JsonSerializer.Serialize(message));
        process.StandardInput.Flush();
    }

    /// <summary>Reads the program's posts up to the next one of this type that matches.</summary>
    public JsonElement Next(string type, Func<JsonElement, bool>? where = null, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (output.TryTake(out var m, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if (m.GetProperty("type").GetString() == type && (where is null || where(m))) return m;
        throw new TimeoutException($"no {type} message came");
    }

    public void NoneFor(string type, int milliseconds = 3000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (output.TryTake(out var m, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            Assert.NotEqual(type, m.GetProperty("type").GetString());
    }

    public static JsonElement[] Messages(JsonElement posted) => posted.GetProperty("messages").EnumerateArray().ToArray();

    public JsonElement Settings() => JsonDocument.Parse(File.ReadAllText(SettingsPath)).RootElement.Clone();

    public void Exit()
    {
        Send(new { type = "exit" });
        Assert.True(process.WaitForExit(20000), "the program did not exit");
    }

    /// <summary>Runs a command of the test machine (xdotool, the stand-in's start script).</summary>
    public static void Run(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args))!;
        Assert.True(p.WaitForExit(120000) && p.ExitCode == 0, file + " failed");
    }

    public void Dispose()
    {
        if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
        process.Dispose();
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
