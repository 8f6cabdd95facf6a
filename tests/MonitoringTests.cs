/*
 * End-to-end tests of chat log monitoring: each starts the built program through App in a fresh
 * HOME, writes log lines into its logs folder, sends page commands and reads the program's posts.
 * The translation server answers "[target] text", so an expected "[de] …" shows a line went
 * through a service and a bare text shows it did not. Next drops every post before its match, so
 * each test waits in the order the program posts.
 */
using System.Text;
using Xunit;

namespace STOUniversalTranslator.Tests;

public class MonitoringTests
{
    /// <summary>
    /// The script that starts the translation server; tests rerun it with options that change its
    /// answers.
    /// </summary>
    private static readonly string StartServer = Path.Combine(App.Root, "stubs/TranslationServer/start.sh");

    /// <summary>
    /// Saved settings reach the page in the first state, before the READY message. NewHome fills in
    /// the logs folder as directory. With no settings file, de and mymemory are reported.
    /// </summary>
    [Fact]
    public void StartSendsSavedSettingsThenReadyOrDefaults()
    {
        using (var app = new App(App.NewHome(new() { ["target"] = "fr", ["provider"] = "libretranslate" })))
        {
            Assert.Equal(app.Logs, app.First.GetProperty("directory").GetString());
            Assert.Equal("fr", app.First.GetProperty("target").GetString());
            Assert.Equal("libretranslate", app.First.GetProperty("provider").GetString());
            Assert.Equal("READY · SELECT START TO MONITOR", app.Next("chatTranslatorState").GetProperty("message").GetString());
            app.Exit();
        }
        using (var app = new App())
        {
            Assert.Equal("de", app.First.GetProperty("target").GetString());
            Assert.Equal("mymemory", app.First.GetProperty("provider").GetString());
            app.Exit();
        }
    }

    /// <summary>
    /// Dating the old log an hour back makes chatlog_new.log the newest by write time, so it is the
    /// one followed.
    /// </summary>
    [Fact]
    public void StartFollowsNewestLogAndTranslatesNewLines()
    {
        using var app = new App(App.NewHome(new()));
        app.Append("chatlog_old.log", App.Line("Fleet", "old news"));
        File.SetLastWriteTimeUtc(Path.Combine(app.Logs, "chatlog_old.log"), DateTime.UtcNow.AddHours(-1));
        app.Append("chatlog_new.log", App.Line("Fleet", "hello you are the best"));
        app.Send(new { type = "chatStart", target = "de", provider = "mymemory" });

        var state = app.Next("chatTranslatorState", s => s.GetProperty("monitoring").GetBoolean());
        Assert.Equal(Path.Combine(app.Logs, "chatlog_new.log"), state.GetProperty("file").GetString());
        var first = App.Messages(app.Next("chatTranslatorMessages")).Single();
        Assert.Equal("[de] hello you are the best", first.GetProperty("Translation").GetString());

        // Both appended lines arrive in one post; with target de the German line comes back as
        // written, not in the server's [de] form.
        app.Append("chatlog_new.log", App.Line("Zone", "where are you"), App.Line("Zone", "danke für die hilfe"));
        var later = App.Messages(app.Next("chatTranslatorMessages"));
        Assert.Equal(["[de] where are you", "danke für die hilfe"], later.Select(m => m.GetProperty("Translation").GetString()));
        app.Exit();
    }

    /// <summary>
    /// No settings file means no folder and a warn state; a saved folder that does not exist gives
    /// an error state instead.
    /// </summary>
    [Fact]
    public void StartWithoutUsableFolderWarns()
    {
        using (var app = new App())
        {
            app.Send(new { type = "chatStart", target = "de", provider = "mymemory" });
            var state = app.Next("chatTranslatorState", s => s.GetProperty("message").GetString() is not null);
            Assert.Equal(("WAITING FOR CHAT LOG FOLDER", "warn"), (state.GetProperty("message").GetString(), state.GetProperty("kind").GetString()));
            app.Exit();
        }
        using (var app = new App(App.NewHome(new() { ["directory"] = "/nonexistent/chatlogs" })))
        {
            app.Send(new { type = "chatStart", target = "de", provider = "mymemory" });
            var state = app.Next("chatTranslatorState", s => s.GetProperty("kind").GetString() == "error");
            Assert.Equal("CHAT LOG FOLDER NOT FOUND", state.GetProperty("message").GetString());
            app.Exit();
        }
    }

    [Fact]
    public void StopEndsFollowing()
    {
        using var app = new App(App.NewHome(new()));
        app.Append("chatlog_a.log", App.Line("Fleet", "hello"));
        app.Send(new { type = "chatStart", target = "de", provider = "mymemory" });
        app.Next("chatTranslatorMessages");
        // Stopping posts MONITORING STOPPED with monitoring false, and a line appended afterwards
        // yields no messages for the three seconds NoneFor waits.
        app.Send(new { type = "chatStop" });
        var state = app.Next("chatTranslatorState", s => s.GetProperty("message").GetString() == "MONITORING STOPPED");
        Assert.False(state.GetProperty("monitoring").GetBoolean());
        app.Append("chatlog_a.log", App.Line("Fleet", "are you there"));
        app.NoneFor("chatTranslatorMessages");
        app.Exit();
    }

    /// <summary>
    /// The server runs on port 8443 requiring the key secret, so a translation proves both endpoint
    /// and key were used.
    /// </summary>
    [Fact]
    public void LibreTranslateUsesEndpointAndKeyOrShowsOriginal()
    {
        App.Run("env", "PORT=8443", StartServer, "--apikey=secret");
        using var app = new App(App.NewHome(new()));
        app.Append("chatlog_a.log", App.Line("Fleet", "hello you are the best"));
        app.Send(new { type = "chatStart", target = "fr", provider = "libretranslate", endpoint = "https://libretranslate.com:8443/translate", apiKey = "secret" });
        Assert.Equal("[fr] hello you are the best", App.Messages(app.Next("chatTranslatorMessages"))[0].GetProperty("Translation").GetString());

        // With the port-1 loopback endpoint, the next line comes back as its original text.
        app.Send(new { type = "chatStart", target = "fr", provider = "libretranslate", endpoint = "https://127.0.0.1:1/translate", apiKey = "secret" });
        app.Next("chatTranslatorState", s => s.GetProperty("kind").GetString() == "live");
        app.Append("chatlog_a.log", App.Line("Fleet", "what is this"));
        Assert.Equal("what is this", App.Messages(app.Next("chatTranslatorMessages"))[0].GetProperty("Translation").GetString());
        app.Exit();
    }

    [Fact]
    public void UsedUpQuotaFallsBackToGoogle()
    {
        // With --quota=0 the check used >= 0 holds from the first request, so MyMemory always
        // reports quotaFinished and the [de] text must come from Google.
        App.Run(StartServer, "--quota=0");
        try
        {
            using var app = new App(App.NewHome(new()));
            app.Append("chatlog_a.log", App.Line("Fleet", "hello you are the best"));
            app.Send(new { type = "chatStart", target = "de", provider = "mymemory" });
            Assert.Equal("[de] hello you are the best", App.Messages(app.Next("chatTranslatorMessages"))[0].GetProperty("Translation").GetString());
            app.Exit();
        }
        finally
        {
            App.Run(StartServer);
        }
    }

    /// <summary>
    /// Seventeen lines give fifteen messages: the Trade line and the line without a record header
    /// give none, and the five-field Ann line still parses.
    /// </summary>
    [Fact]
    public void RecordLinesAreParsedDetectedAndSplit()
    {
        using var app = new App(App.NewHome(new()));
        // 40 × 17 characters plus 39 spaces is 719 ASCII bytes, over the 480-byte bound, so two
        // parts are expected.
        var longText = string.Join(" ", Enumerable.Repeat("where are you now", 40));
        app.Append("chatlog_a.log",
            App.Line("Channel", "c1"), App.Line("Whisper", "c2"), App.Line("Private", "c3"), App.Line("Local", "c4"),
            App.Line("Fleet", "c5"), App.Line("Zone", "c6"), App.Line("Team", "c7"), App.Line("Tell", "c8"),
            App.Line("Emote", "waves"), App.Line("NPC", "halt", "Guard"), App.Line("System", "saved", "Server"),
            App.Line("Trade", "unknown type"), "not a record line",
            "[0,20261213T101500,0,Ann@,Zone]bonjour je suis la",
            App.Line("Fleet", "こんにちは"), App.Line("Fleet", "你好世界"), App.Line("Fleet", longText));
        app.Send(new { type = "chatStart", target = "de", provider = "mymemory" });
        var messages = App.Messages(app.Next("chatTranslatorMessages"));

        string Of(int i, string name) => messages[i].GetProperty(name).GetString()!;
        Assert.Equal(15, messages.Length);
        Assert.Equal(Enumerable.Repeat("CHAT", 8).Concat(["EMOTE", "NPC", "SYSTEM"]), messages.Take(11).Select(m => m.GetProperty("Category").GetString()));
        // The sender's trailing @ is dropped and T101500 becomes 10:15:00.
        Assert.Equal(("Pilot", "Fleet Chat", "10:15:00"), (Of(0, "Sender"), Of(0, "ChannelName"), Of(0, "Time")));
        Assert.Equal(("Guard", "System"), (Of(9, "Sender"), Of(10, "Sender")));
        Assert.Equal(("Ann", "Zone", "fr", "[de] bonjour je suis la"), (Of(11, "Sender"), Of(11, "ChannelName"), Of(11, "Language"), Of(11, "Translation")));
        Assert.Equal(("ja", "zh"), (Of(12, "Language"), Of(13, "Language")));
        // Each part is translated alone; splitting on the prefix and rejoining with a space gives
        // the original, so the cut falls between words.
        var parts = Of(14, "Translation").Split("[de] ", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, parts.Length);
        Assert.All(parts, p => Assert.True(Encoding.UTF8.GetByteCount(p.Trim()) <= 480));
        Assert.Equal(longText, string.Join(" ", parts.Select(p => p.Trim())));
        app.Exit();
    }
}
