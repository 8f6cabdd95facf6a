/*
 * End-to-end tests of the overlay window, driven through App like the monitoring tests. Overlay
 * posts have the types state, messages and settings, the main page's the chatTranslator prefix;
 * both arrive on one stream, so each Next drops the posts before its match and the waits in a test
 * follow the order the program posts in. Folder and file dialogs and resizing are driven on the X
 * display with xdotool.
 */
using Xunit;

namespace STOUniversalTranslator.Tests;

public class OverlayTests
{
    /// <summary>A program following a log of two lines, with its overlay open and replayed.</summary>
    private static App OpenOverlay(string? home = null)
    {
        var app = new App(home ?? App.NewHome(new()));
        // A given home is a restart whose log already holds the lines, so nothing is appended
        // again.
        if (home is null) app.Append("chatlog_a.log", App.Line("Fleet", "hello you are the best"), App.Line("NPC", "halt right there", "Guard"));
        app.Send(new { type = "chatStart", target = "de", provider = "mymemory" });
        // Waiting for the live state opens the overlay only once monitoring runs.
        app.Next("chatTranslatorState", s => s.GetProperty("kind").GetString() == "live");
        app.Send(new { type = "chatOverlay" });
        return app;
    }

    [Fact]
    public void OverlayShowsReplayedLinesAndHides()
    {
        using var app = OpenOverlay();
        // The visible-overlay state still reports monitoring; the overlay then gets its state and
        // the replay of both translated lines.
        Assert.True(app.Next("chatTranslatorState", s => s.GetProperty("overlayVisible").GetBoolean()).GetProperty("monitoring").GetBoolean());
        app.Next("state");
        var replayed = App.Messages(app.Next("messages"));
        Assert.Equal(["[de] hello you are the best", "[de] halt right there"], replayed.Select(m => m.GetProperty("Translation").GetString()));
        app.Send(new { type = "chatHide" });
        // chatStateRequest asks for a fresh state, so the check reads one posted after the hide.
        app.Send(new { type = "chatStateRequest" });
        Assert.False(app.Next("chatTranslatorState").GetProperty("overlayVisible").GetBoolean());
        app.Exit();
    }

    [Fact]
    public void PauseQueuesLinesForTheOverlayOnly()
    {
        using var app = OpenOverlay();
        app.Next("messages");
        // The first chatPause sets paused; a line added meanwhile still reaches the main page but
        // not the overlay for two seconds, and the second chatPause delivers it as one message.
        app.Send(new { type = "chatPause" });
        Assert.True(app.Next("state").GetProperty("paused").GetBoolean());
        app.Append("chatlog_a.log", App.Line("Fleet", "are you there"));
        app.Next("chatTranslatorMessages", m => App.Messages(m)[0].GetProperty("Original").GetString() == "are you there");
        app.NoneFor("messages", 2000);
        app.Send(new { type = "chatPause" });
        Assert.Equal("[de] are you there", App.Messages(app.Next("messages")).Single().GetProperty("Translation").GetString());
        app.Exit();
    }

    [Fact]
    public void ClickThroughReachesBothPagesAndIsSaved()
    {
        using var app = OpenOverlay();
        app.Next("messages");
        // The overlay's state comes before the main page's, matching the order of the two waits,
        // and the value is written to the settings file.
        app.Send(new { type = "chatClickThrough", value = true });
        Assert.True(app.Next("state").GetProperty("clickThrough").GetBoolean());
        Assert.True(app.Next("chatTranslatorState").GetProperty("clickThrough").GetBoolean());
        Assert.True(app.Settings().GetProperty("clickThrough").GetBoolean());
        app.Exit();
    }

    [Fact]
    public void OpacityIsClampedAndSaved()
    {
        using var app = OpenOverlay();
        // 0.1 is raised to 0.25; the filter skips states still reporting 0.94, so the match
        // follows the change. 0.6 is kept and saved.
        app.Send(new { type = "chatOpacity", value = 0.1 });
        Assert.Equal(0.25, app.Next("chatTranslatorState", s => s.GetProperty("opacity").GetDouble() != 0.94).GetProperty("opacity").GetDouble(), 3);
        app.Send(new { type = "chatOpacity", value = 0.6 });
        Assert.Equal(0.6, app.Next("chatTranslatorState", s => s.GetProperty("opacity").GetDouble() != 0.25).GetProperty("opacity").GetDouble(), 3);
        Assert.Equal(0.6, app.Settings().GetProperty("opacity").GetDouble(), 3);
        app.Exit();
    }

    [Fact]
    public void ShowOriginalReachesOverlayAndSurvivesRestart()
    {
        string home;
        using (var app = OpenOverlay())
        {
            home = app.Home;
            app.Next("messages");
            // showOriginal reaches the overlay as a settings post and is saved, so the rerun in
            // the same HOME shows it in the overlay's first state.
            app.Send(new { type = "chatShowOriginal", value = true });
            Assert.True(app.Next("settings").GetProperty("showOriginal").GetBoolean());
            Assert.True(app.Settings().GetProperty("showOriginal").GetBoolean());
            app.Exit();
        }
        using (var app = OpenOverlay(home))
        {
            Assert.True(app.Next("state").GetProperty("showOriginal").GetBoolean());
            app.Exit();
        }
    }

    [Fact]
    public void ChooseFolderFollowsNewestLogAndOpensOverlay()
    {
        using var app = new App(App.NewHome(new()));
        app.Append("chatlog_a.log", App.Line("Fleet", "hello you are the best"));
        app.Send(new { type = "chatChooseFolder" });
        // The dialog is found by its title; Return accepts the folder it opens on, expected to be
        // the saved logs folder, whose newest log is followed.
        App.Run("xdotool", "search", "--sync", "--name", "Browse For Folder");
        App.Run("xdotool", "key", "Return");
        var state = app.Next("chatTranslatorState", s => s.GetProperty("overlayVisible").GetBoolean());
        Assert.Equal(Path.Combine(app.Logs, "chatlog_a.log"), state.GetProperty("file").GetString());
        Assert.True(state.GetProperty("monitoring").GetBoolean());
        app.Exit();
    }

    [Fact]
    public void ChooseFileFollowsItAndReplaysIt()
    {
        using var app = new App();
        app.Append("my-chatlog.txt", App.Line("Fleet", "hello you are the best"));
        app.Send(new { type = "chatChooseFile" });
        // This HOME has no settings file; the full path is typed into the dialog, and the chosen
        // file is followed and replayed on the overlay.
        App.Run("xdotool", "search", "--sync", "--name", "Select STO ChatLog");
        App.Run("xdotool", "type", "--delay", "20", Path.Combine(app.Logs, "my-chatlog.txt"));
        App.Run("xdotool", "key", "Return");
        var state = app.Next("chatTranslatorState", s => s.GetProperty("overlayVisible").GetBoolean());
        Assert.Equal(Path.Combine(app.Logs, "my-chatlog.txt"), state.GetProperty("file").GetString());
        Assert.Equal("[de] hello you are the best", App.Messages(app.Next("messages"))[0].GetProperty("Translation").GetString());
        app.Exit();
    }

    [Fact]
    public void ResizingOverlayIsSaved()
    {
        using var app = OpenOverlay();
        var state = app.Next("chatTranslatorState", s => s.GetProperty("overlayVisible").GetBoolean());
        app.Next("messages");
        int Get(string name) => state.GetProperty(name).GetInt32();
        // The drag starts 8 pixels inside the bottom-right corner and moves in two paused steps,
        // +20 by +80 in all, so width and height must grow by those amounts.
        var (x, y) = (Get("left") + Get("width") - 8, Get("top") + Get("height") - 8);
        App.Run("xdotool", "mousemove", $"{x}", $"{y}", "sleep", "0.3", "mousedown", "1", "sleep", "0.3",
            "mousemove", $"{x + 10}", $"{y + 40}", "sleep", "0.3", "mousemove", $"{x + 20}", $"{y + 80}", "sleep", "0.3", "mouseup", "1");
        app.Next("chatTranslatorState", s => s.GetProperty("width").GetInt32() == Get("width") + 20 && s.GetProperty("height").GetInt32() == Get("height") + 80);
        // Half a second passes before reading the settings file, leaving time for it to be
        // written.
        Thread.Sleep(500);
        Assert.Equal((Get("width") + 20, Get("height") + 80), (app.Settings().GetProperty("width").GetInt32(), app.Settings().GetProperty("height").GetInt32()));
        app.Exit();
    }

    [Fact]
    public void ExitSavesOverlayLayout()
    {
        using var app = OpenOverlay();
        var state = app.Next("chatTranslatorState", s => s.GetProperty("overlayVisible").GetBoolean());
        // Exit alone must write the layout: the saved width, height, left and top equal those of
        // the visible overlay state read before it.
        app.Exit();
        var saved = app.Settings();
        Assert.All(new[] { "width", "height", "left", "top" }, name => Assert.Equal(state.GetProperty(name).GetInt32(), saved.GetProperty(name).GetInt32()));
    }
}
