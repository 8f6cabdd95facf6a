/*
 * Hosts a borderless window whose interface is an embedded HTML page in WebView2, and turns chat
 * log files written by a game into translated messages for that page and for a separate overlay
 * window. The page sends JSON messages with a type field, and WebMessageReceived dispatches them,
 * mostly by queueing work onto the UI thread with BeginInvoke; the form answers with
 * chatTranslatorState and chatTranslatorMessages posts. A FileSystemWatcher on the chosen folder
 * drives ActivateChatFile and ReadChatIncremental, which read only bytes added since a stored
 * offset and pass complete lines to TranslateAndSendChatLinesAsync. Each line is parsed, its
 * language is guessed from script or marker words, and it is translated through LibreTranslate or
 * MyMemory, with a Google endpoint as fallback and results cached. Settings and overlay geometry
 * live in fields and are written to a JSON file under local application data whenever they change.
 */
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace STOUniversalTranslator;

/// <summary>
/// Frameless main window that moves and resizes itself. A drag message from the page starts the
/// native move loop, and both a painted grip panel and a hit-test override give a bottom-right
/// resize handle.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Win32 imports used by BeginNativeDrag to hand a drag that starts in the page over to the
    /// system move loop.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 0x2;

    /// <summary>
    /// Builds the client shared by every translation request. The 12-second timeout bounds each
    /// single request, which matters because chat lines are translated one after another.
    /// </summary>
    private static HttpClient CreateTranslationHttpClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("STO-Universal-Chat-Translator/1.0");
        return client;
    }

    /// <summary>
    /// Static, so one client and its connections serve all translation calls, including the static
    /// Google fallback.
    /// </summary>
    private static readonly HttpClient translationHttp = CreateTranslationHttpClient();

    /// <summary>
    /// Fills the client area. The resize grip is added after it and is kept in front by
    /// PositionResizeGrip.
    /// </summary>
    private readonly WebView2 webView = new WebView2 { Dock = DockStyle.Fill };
    private CoreWebView2Environment? environment;
    private Panel? resizeGrip;
    /// <summary>
    /// True only between a left-button press and its release on the grip; the move handler does
    /// nothing otherwise.
    /// </summary>
    private bool resizing;
    /// <summary>
    /// Cursor position and window size captured at the grip press. Each move computes the size from
    /// these values rather than from the previous move.
    /// </summary>
    private Point resizeStartScreen;
    private Size resizeStartSize;

    // ---- Chat translator state ----
    private FileSystemWatcher? chatWatcher;
    /// <summary>
    /// Folder that is watched. Empty means none has been chosen yet, which StartChatMonitoring
    /// reports as a warning.
    /// </summary>
    private string chatDirectory = "";
    /// <summary>
    /// Log being followed. Together with the next field it marks how far that log has been read.
    /// </summary>
    private string activeChatFile = "";
    /// <summary>
    /// Byte offset in the active log up to which complete lines have been read. ActivateChatFile
    /// resets it to 0 and ReadChatIncremental advances it.
    /// </summary>
    private long activeChatPosition;
    private string chatTargetLanguage = "de";
    /// <summary>
    /// Any provider other than libretranslate takes the MyMemory path in TranslateChatTextAsync.
    /// </summary>
    private string chatProvider = "mymemory";
    private string libreTranslateEndpoint = "https://libretranslate.com/translate";
    private string libreTranslateApiKey = "";
    private bool chatShowOriginal;
    private bool chatOverlayClickThrough;
    /// <summary>
    /// -1 means there is no saved overlay position, so ShowChatTranslatorOverlay places the overlay
    /// near the top right of the screen instead.
    /// </summary>
    private int chatOverlayLeft = -1;
    private int chatOverlayTop = -1;
    private int chatOverlayWidth = 480;
    private int chatOverlayHeight = 500;
    private double chatOverlayOpacity = .94;
    private ChatTranslatorOverlayForm? chatTranslatorOverlay;
    /// <summary>
    /// Serializes ReadChatIncremental so that two reads cannot both use and move activeChatPosition
    /// at the same time.
    /// </summary>
    private readonly object chatLock = new();
    /// <summary>
    /// Maps provider|source|target|text to a translation. It is cleared whenever another log file
    /// is activated and held near 2000 entries by TranslateChatTextAsync.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> translationCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Settings file that LoadChatTranslatorSettings reads at startup and
    /// SaveChatTranslatorSettings rewrites on each change.
    /// </summary>
    private readonly string chatConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "STOUniversalTranslator",
        "chattranslator.json");

    public MainForm()
    {
        Text = "STO Universal Chat Translator";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 680);
        Size = new Size(1280, 900);
        BackColor = Color.FromArgb(7, 9, 16);
        ShowIcon = false;

        Controls.Add(webView);

        resizeGrip = new Panel
        {
            Size = new Size(22, 22),
            BackColor = Color.Transparent,
            Cursor = Cursors.SizeNWSE
        };
        // Draws three diagonal strokes (i = 5, 10, 15) from the bottom edge to the right edge,
        // each one 5 pixels further from the corner than the last.
        resizeGrip.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(130, 84, 200, 235), 1.3f);
            for (int i = 5; i <= 19; i += 5)
                e.Graphics.DrawLine(pen, resizeGrip.Width - i, resizeGrip.Height - 2, resizeGrip.Width - 2, resizeGrip.Height - i);
        };
        resizeGrip.MouseDown += ResizeGripMouseDown;
        resizeGrip.MouseMove += ResizeGripMouseMove;
        resizeGrip.MouseUp += ResizeGripMouseUp;
        Controls.Add(resizeGrip);
        PositionResizeGrip();
        // Keeps the grip pinned to the bottom-right corner after every size change.
        Resize += (_, _) => PositionResizeGrip();

        // Passes false so no state message is posted to the closing page. The overlay is closed
        // here because it is a separate top-level window.
        FormClosed += (_, _) =>
        {
            StopChatMonitoring(false);
            chatTranslatorOverlay?.Close();
        };
        Load += async (_, _) => await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // Settings load before navigation, so the first state message after NavigationCompleted
        // already carries the saved folder, file and options.
        LoadChatTranslatorSettings();

        try
        {
            environment = await CoreWebView2Environment.CreateAsync();
            await webView.EnsureCoreWebView2Async(environment);
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.WebMessageReceived += WebMessageReceived;
            // Each completed navigation pushes the full state. If a folder is already known, a
            // second message adds a READY status line even though monitoring has not started.
            webView.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                SendChatTranslatorUiState();
                if (!string.IsNullOrWhiteSpace(chatDirectory))
                    SendChatTranslatorUiState("READY · SELECT START TO MONITOR", "idle");
            };
            var html = LoadEmbeddedHtml();
            webView.CoreWebView2.NavigateToString(html);
        }
        catch (Exception ex)
        {
            // Without WebView2 the window has no interface, so the error is shown and the form
            // closes.
            MessageBox.Show("WebView2 could not be initialized.\n\n" + ex.Message, "STO Universal Chat Translator", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Messages are JSON objects with a string type. A missing type throws from GetProperty
            // and ends in the catch below, like any unparsable message.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            var type = root.GetProperty("type").GetString() ?? "";

            // Most branches only queue work with BeginInvoke, so the handler returns quickly and
            // the work later runs on the UI thread in arrival order.
            if (type == "exit")
                BeginInvoke(new Action(Close));
            else if (type == "dragMain")
                BeginInvoke(new Action(BeginNativeDrag));

            // ---- Universal Chat Translator ----
            else if (type == "chatChooseFolder")
                BeginInvoke(new Action(ChooseChatFolder));
            else if (type == "chatChooseFile")
                BeginInvoke(new Action(ChooseChatFile));
            else if (type == "chatStart")
            {
                // Settings from the message are applied and saved at once, before the queued start
                // runs, so StartChatMonitoring sees the new target, provider and endpoint.
                ApplyChatTranslatorMessage(root);
                BeginInvoke(new Action(StartChatMonitoring));
            }
            else if (type == "chatStateRequest")
                BeginInvoke(new Action(() => SendChatTranslatorUiState()));
            else if (type == "chatStop")
                BeginInvoke(new Action(() => StopChatMonitoring(true)));
            else if (type == "chatOverlay")
                BeginInvoke(new Action(ShowChatTranslatorOverlay));
            else if (type == "chatHide")
                BeginInvoke(new Action(() => chatTranslatorOverlay?.Hide()));
            else if (type == "chatPause")
                BeginInvoke(new Action(() => ToggleChatTranslatorPause()));
            else if (type == "chatClickThrough")
            {
                // A missing value means false. A value that is not a boolean throws, and the
                // message is dropped.
                var value = root.TryGetProperty("value", out var v) && v.GetBoolean();
                BeginInvoke(new Action(() => SetChatTranslatorClickThrough(value)));
            }
            else if (type == "chatOpacity")
            {
                // A missing value falls back to .94; SetChatTranslatorOpacity then clamps whatever
                // arrives to .25..1.0.
                var value = root.TryGetProperty("value", out var v) ? v.GetDouble() : .94;
                BeginInvoke(new Action(() => SetChatTranslatorOpacity(value)));
            }
            else if (type == "chatShowOriginal")
            {
                // Handled inline instead of queued: the value is stored, saved, pushed to the
                // overlay and echoed back to the page.
                chatShowOriginal = root.TryGetProperty("value", out var v) && v.GetBoolean();
                SaveChatTranslatorSettings();
                chatTranslatorOverlay?.SetShowOriginal(chatShowOriginal);
                SendChatTranslatorUiState();
            }
        }
        catch
        {
            // Ignore malformed UI messages.
        }
    }

    private void BeginNativeDrag()
    {
        // Releasing mouse capture and posting a left-button press on the caption makes Windows run
        // its normal move loop for this borderless window.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
    }

    private void PositionResizeGrip()
    {
        // Two pixels in from the corner, clamped at 0 so that a very small client area cannot give
        // a negative location.
        resizeGrip!.Location = new Point(Math.Max(0, ClientSize.Width - resizeGrip.Width - 2), Math.Max(0, ClientSize.Height - resizeGrip.Height - 2));
        resizeGrip.BringToFront();
    }

    private void ResizeGripMouseDown(object? s, MouseEventArgs e)
    {
        // Only the left button starts a resize. Capturing the mouse keeps move events coming to
        // the grip when the cursor leaves it.
        if (e.Button != MouseButtons.Left) return;
        resizing = true;
        resizeStartScreen = Cursor.Position;
        resizeStartSize = Size;
        resizeGrip!.Capture = true;
    }

    private void ResizeGripMouseMove(object? s, MouseEventArgs e)
    {
        if (!resizing) return;
        var p = Cursor.Position;
        // New size is the start size plus the cursor travel since the press, never below
        // MinimumSize. Example: start width 1280 with the cursor moved 500 left gives 780, which
        // is raised to 900.
        Width = Math.Max(MinimumSize.Width, resizeStartSize.Width + p.X - resizeStartScreen.X);
        Height = Math.Max(MinimumSize.Height, resizeStartSize.Height + p.Y - resizeStartScreen.Y);
    }

    private void ResizeGripMouseUp(object? s, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        resizing = false;
        resizeGrip!.Capture = false;
    }

    /// <summary>
    /// Lets the system resize the borderless window from its bottom-right corner. In the normal
    /// window state the default hit-test result is kept, except within 28 pixels of both the bottom
    /// and right edges, where the corner value is returned.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        const int WM_NCHITTEST = 0x84;
        if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
        {
            base.WndProc(ref m);
            var p = PointToClient(Cursor.Position);
            if (p.X >= ClientSize.Width - 28 && p.Y >= ClientSize.Height - 28)
            {
                m.Result = (IntPtr)17; // HTBOTTOMRIGHT
                return;
            }
            return;
        }
        base.WndProc(ref m);
    }

    // ------------------------------------------------------------
    // Universal Chat Translator
    // ------------------------------------------------------------

    private void LoadChatTranslatorSettings()
    {
        // Each key is optional and overrides its field only when present. Width and height are
        // held to at least 320 and 300, and opacity to .25..1.0. A value of the wrong type throws,
        // so keys read before it stay applied and later ones keep their defaults.
        try
        {
            if (!File.Exists(chatConfigPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(chatConfigPath));
            var root = doc.RootElement;
            if (root.TryGetProperty("directory", out var p)) chatDirectory = p.GetString() ?? "";
            if (root.TryGetProperty("file", out var f)) activeChatFile = f.GetString() ?? "";
            if (root.TryGetProperty("target", out var t)) chatTargetLanguage = t.GetString() ?? "de";
            if (root.TryGetProperty("provider", out var pr)) chatProvider = pr.GetString() ?? "mymemory";
            if (root.TryGetProperty("endpoint", out var ep)) libreTranslateEndpoint = ep.GetString() ?? libreTranslateEndpoint;
            if (root.TryGetProperty("apiKey", out var key)) libreTranslateApiKey = key.GetString() ?? "";
            if (root.TryGetProperty("showOriginal", out var orig)) chatShowOriginal = orig.GetBoolean();
            if (root.TryGetProperty("left", out var left)) chatOverlayLeft = left.GetInt32();
            if (root.TryGetProperty("top", out var top)) chatOverlayTop = top.GetInt32();
            if (root.TryGetProperty("width", out var w)) chatOverlayWidth = Math.Max(320, w.GetInt32());
            if (root.TryGetProperty("height", out var h)) chatOverlayHeight = Math.Max(300, h.GetInt32());
            if (root.TryGetProperty("opacity", out var o)) chatOverlayOpacity = Math.Clamp(o.GetDouble(), .25, 1.0);
            if (root.TryGetProperty("clickThrough", out var ct)) chatOverlayClickThrough = ct.GetBoolean();
        }
        catch
        {
            // Fresh or damaged settings are non-fatal.
        }
    }

    private void SaveChatTranslatorSettings()
    {
        try
        {
            // The folder under local application data may not exist yet on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(chatConfigPath)!);
            // Live overlay geometry and options take precedence over the stored fields, so the
            // file matches the overlay as it is now.
            if (chatTranslatorOverlay is not null && !chatTranslatorOverlay.IsDisposed)
            {
                chatOverlayLeft = chatTranslatorOverlay.Left;
                chatOverlayTop = chatTranslatorOverlay.Top;
                chatOverlayWidth = chatTranslatorOverlay.Width;
                chatOverlayHeight = chatTranslatorOverlay.Height;
                chatOverlayOpacity = chatTranslatorOverlay.Opacity;
                chatOverlayClickThrough = chatTranslatorOverlay.ClickThrough;
            }
            var cfg = new
            {
                directory = chatDirectory,
                file = activeChatFile,
                target = chatTargetLanguage,
                provider = chatProvider,
                endpoint = libreTranslateEndpoint,
                apiKey = libreTranslateApiKey,
                showOriginal = chatShowOriginal,
                left = chatOverlayLeft,
                top = chatOverlayTop,
                width = chatOverlayWidth,
                height = chatOverlayHeight,
                opacity = chatOverlayOpacity,
                clickThrough = chatOverlayClickThrough
            };
            // A failed write is swallowed, and the in-memory settings stay in effect.
            File.WriteAllText(chatConfigPath, JsonSerializer.Serialize(cfg));
        }
        catch { }
    }

    /// <summary>
    /// Reads provider options from a chatStart message. Target and provider are lowercased so later
    /// comparisons and cache keys match. A blank endpoint keeps the previous one, while a null
    /// apiKey clears the key.
    /// </summary>
    private void ApplyChatTranslatorMessage(JsonElement root)
    {
        try
        {
            if (root.TryGetProperty("target", out var t)) chatTargetLanguage = (t.GetString() ?? "de").ToLowerInvariant();
            if (root.TryGetProperty("provider", out var p)) chatProvider = (p.GetString() ?? "mymemory").ToLowerInvariant();
            if (root.TryGetProperty("endpoint", out var e) && !string.IsNullOrWhiteSpace(e.GetString())) libreTranslateEndpoint = e.GetString()!;
            if (root.TryGetProperty("apiKey", out var key)) libreTranslateApiKey = key.GetString() ?? "";
            SaveChatTranslatorSettings();
        }
        catch { }
    }

    private void SendChatTranslatorUiState(string? message = null, string? kind = null)
    {
        try
        {
            // Before WebView2 is ready there is nowhere to post, so the call does nothing.
            if (webView.CoreWebView2 is null) return;
            var state = new
            {
                type = "chatTranslatorState",
                directory = chatDirectory,
                file = activeChatFile,
                monitoring = chatWatcher is not null,
                overlayVisible = chatTranslatorOverlay is not null && !chatTranslatorOverlay.IsDisposed && chatTranslatorOverlay.Visible,
                paused = chatTranslatorOverlay?.Paused ?? false,
                clickThrough = chatOverlayClickThrough,
                opacity = chatOverlayOpacity,
                width = chatOverlayWidth,
                height = chatOverlayHeight,
                left = chatOverlayLeft,
                top = chatOverlayTop,
                target = chatTargetLanguage,
                provider = chatProvider,
                endpoint = libreTranslateEndpoint,
                showOriginal = chatShowOriginal,
                message,
                kind
            };
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(state));
        }
        catch
        {
            // State synchronization is cosmetic when WebView2 is still initializing.
        }
    }

    private void ChooseChatFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Select the STO ChatLog directory" };
        dialog.SelectedPath = Directory.Exists(chatDirectory) ? chatDirectory : "";
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        chatDirectory = dialog.SelectedPath;
        // Clearing the file makes StartChatMonitoring pick the most recently written log in the
        // new folder.
        activeChatFile = "";
        SaveChatTranslatorSettings();
        StartChatMonitoring();
        ShowChatTranslatorOverlay();
    }

    private void ChooseChatFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Select STO ChatLog",
            Filter = "Chat logs (*.log;*.txt)|*.log;*.txt|All files (*.*)|*.*",
            CheckFileExists = true
        };
        if (Directory.Exists(chatDirectory)) dialog.InitialDirectory = chatDirectory;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        activeChatFile = dialog.FileName;
        // The folder follows the chosen file so that the watcher sees its changes. A root path,
        // which has no parent directory, keeps the previous folder.
        chatDirectory = Path.GetDirectoryName(activeChatFile) ?? chatDirectory;
        activeChatPosition = 0;
        SaveChatTranslatorSettings();
        StartChatMonitoring();
        ShowChatTranslatorOverlay();
    }

    /// <summary>
    /// Decides by file name alone which files are chat logs. Examples: ChatLog.txt and chat_x match
    /// by prefix, mychatlog.txt matches because it contains chatlog and ends in .txt, and
    /// mychatlog.dat does not match.
    /// </summary>
    private static bool IsChatLogFile(string path)
    {
        var name = Path.GetFileName(path);
        return name.StartsWith("chatlog", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("chat_", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("chat-", StringComparison.OrdinalIgnoreCase)
            || (name.Contains("chatlog", StringComparison.OrdinalIgnoreCase) && (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)));
    }

    private void StartChatMonitoring()
    {
        // A missing or vanished folder is reported to the page, and no watcher is created.
        if (string.IsNullOrWhiteSpace(chatDirectory))
        {
            SendChatTranslatorUiState("WAITING FOR CHAT LOG FOLDER", "warn");
            return;
        }
        if (!Directory.Exists(chatDirectory))
        {
            SendChatTranslatorUiState("CHAT LOG FOLDER NOT FOUND", "error");
            return;
        }

        // Any earlier watcher is disposed first so that only one set of event handlers is active.
        StopChatMonitoring(false);

        try
        {
            chatWatcher = new FileSystemWatcher(chatDirectory, "*")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            // Watcher events arrive on worker threads, so each handler filters by name and then
            // queues the file work onto the UI thread. A new or renamed log replaces the active
            // one and is read from its start. A change only reads new bytes, and
            // ReadChatIncremental ignores files other than the active one.
            chatWatcher.Created += (_, e) =>
            {
                if (IsChatLogFile(e.FullPath)) BeginInvoke(new Action(() => ActivateChatFile(e.FullPath, reset: true)));
            };
            chatWatcher.Changed += (_, e) =>
            {
                if (IsChatLogFile(e.FullPath)) BeginInvoke(new Action(() => ReadChatIncremental(e.FullPath)));
            };
            chatWatcher.Renamed += (_, e) =>
            {
                if (IsChatLogFile(e.FullPath)) BeginInvoke(new Action(() => ActivateChatFile(e.FullPath, reset: true)));
            };

            // A remembered file that still exists is followed; otherwise the newest log in the
            // folder is chosen. ActivateChatFile rereads only when the path differs from the
            // active file.
            if (!string.IsNullOrWhiteSpace(activeChatFile) && File.Exists(activeChatFile))
                ActivateChatFile(activeChatFile, reset: false);
            else
                ActivateLatestChatFile();

            // If no log was found, the status says it is waiting; the Created handler picks up the
            // first log written later.
            SendChatTranslatorUiState("MONITORING ACTIVE · FOLLOWING " + (string.IsNullOrWhiteSpace(activeChatFile) ? "WAITING FOR CHATLOG" : Path.GetFileName(activeChatFile)), "live");
        }
        catch (Exception ex)
        {
            // A failed setup leaves no watcher, so the page state shows monitoring as off.
            try { chatWatcher?.Dispose(); } catch { }
            chatWatcher = null;
            SendChatTranslatorUiState("MONITORING ERROR · " + ex.Message, "error");
        }
    }

    private void StopChatMonitoring(bool notify = true)
    {
        try { chatWatcher?.Dispose(); } catch { }
        chatWatcher = null;
        if (notify) SendChatTranslatorUiState("MONITORING STOPPED", "idle");
    }

    private void ActivateLatestChatFile()
    {
        try
        {
            // The newest file by last write time wins. If the folder holds no matching files,
            // nothing changes.
            var latest = Directory.EnumerateFiles(chatDirectory, "*")
                .Where(IsChatLogFile)
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (latest is not null) ActivateChatFile(latest.FullName, reset: false);
        }
        catch { }
    }

    private void ActivateChatFile(string path, bool reset)
    {
        try
        {
            if (!File.Exists(path) || !IsChatLogFile(path)) return;
            // A call for the already active file without reset does nothing, so repeated
            // activations do not replay the log. Otherwise the offset, cache and overlay session
            // start over and the file is read from byte 0; the translate step keeps only the last
            // 80 of those lines.
            if (!string.Equals(activeChatFile, path, StringComparison.OrdinalIgnoreCase) || reset)
            {
                activeChatFile = path;
                activeChatPosition = 0;
                translationCache.Clear();
                chatTranslatorOverlay?.ResetSession();
                ReadChatIncremental(path);
                SendChatTranslatorUiState();
            }
        }
        catch { }
    }

    private void ReadChatIncremental(string path)
    {
        // Only the active file is read, so change events for other logs in the folder stop here.
        if (!string.Equals(activeChatFile, path, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return;

        lock (chatLock)
        {
            try
            {
                // The game keeps the log open while appending, so share write and delete access.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // A file shorter than the stored offset has been truncated or replaced, so reading
                // starts again from 0.
                if (stream.Length < activeChatPosition) activeChatPosition = 0;
                stream.Seek(activeChatPosition, SeekOrigin.Begin);
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 8192, leaveOpen: true);
                var newLines = new List<string>();
                string? line, last = null;
                while ((line = reader.ReadLine()) is not null)
                {
                    last = line;
                    if (!string.IsNullOrWhiteSpace(line)) newLines.Add(line);
                }
                // The reader consumed the stream to its end, so this position is the file length
                // at read time and the next read starts after everything taken here.
                activeChatPosition = stream.Position;
                // A last line with no newline is still being written: it is left for the next
                // read, which starts at its first byte.
                if (last is not null)
                {
                    // Example: the file holds the bytes a, newline, b, c (4 bytes). After the read
                    // the position is 4 and the last byte is c, so bc is removed from the batch
                    // and the offset becomes 4 - 2 = 2, the first byte of bc.
                    stream.Seek(activeChatPosition - 1, SeekOrigin.Begin);
                    if (stream.ReadByte() is not '\n' and not '\r')
                    {
                        // Whitespace-only lines were never added, so only a non-blank partial line
                        // is taken back out.
                        if (!string.IsNullOrWhiteSpace(last)) newLines.RemoveAt(newLines.Count - 1);
                        activeChatPosition -= Encoding.UTF8.GetByteCount(last);
                    }
                }
                // Translation starts without being awaited, so the lock and the file are released
                // at once and the batch is translated alongside later reads.
                if (newLines.Count > 0) _ = TranslateAndSendChatLinesAsync(newLines);
            }
            catch
            {
                // Ignore partial writes/locks. Translation resumes on the next file event.
            }
        }
    }

    /// <summary>
    /// Takes the last 80 raw lines, parses them and translates them one at a time. A line that
    /// fails to parse or has an empty body is skipped, and a translation error keeps the original
    /// text as the translation. The finished batch goes to the overlay and to the page together.
    /// </summary>
    private async Task TranslateAndSendChatLinesAsync(IEnumerable<string> lines)
    {
        var messages = new List<ChatMessage>();
        foreach (var raw in lines.TakeLast(80))
        {
            var message = ParseChatLine(raw);
            if (message is null || string.IsNullOrWhiteSpace(message.Original)) continue;

            try
            {
                message.Language = DetectChatLanguage(message.Original);
                message.Translation = await TranslateChatTextAsync(message.Original, message.Language, chatTargetLanguage);
            }
            catch
            {
                message.Translation = message.Original;
            }
            messages.Add(message);
        }
        if (messages.Count == 0) return;
        // Delivery is queued onto the UI thread, where the overlay and WebView2 must be used.
        BeginInvoke(new Action(() =>
        {
            chatTranslatorOverlay?.AddMessages(messages);
            try
            {
                webView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
                {
                    type = "chatTranslatorMessages",
                    messages
                }));
            }
            catch { }
        }));
    }

    /// <summary>
    /// Accepts only lines in the bracketed record form: a number, a timestamp of eight digits, T
    /// and six digits, one more field, then comma-separated fields up to the first closing bracket,
    /// followed by the message body. Anything else returns null, as do records with an empty body,
    /// fewer than two fields or an unknown record type.
    /// </summary>
    private static ChatMessage? ParseChatLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var cleaned = line.Trim();

        var time = string.Empty;
        var record = Regex.Match(cleaned, @"^\s*\[\s*\d+\s*,\s*(\d{8}T\d{6})\s*,\s*[^,\]]*\s*,\s*(.*?)\s*\]\s*(.*)$", RegexOptions.CultureInvariant);
        if (record.Success)
        {
            // The timestamp is cut down to HH:mm:ss. An invalid timestamp leaves time empty
            // instead of rejecting the line.
            if (DateTime.TryParseExact(record.Groups[1].Value, "yyyyMMdd'T'HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var stamp))
                time = stamp.ToString("HH:mm:ss");

            var fields = record.Groups[2].Value;
            var body = record.Groups[3].Value.Trim();
            if (string.IsNullOrWhiteSpace(body)) return null;

            var parts = fields.Split(',').Select(CleanChatField).ToArray();
            if (parts.Length < 2) return null;

            // Example: the fields Name@,x,Fleet split into three parts. The sender becomes Name,
            // the type is the last part Fleet, and the channel name is the third part, also Fleet.
            // With only two parts the channel name falls back to the type.
            var sender = CleanStoSender(parts[0]);
            // The last field carries the record type.
            var type = CleanChatField(parts[^1]);
            var channelName = parts.Length >= 3 ? CleanChatField(parts[2]) : "";
            if (string.IsNullOrWhiteSpace(channelName)) channelName = type;
            if (!TryMapStoRecordType(type, out var category)) return null;
            if (category == "SYSTEM") sender = "System";
            // A missing sender gets a label from the category: NPC for NPC records, Unknown for
            // emotes and chat, System otherwise.
            if (string.IsNullOrWhiteSpace(sender))
                sender = category == "NPC" ? "NPC" : (category == "EMOTE" || category == "CHAT") ? "Unknown" : "System";

            return new ChatMessage
            {
                Time = time,
                Channel = type,
                ChannelName = channelName,
                Sender = sender,
                Original = body,
                Category = category
            };
        }

        return null;
    }

    /// <summary>
    /// Matching ignores case after trimming. Eight chat types map to CHAT, and any unlisted type
    /// makes ParseChatLine drop the line.
    /// </summary>
    private static bool TryMapStoRecordType(string type, out string category)
    {
        switch ((type ?? "").Trim().ToLowerInvariant())
        {
            case "channel":
            case "whisper":
            case "private":
            case "local":
            case "fleet":
            case "zone":
            case "team":
            case "tell": category = "CHAT"; return true;
            case "emote": category = "EMOTE"; return true;
            case "npc": category = "NPC"; return true;
            case "system": category = "SYSTEM"; return true;
            default: category = ""; return false;
        }
    }

    private static string CleanStoSender(string value)
    {
        var cleaned = CleanChatField(value);
        // Removes a single trailing @ from the sender field.
        if (cleaned.EndsWith('@')) cleaned = cleaned[..^1].Trim();
        return cleaned;
    }

    /// <summary>
    /// Trims whitespace, then any leading or trailing quotes and square brackets; a null field
    /// becomes empty.
    /// </summary>
    private static string CleanChatField(string value) => (value ?? "").Trim().Trim('"', '\'', '[', ']');

    /// <summary>
    /// Guesses the source language. Scripts are checked first: two or more kana mean Japanese,
    /// checked ahead of Han because Japanese text also uses Han characters; then two or more Han
    /// characters mean Chinese and two or more Hangul characters mean Korean.
    /// </summary>
    private static string DetectChatLanguage(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "en";
        var lower = " " + text.ToLowerInvariant() + " ";
        var hanCount = text.Count(c => c >= '\u4e00' && c <= '\u9fff');
        var kanaCount = text.Count(c => c >= '\u3040' && c <= '\u30ff');
        var hangulCount = text.Count(c => c >= '\uac00' && c <= '\ud7af');
        if (kanaCount >= 2) return "ja";
        if (hanCount >= 2) return "zh";
        if (hangulCount >= 2) return "ko";

        // Each language scores one point for each distinct marker word present, not for each
        // occurrence. Padding with spaces makes words match whole, but punctuation is not
        // stripped, so danke! does not count. Example: ich bin nicht da scores 2 for de, from ich
        // and nicht.
        var scores = new Dictionary<string, int>
        {
            ["de"] = CountWords(lower, " der ", " die ", " das ", " ein ", " eine ", " und ", " ich ", " du ", " wir ", " ihr ", " nicht ", " ist ", " sind ", " für ", " mit ", " was ", " wie ", " wo ", " hallo ", " danke "),
            ["en"] = CountWords(lower, " the ", " and ", " is ", " are ", " i ", " you ", " we ", " they ", " not ", " for ", " with ", " what ", " where ", " how ", " hello ", " thanks ", " that ", " this "),
            ["fr"] = CountWords(lower, " le ", " la ", " les ", " un ", " une ", " et ", " je ", " tu ", " vous ", " nous ", " pas ", " est ", " pour ", " avec ", " que ", " comment ", " bonjour ", " merci "),
            ["es"] = CountWords(lower, " el ", " la ", " los ", " las ", " un ", " una ", " y ", " yo ", " tú ", " usted ", " nosotros ", " no ", " es ", " para ", " con ", " que ", " como ", " donde ", " hola ", " gracias "),
            ["it"] = CountWords(lower, " il ", " lo ", " la ", " gli ", " un ", " una ", " e ", " io ", " tu ", " che ", " per ", " con ", " sono ", " non ", " come ", " dove ", " perché ", " qui ", " ciao "),
            ["nl"] = CountWords(lower, " de ", " het ", " een ", " en ", " ik ", " jij ", " je ", " wij ", " voor ", " met ", " niet ", " zijn ", " is ", " wat ", " wie ", " waar ", " hoe ", " hier ", " hallo "),
            ["pt"] = CountWords(lower, " o ", " a ", " os ", " as ", " um ", " uma ", " e ", " eu ", " você ", " nós ", " para ", " com ", " não ", " que ", " como ", " onde ", " aqui ", " olá "),
            ["pl"] = CountWords(lower, " i ", " nie ", " jest ", " są ", " to ", " że ", " jak ", " gdzie ", " dla ", " z ", " na ", " czy ", " tak ", " tutaj ", " cześć ")
        };
        // With no marker words at all the result is en; otherwise the highest score wins.
        var best = scores.OrderByDescending(x => x.Value).First();
        return best.Value == 0 ? "en" : best.Key;
    }

    /// <summary>
    /// Counts how many of the given words appear at least once, using an ordinal substring search.
    /// </summary>
    private static int CountWords(string text, params string[] words) => words.Sum(w => text.Contains(w, StringComparison.Ordinal) ? 1 : 0);

    private async Task<string> TranslateChatTextAsync(string text, string source, string target)
    {
        // Blank text, or a detected source equal to the target, is returned unchanged and no
        // request is made.
        if (string.IsNullOrWhiteSpace(text) || string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) return text;

        // The provider is part of the key, so after a provider switch another provider's results
        // are not reused.
        var cacheKey = chatProvider + "|" + source + "|" + target + "|" + text;
        if (translationCache.TryGetValue(cacheKey, out var cached)) return cached;

        string translated;

        if (chatProvider.Equals("libretranslate", StringComparison.OrdinalIgnoreCase))
        {
            // LibreTranslate gets source auto, so the local language guess only affects the skip
            // check and the cache key. The API key is sent only when set, and a reply with no
            // translatedText keeps the original.
            var payload = new Dictionary<string, string> { ["q"] = text, ["source"] = "auto", ["target"] = target, ["format"] = "text" };
            if (!string.IsNullOrWhiteSpace(libreTranslateApiKey)) payload["api_key"] = libreTranslateApiKey;
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var response = await translationHttp.PostAsync(libreTranslateEndpoint, content);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            translated = doc.RootElement.TryGetProperty("translatedText", out var outText) ? (outText.GetString() ?? text) : text;
        }
        else
        {
            // MyMemory text is cut into pieces of at most 480 UTF-8 bytes where word breaks allow.
            // The pieces are translated in order, 100 ms apart, and joined with spaces.
            var parts = SplitForMyMemory(text, 480);
            var translatedParts = new List<string>(parts.Count);
            foreach (var part in parts)
            {
                translatedParts.Add(await TranslateMyMemoryPartAsync(part, source, target));
                if (parts.Count > 1) await Task.Delay(100);
            }
            translated = string.Join(" ", translatedParts).Trim();
        }

        translated = string.IsNullOrWhiteSpace(translated) ? text : translated;
        // Only results that differ from the input are cached, so an echoed or untranslated line is
        // requested again next time.
        if (!string.Equals(translated.Trim(), text.Trim(), StringComparison.Ordinal))
        {
            translationCache[cacheKey] = translated;
            // Past 2000 entries, each insert drops one entry, chosen by the dictionary's key
            // enumeration.
            if (translationCache.Count > 2000) translationCache.TryRemove(translationCache.Keys.First(), out _);
        }
        return translated;
    }

    // Retry transient failures and finish with an independent machine fallback. MyMemory can return a
    // successful HTTP response with free-quota text; detect that before accepting it as a translation.
    private async Task<string> TranslateMyMemoryPartAsync(string text, string source, string target)
    {
        // A blank source is sent as en, since langpair needs both sides.
        var safeSource = string.IsNullOrWhiteSpace(source) ? "en" : source;
        var pair = Uri.EscapeDataString(safeSource + "|" + target);
        var url = "https://api.mymemory.translated.net/get?q=" + Uri.EscapeDataString(text) + "&langpair=" + pair;

        // Two attempts. A 429 or 5xx status, or any exception, waits 750 ms and retries once, then
        // goes to the Google fallback. Other failing statuses throw from EnsureSuccessStatusCode
        // and take the same path.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var response = await translationHttp.GetAsync(url);
                if (response.StatusCode == (System.Net.HttpStatusCode)429 || (int)response.StatusCode >= 500)
                {
                    if (attempt == 0) { await Task.Delay(750); continue; }
                    return await TranslateGoogleFallbackAsync(text, safeSource, target);
                }
                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                // quotaFinished counts only when it is the JSON literal true. A reply that is
                // empty or equal to the input also goes to the Google fallback.
                var quotaFinished = doc.RootElement.TryGetProperty("quotaFinished", out var quota) && quota.ValueKind == JsonValueKind.True;
                string? translated = doc.RootElement.TryGetProperty("responseData", out var data) &&
                                     data.TryGetProperty("translatedText", out var translatedText) ? translatedText.GetString() : null;
                if (!quotaFinished && !string.IsNullOrWhiteSpace(translated) && !string.Equals(translated.Trim(), text.Trim(), StringComparison.Ordinal))
                    return translated.Trim();
                return await TranslateGoogleFallbackAsync(text, safeSource, target);
            }
            catch
            {
                if (attempt == 0) { await Task.Delay(750); continue; }
                return await TranslateGoogleFallbackAsync(text, safeSource, target);
            }
        }

        return await TranslateGoogleFallbackAsync(text, safeSource, target);
    }

    /// <summary>
    /// Last resort for MyMemory pieces. Any failure, an empty reply or an unexpected shape returns
    /// the input text, so the caller always gets a string back.
    /// </summary>
    private static async Task<string> TranslateGoogleFallbackAsync(string text, string source, string target)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(text) || string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                return text;
            var url = "https://translate.googleapis.com/translate_a/single?client=gtx&sl=" + Uri.EscapeDataString(source) +
                      "&tl=" + Uri.EscapeDataString(target) + "&dt=t&q=" + Uri.EscapeDataString(text);
            using var response = await translationHttp.GetAsync(url);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Google's payload is [[["translated","original",...],...],...]. Concatenate segments.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return text;
            var sb = new StringBuilder();
            // Only the first element of the outer array holds translated segments. The first
            // string of each segment is appended with no separator.
            foreach (var segment in doc.RootElement[0].EnumerateArray())
            {
                if (segment.ValueKind == JsonValueKind.Array && segment.GetArrayLength() > 0)
                {
                    var part = segment[0].GetString();
                    if (!string.IsNullOrEmpty(part)) sb.Append(part);
                }
            }
            var translated = sb.ToString().Trim();
            return string.IsNullOrWhiteSpace(translated) ? text : translated;
        }
        catch
        {
            return text;
        }
    }

    private static List<string> SplitForMyMemory(string text, int maxBytes)
    {
        // Split on sentence/word boundaries while keeping each request well under MyMemory's
        // free-tier URL/query limits. Fall back to one request if no useful boundaries exist.
        var parts = new List<string>();
        // Sentences split after ., ! or ? followed by whitespace. Example: Hi. How are you? gives
        // Hi. and How are you?, both under the limit and kept whole.
        foreach (var sentence in Regex.Split(text.Trim(), @"(?<=[.!?])\s+"))
        {
            var s = sentence.Trim();
            if (string.IsNullOrEmpty(s)) continue;
            if (Encoding.UTF8.GetByteCount(s) <= maxBytes) { parts.Add(s); continue; }
            var sb = new StringBuilder();
            // A sentence over the limit is packed word by word. When adding a word would pass
            // maxBytes, the current piece is emitted and that word starts the next one. A single
            // word longer than maxBytes still becomes its own piece, because a piece is emitted
            // only when it is non-empty.
            foreach (var word in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = sb.Length == 0 ? word : sb + " " + word;
                if (Encoding.UTF8.GetByteCount(candidate) > maxBytes && sb.Length > 0)
                {
                    parts.Add(sb.ToString());
                    sb.Clear();
                    sb.Append(word);
                }
                else sb = new StringBuilder(candidate);
            }
            if (sb.Length > 0) parts.Add(sb.ToString());
        }
        // Text that yields no pieces, such as whitespace only, is sent as one trimmed piece.
        return parts.Count == 0 ? new List<string> { text.Trim() } : parts;
    }

    private void ShowChatTranslatorOverlay()
    {
        // The overlay is created once and its events are wired here; an existing overlay is only
        // shown and activated. Its size is held to at least 320 by 300.
        if (chatTranslatorOverlay is null || chatTranslatorOverlay.IsDisposed)
        {
            chatTranslatorOverlay = new ChatTranslatorOverlayForm(null)
            {
                StartPosition = FormStartPosition.Manual,
                Size = new Size(Math.Max(320, chatOverlayWidth), Math.Max(300, chatOverlayHeight)),
                OverlayOpacity = chatOverlayOpacity
            };
            // Without a primary screen a 1920 by 1080 area is assumed. With no saved position the
            // overlay sits 30 pixels in from the right edge and 100 below the top; example: on a
            // 1920-wide area a 480-wide overlay lands at x = 1410.
            var screen = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            chatTranslatorOverlay.Location = chatOverlayLeft >= 0 && chatOverlayTop >= 0
                ? new Point(chatOverlayLeft, chatOverlayTop)
                : new Point(Math.Max(0, screen.Right - chatTranslatorOverlay.Width - 30), Math.Max(0, screen.Top + 100));
            chatTranslatorOverlay.SetClickThrough(chatOverlayClickThrough);
            chatTranslatorOverlay.SetShowOriginal(chatShowOriginal);
            // When the overlay raises CoreReady, recent lines are replayed into it. If IsCoreReady
            // is already true right after Show, the replay is started directly.
            chatTranslatorOverlay.CoreReady += ReplayActiveChatToOverlay;
            chatTranslatorOverlay.FormClosing += (_, _) => SaveChatTranslatorSettings();
            chatTranslatorOverlay.SaveLayoutRequested += SaveChatTranslatorSettings;
            // After a close the reference is cleared, so the next show creates a new overlay, and
            // the page is told it is gone.
            chatTranslatorOverlay.FormClosed += (_, _) =>
            {
                SaveChatTranslatorSettings();
                chatTranslatorOverlay = null;
                SendChatTranslatorUiState();
            };
            // Size changes are saved and posted at once, while moves are recorded only when the
            // overlay is visible.
            chatTranslatorOverlay.Resize += (_, _) =>
            {
                chatOverlayWidth = chatTranslatorOverlay.Width;
                chatOverlayHeight = chatTranslatorOverlay.Height;
                SaveChatTranslatorSettings();
                SendChatTranslatorUiState();
            };
            chatTranslatorOverlay.Move += (_, _) =>
            {
                if (chatTranslatorOverlay.Visible)
                {
                    chatOverlayLeft = chatTranslatorOverlay.Left;
                    chatOverlayTop = chatTranslatorOverlay.Top;
                    SaveChatTranslatorSettings();
                }
            };
            chatTranslatorOverlay.Show();
            chatTranslatorOverlay.BringToFront();
            if (chatTranslatorOverlay.IsCoreReady)
                ReplayActiveChatToOverlay();
        }
        else
        {
            chatTranslatorOverlay.Show();
            chatTranslatorOverlay.Activate();
        }
        SendChatTranslatorUiState();
    }

    private void ReplayActiveChatToOverlay()
    {
        // Does nothing until the overlay exists and reports IsCoreReady and the active log exists.
        if (chatTranslatorOverlay is null || !chatTranslatorOverlay.IsCoreReady || string.IsNullOrWhiteSpace(activeChatFile) || !File.Exists(activeChatFile)) return;
        try
        {
            // The last 40 non-blank lines are replayed. They go through the normal path, so they
            // also reach the main window's list.
            // The game keeps the log open while appending, so share write and delete access as
            // ReadChatIncremental does. The last piece is dropped: it is empty after a final
            // newline, or a line still being written.
            using var reader = new StreamReader(new FileStream(activeChatFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8);
            // Splitting on all three newline forms matches the line endings that ReadLine accepts.
            var lines = reader.ReadToEnd().Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).SkipLast(1)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .TakeLast(40)
                .ToArray();
            _ = TranslateAndSendChatLinesAsync(lines);
        }
        catch
        {
            // A translation replay is cosmetic, not part of monitoring correctness.
        }
    }

    private void ToggleChatTranslatorPause()
    {
        // Flips the overlay's paused flag; with no overlay open this does nothing.
        chatTranslatorOverlay?.SetPaused(!(chatTranslatorOverlay?.Paused ?? false));
    }

    private void SetChatTranslatorClickThrough(bool value)
    {
        // Click-through is stored even when no overlay is open, so a later overlay starts with it.
        chatOverlayClickThrough = value;
        chatTranslatorOverlay?.SetClickThrough(value);
        SaveChatTranslatorSettings();
        SendChatTranslatorUiState();
    }

    private void SetChatTranslatorOpacity(double value)
    {
        // Same .25..1.0 range as the loaded setting. Example: 0.1 becomes .25.
        chatOverlayOpacity = Math.Clamp(value, .25, 1.0);
        if (chatTranslatorOverlay is not null) chatTranslatorOverlay.OverlayOpacity = chatOverlayOpacity;
        SaveChatTranslatorSettings();
        SendChatTranslatorUiState();
    }


    private static string LoadEmbeddedHtml()
    {
        using var stream = typeof(MainForm).Assembly.GetManifestResourceStream("STOUniversalTranslator.MainTranslator.html");
        // If the page resource is missing, a minimal placeholder page is shown instead.
        if (stream is null) return "<!doctype html><html><body><h1>Universal Chat Translator</h1></body></html>";
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var html = reader.ReadToEnd();

        // Inline the embedded logo as a Base64 data URI.
        using var logoStream = typeof(MainForm).Assembly.GetManifestResourceStream("STOUniversalTranslator.AppLogoSmall.png");
        if (logoStream is not null)
        {
            using var logoBytes = new MemoryStream();
            logoStream.CopyTo(logoBytes);
            var logoDataUri = "data:image/png;base64," + Convert.ToBase64String(logoBytes.ToArray());
            // The page marks the logo's place with the __APP_LOGO_DATA__ token. If the image
            // resource is missing, the token is left as it is.
            html = html.Replace("__APP_LOGO_DATA__", logoDataUri);
        }

        return html;
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // ORs one extra extended window style bit into the parameters used when the window
            // handle is created.
            cp.ExStyle |= 0x02000000;
            return cp;
        }
    }
}
