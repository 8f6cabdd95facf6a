/*
 * Shows translated chat messages in a borderless, always-on-top window whose content is an HTML
 * page hosted in WebView2. The host talks to the page by posting JSON objects typed "messages",
 * "state", "settings" and "reset". The page sorts messages into four category tabs and keeps at
 * most 100 in each. In the other direction the page posts "hide", "pause" and "drag" requests back
 * to the host. Messages that arrive before the page has finished loading, or while the overlay is
 * paused, wait in the pending list and are flushed when navigation completes or the overlay
 * resumes. Click-through mode sets an extended window style bit, hides the resize grip and
 * short-circuits hit testing; otherwise the header drags the window and the bottom-right corner
 * resizes it.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using WebViewControl = Microsoft.Web.WebView2.WinForms.WebView2;

namespace STOUniversalTranslator;

/// <summary>
/// Serialized with default JsonSerializer options, so the page receives PascalCase names; its
/// script also accepts camelCase. Category must trim and upper-case to SYSTEM, NPC, CHAT or EMOTE,
/// or the page stores the message in no tab at all.
/// </summary>
public sealed class ChatMessage
{
    public string Time { get; set; } = "";
    public string Channel { get; set; } = "CHAT";
    /// <summary>
    /// The page shows a channel badge from ChannelName first and falls back to Channel only when
    /// ChannelName is null. With the default empty string it shows no badge, so "CHAT" in Channel
    /// is never displayed.
    /// </summary>
    public string ChannelName { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Original { get; set; } = "";
    /// <summary>
    /// The page falls back to Original only when this is null. An empty string shows as an empty
    /// translation line under a non-empty original.
    /// </summary>
    public string Translation { get; set; } = "";
    public string Language { get; set; } = "";
    public string Category { get; set; } = "CHAT";
}

public sealed class ChatTranslatorOverlayForm : Form
{
    private readonly CoreWebView2Environment? environment;
    /// <summary>
    /// Added to Controls before the grip; it fills the client area and hosts the overlay page.
    /// </summary>
    private readonly WebViewControl webView = new WebViewControl { Dock = DockStyle.Fill };
    /// <summary>
    /// coreReady becomes true only in OverlayNavigationCompleted. showOriginal starts true and
    /// reaches the page through the state and settings messages.
    /// </summary>
    private bool coreReady, clickThrough, paused, showOriginal = true;
    /// <summary>
    /// Holds messages the page cannot take yet, either because it has not loaded or because the
    /// overlay is paused; the list has no size limit.
    /// </summary>
    private readonly List<ChatMessage> pending = new();
    private readonly Panel resizeGrip;
    private bool resizing;
    /// <summary>
    /// Screen position and form size captured at the start of a grip drag; each mouse move computes
    /// the new size from these.
    /// </summary>
    private Point resizeStartScreen;
    private Size resizeStartSize;

    public bool Paused => paused;
    /// <summary>
    /// Both conditions are needed: the core object exists as soon as EnsureCoreWebView2Async
    /// finishes, but the page listener exists only after navigation completes.
    /// </summary>
    public bool IsCoreReady => coreReady && webView.CoreWebView2 != null;
    public bool ClickThrough => clickThrough;
    public bool ShowOriginal => showOriginal;
    public double OverlayOpacity
    {
        get => Opacity;
        // Values outside the range are clamped, so 0.1 becomes 0.25 and 1.4 becomes 1.
        set => Opacity = Math.Clamp(value, 0.25, 1);
    }

    public event Action? CoreReady;
    public event Action? SaveLayoutRequested;

    /// <summary>
    /// Zooms the page with the window relative to a 480x500 base and takes the smaller axis. At
    /// 960x500 the scales are 2.0 and 1.0, giving zoom 1.0. At the minimum size of 320x300 they are
    /// 0.667 and 0.6, giving 0.6.
    /// </summary>
    private void UpdateWebViewScale()
    {
        if (webView.CoreWebView2 == null) return;

        var widthScale = Math.Max(0.5, ClientSize.Width / 480.0);
        var heightScale = Math.Max(0.5, ClientSize.Height / 500.0);
        webView.ZoomFactor = Math.Clamp(Math.Min(widthScale, heightScale), 0.5, 2.5);
    }

    /// <summary>
    /// Used by BeginNativeDrag and the hit test, so a press on the page header moves the window as
    /// if its caption had been pressed.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 0x2;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// A shared environment, when given, is passed to EnsureCoreWebView2Async; otherwise the
    /// default environment is created.
    /// </summary>
    public ChatTranslatorOverlayForm(CoreWebView2Environment? sharedEnvironment = null)
    {
        environment = sharedEnvironment;
        Text = "STO Universal Chat Translator";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = true;
        ShowIcon = false;
        StartPosition = FormStartPosition.Manual;
        Size = new Size(480, 500);
        MinimumSize = new Size(320, 300);
        BackColor = Color.FromArgb(7, 9, 16);
        Padding = Padding.Empty;
        Controls.Add(webView);

        resizeGrip = new Panel
        {
            Size = new Size(18, 18),
            Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
            BackColor = Color.Transparent,
            Cursor = Cursors.SizeNWSE
        };
        // Placed from the initial client size; after that the right and bottom anchor keeps it in
        // the corner as the form resizes.
        resizeGrip.Location = new Point(ClientSize.Width - resizeGrip.Width, ClientSize.Height - resizeGrip.Height);
        resizeGrip.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(150, 95, 205, 245), 1.5f);
            // Draws three diagonal strokes, for i = 4, 8 and 12, each running from (width - i,
            // height - 2) to (width - 2, height - i).
            for (var i = 4; i <= 14; i += 4)
                e.Graphics.DrawLine(pen, resizeGrip.Width - i, resizeGrip.Height - 2, resizeGrip.Width - 2, resizeGrip.Height - i);
        };
        resizeGrip.MouseDown += ResizeGripMouseDown;
        resizeGrip.MouseMove += ResizeGripMouseMove;
        resizeGrip.MouseUp += ResizeGripMouseUp;
        Controls.Add(resizeGrip);
        // The web view was added first and so lies above the grip until this brings it forward.
        resizeGrip.BringToFront();
        // The grip is raised again and the zoom recomputed on every resize, including those driven
        // by the grip itself.
        Resize += (_, _) =>
        {
            resizeGrip.BringToFront();
            UpdateWebViewScale();
        };
        // Initialization waits for Load so the control has a handle; any failure is shown in place
        // of the page rather than thrown.
        Load += async (_, _) =>
        {
            try
            {
                if (environment != null) await webView.EnsureCoreWebView2Async(environment);
                else await webView.EnsureCoreWebView2Async();
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.WebMessageReceived += WebMessageReceived;
                webView.CoreWebView2.NavigationCompleted += OverlayNavigationCompleted;
                // Kept false until NavigationCompleted, so AddMessages queues anything that
                // arrives while the page is still loading.
                coreReady = false;
                webView.CoreWebView2.NavigateToString(Html);
            }
            catch (Exception ex)
            {
                // On failure a full-size label covering the web view reports the error together
                // with the exception message.
                coreReady = false;
                Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(220, 210, 240), BackColor = Color.FromArgb(7, 9, 16), Font = new Font("Segoe UI", 10, FontStyle.Bold), Text = "UNIVERSAL CHAT TRANSLATOR\n\nWebView2 konnte nicht initialisiert werden.\n" + ex.Message });
                // Controls[^1] is the label just added; bringing it forward puts it above the web
                // view.
                Controls[^1].BringToFront();
            }
        };
    }

    /// <summary>
    /// Runs after the page loads. Unless paused, it flushes everything queued so far; then it
    /// raises CoreReady.
    /// </summary>
    private void OverlayNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (IsDisposed || webView.CoreWebView2 == null) return;
        coreReady = true;
        UpdateWebViewScale();
        // The state goes first, so the page's status text and showOriginal flag are set before the
        // queued rows are rendered.
        SendOverlayState();
        // While paused the queue stays for SetPaused to replay on resume.
        if (!paused && pending.Count > 0)
        {
            var queued = pending.ToArray();
            pending.Clear();
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "messages", messages = queued }));
        }
        // Raised on every completed navigation, including while paused.
        CoreReady?.Invoke();
    }

    private void ResizeGripMouseDown(object? sender, MouseEventArgs e)
    {
        // Only a left press outside click-through mode starts a resize; the captured grip then
        // receives the moves.
        if (e.Button != MouseButtons.Left || clickThrough) return;
        resizing = true;
        // Screen coordinates are used because the grip moves as the form grows, so grip-relative
        // positions would drift.
        resizeStartScreen = Cursor.Position;
        resizeStartSize = Size;
        resizeGrip.Capture = true;
    }

    private void ResizeGripMouseMove(object? sender, MouseEventArgs e)
    {
        if (!resizing || clickThrough) return;
        var now = Cursor.Position;
        // For example, a start width of 480 and a 50 px move right gives 530. A 200 px move left
        // gives 280, which is raised to the 320 minimum.
        Width = Math.Max(MinimumSize.Width, resizeStartSize.Width + now.X - resizeStartScreen.X);
        Height = Math.Max(MinimumSize.Height, resizeStartSize.Height + now.Y - resizeStartScreen.Y);
    }

    private void ResizeGripMouseUp(object? sender, MouseEventArgs e)
    {
        // Every left-button release on the grip ends resizing and asks the owner to save the
        // layout.
        if (e.Button != MouseButtons.Left) return;
        resizing = false;
        resizeGrip.Capture = false;
        SaveLayoutRequested?.Invoke();
    }

    /// <summary>
    /// Reads the extended style, then toggles the same 0x20 bit that CreateParams adds. The flag
    /// then holds for the current handle and also for any handle created later.
    /// </summary>
    public void SetClickThrough(bool value)
    {
        clickThrough = value;
        // Without a handle only the field is set, and CreateParams applies the bit when the window
        // is created.
        if (IsHandleCreated)
        {
            var style = GetWindowLong(Handle, -20);
            if (value) style |= 0x20; else style &= ~0x20;
            SetWindowLong(Handle, -20, style);
        }
        resizeGrip.Visible = !value;
        SendOverlayState();
    }

    /// <summary>
    /// Posted only once the core exists; before that the value reaches the page through
    /// SendOverlayState on navigation completion.
    /// </summary>
    public void SetShowOriginal(bool value)
    {
        showOriginal = value;
        if (webView.CoreWebView2 != null)
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "settings", showOriginal }));
    }

    public void SetPaused(bool value)
    {
        // Repeating the current value does nothing, so no state message is sent.
        if (paused == value) return;
        paused = value;
        if (!paused && pending.Count > 0)
        {
            // The queue is cleared before replay because AddMessages puts messages back into it
            // while the page has not loaded yet.
            var queued = pending.ToArray();
            pending.Clear();
            AddMessages(queued);
        }
        SendOverlayState();
    }

    /// <summary>
    /// Clears both the host queue and, if the core exists, all four page lists. Before the core
    /// exists, only the queue is cleared.
    /// </summary>
    public void ResetSession()
    {
        pending.Clear();
        if (webView.CoreWebView2 != null) webView.CoreWebView2.PostWebMessageAsJson("{\"type\":\"reset\"}");
    }

    public void AddMessages(IEnumerable<ChatMessage> messages)
    {
        // Drops messages whose Original is null, empty or whitespace; if all of them are dropped,
        // nothing is queued or posted.
        var arr = messages.Where(x => !string.IsNullOrWhiteSpace(x.Original)).ToArray();
        if (arr.Length == 0) return;
        // While paused or before the page has loaded (it has no listener yet), messages build up
        // in pending with no size limit. The page keeps only the last 100 per category.
        if (paused || !IsCoreReady)
        {
            pending.AddRange(arr);
            return;
        }
        // The whole batch goes in one post; the page appends it to its category lists, trims each
        // to 100 and renders once.
        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "messages", messages = arr }));
    }

    /// <summary>
    /// Does nothing until the core exists. The page sets its status line from paused and
    /// clickThrough and overwrites its showOriginal flag from this message.
    /// </summary>
    private void SendOverlayState()
    {
        if (webView.CoreWebView2 == null) return;
        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "state",
            paused,
            clickThrough,
            opacity = Opacity,
            showOriginal
        }));
    }

    /// <summary>
    /// A message without a string "type" property throws, and the empty catch ignores it. "pause"
    /// toggles the current pause state rather than setting it.
    /// </summary>
    private void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var type = doc.RootElement.GetProperty("type").GetString();
            if (type == "hide") Hide();
            else if (type == "pause") SetPaused(!paused);
            else if (type == "drag") BeginNativeDrag();
        }
        catch { }
    }

    /// <summary>
    /// Releases mouse capture so the system can take the mouse. It then sends the caption
    /// mouse-down message, which starts the system's window-move loop from the cursor position.
    /// </summary>
    public void BeginNativeDrag()
    {
        if (clickThrough || IsDisposed) return;
        ReleaseCapture();
        TopMost = true;
        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
    }

    /// <summary>
    /// The checks run in order: click-through first, then the 22 px bottom-right square as a resize
    /// corner, then the top 58 client pixels as caption. In a 480x500 client, (470, 490) resizes,
    /// (100, 30) drags and (100, 200) is client area.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x84) // WM_NCHITTEST
        {
            // Returns -1 at once, without testing the grip or header regions.
            if (clickThrough) { m.Result = (IntPtr)(-1); return; }
            var p = PointToClient(Cursor.Position);
            if (p.X >= ClientSize.Width - 22 && p.Y >= ClientSize.Height - 22) { m.Result = (IntPtr)17; return; } // HTBOTTOMRIGHT resize
            if (p.Y <= 58) { m.Result = (IntPtr)HTCAPTION; return; } // whole header drags
            m.Result = (IntPtr)1; // HTCLIENT
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Applies the click-through bit whenever the handle is (re)created, matching what
    /// SetClickThrough sets on a live handle.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            if (clickThrough) cp.ExStyle |= 0x20;
            return cp;
        }
    }

    /// <summary>
    /// Page text is passed through esc before it goes into innerHTML. render redraws only the
    /// active tab's last 100 rows, and it scrolls to the bottom when the feed was within 40 px of
    /// the bottom or at the top. Header presses with the left button post "drag" back to the host.
    /// </summary>
    private const string Html = """
<!doctype html><html><head><meta charset='utf-8'><style>
*{box-sizing:border-box}
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#070910;color:#eee;font-family:'Segoe UI',Arial,sans-serif}
body{background:radial-gradient(circle at 50% 0%,rgba(45,205,255,.13),transparent 50%),linear-gradient(180deg,#0b0d14,#05060a)}
.header{height:64px;padding:11px 14px;border-bottom:1px solid #1d4a5a;background:rgba(8,18,25,.96);display:flex;align-items:center;gap:11px;cursor:move;user-select:none}
.sig{width:10px;height:10px;border-radius:50%;background:#6ee7ff;box-shadow:0 0 13px #6ee7ff;animation:pulse 1.5s infinite;flex:0 0 auto}
.title{font-size:13px;font-weight:900;letter-spacing:1.7px;color:#d8f8ff;white-space:nowrap}
.sub{font:8px Consolas;color:#7594a0;letter-spacing:1px;margin-top:3px}
.spacer{flex:1}.status{white-space:nowrap}
.panel{padding:10px 12px 9px;display:flex;flex-direction:column;height:calc(100% - 64px);min-height:0}
.tabs{display:flex;gap:6px;margin:0 0 8px;flex:0 0 auto}.tab{border:1px solid #244653;background:rgba(7,15,20,.9);color:#7f9ba4;border-radius:7px;padding:6px 11px;font:800 8px Consolas;cursor:pointer}.tab.active{border-color:#4bc8e8;color:#e6fbff;background:#10232b;box-shadow:0 0 12px rgba(75,200,232,.12)}.tab b{color:#71dfff}
.feed{flex:1;min-height:0;overflow-y:auto;overflow-x:hidden;display:flex;flex-direction:column;gap:8px;padding-right:5px;scrollbar-width:auto;scroll-behavior:auto}
.feed::-webkit-scrollbar{width:10px}.feed::-webkit-scrollbar-track{background:rgba(255,255,255,.04);border-radius:8px}.feed::-webkit-scrollbar-thumb{background:#244653;border-radius:8px;border:2px solid #071017}
.row{flex:0 0 auto;min-height:72px;padding:10px 11px;border:1px solid #17333d;border-radius:9px;background:rgba(7,15,20,.88);overflow:visible;animation:enter .25s ease-out}.row.system{opacity:.88}
.row.new{box-shadow:0 0 18px rgba(56,210,255,.12)}
.meta{display:none}
.chan,.lang{display:none}
.sender{font-size:11px;font-weight:800;color:#71dfff;margin:0 0 5px;overflow-wrap:anywhere;display:flex;align-items:center;justify-content:space-between;gap:8px}.channel{flex:0 0 auto;font:800 8px Consolas;color:#7f9ba4;border:1px solid #244653;border-radius:999px;padding:2px 6px;letter-spacing:.5px}
.orig{font-size:9px;line-height:1.4;color:#718a93;margin-top:5px;overflow-wrap:anywhere;word-break:break-word}
.arrow{color:#4bc8e8;font:10px Consolas;margin:3px 0}
.trans{font-size:14px;line-height:1.42;font-weight:700;color:#e6fbff;white-space:normal;overflow-wrap:anywhere;word-break:break-word}
.empty{height:100%;display:flex;align-items:center;justify-content:center;text-align:center;color:#58717a;font:10px Consolas;letter-spacing:.8px;padding:30px}
.hint{font:7px Consolas;color:#4f6269;margin-top:7px;letter-spacing:.3px}
.paused{color:#ffbf75!important}
.hidden{display:none!important}
@keyframes pulse{50%{opacity:.3}}@keyframes enter{from{opacity:0;transform:translateX(14px)}to{opacity:1;transform:none}}
</style></head><body>
<div class='header' id='header'>
 <div class='sig'></div>
 <div><div class='title'>🌐 UNIVERSAL CHAT TRANSLATOR</div><div class='sub' id='status'>MONITORING · READY</div></div>
 <div class='spacer'></div>
</div>
<div class='panel'><div class='tabs'><button class='tab active' id='tabChat'>CHAT <b id='chatCount'>0</b></button><button class='tab' id='tabNpc'>NPC <b id='npcCount'>0</b></button><button class='tab' id='tabEmote'>EMOTES <b id='emoteCount'>0</b></button><button class='tab' id='tabSystem'>SYSTEM <b id='systemCount'>0</b></button></div><div class='feed' id='feed'><div class='empty' id='empty'>Waiting for chat messages…</div></div><div class='hint'>DRAG HEADER · CLICK-THROUGH IN MAIN WINDOW</div></div>
<script>
const $=id=>document.getElementById(id);let showOriginal=false,activeTab='chat',chatMessages=[],npcMessages=[],emoteMessages=[],systemMessages=[];
function esc(s){return String(s??'').replace(/[&<>\"']/g,m=>({'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;',"'":'&#39;'}[m]))}
function categoryOf(m){const c=String(m?.Category??m?.category??'').trim().toUpperCase();return ['SYSTEM','NPC','CHAT','EMOTE'].includes(c)?c:''}
function isSystem(m){return categoryOf(m)==='SYSTEM'}
function activeMessages(){return activeTab==='system'?systemMessages:activeTab==='npc'?npcMessages:activeTab==='emote'?emoteMessages:chatMessages}
function render(){
 const feed=$('feed');if(!feed)return;const wasBottom=feed.scrollHeight-feed.scrollTop-feed.clientHeight<40;const arr=activeMessages();feed.innerHTML='';
 if($('chatCount'))$('chatCount').textContent=chatMessages.length;if($('npcCount'))$('npcCount').textContent=npcMessages.length;if($('emoteCount'))$('emoteCount').textContent=emoteMessages.length;if($('systemCount'))$('systemCount').textContent=systemMessages.length;
 if(!arr.length){feed.innerHTML=`<div class='empty' id='empty'>${activeTab==='system'?'No system messages.':activeTab==='npc'?'No NPC messages.':activeTab==='emote'?'No emotes.':'Waiting for chat messages…'}</div>`;return;}
 arr.slice(-100).forEach(m=>{const row=document.createElement('div');row.className='row'+(isSystem(m)?' system':'');const sender=String(m.Sender??m.sender??'').trim()||'Unknown';const original=String(m.Original??m.original??'').trim();const translation=String(m.Translation??m.translation??original).trim();if(!original&&!translation)return;const channel=String(m.ChannelName??m.channelName??m.Channel??m.channel??'').trim();row.innerHTML=`<div class='sender'><span>${esc(sender)}</span>${channel?`<span class='channel'>${esc(channel)}</span>`:''}</div>${showOriginal&&original?`<div class='orig'>${esc(original)}</div><div class='arrow'>↳</div>`:''}<div class='trans'>${esc(translation)}</div>`;feed.appendChild(row);});
 if(wasBottom||feed.scrollTop===0)feed.scrollTop=feed.scrollHeight;
}
function setTab(tab){activeTab=tab;['Chat','Npc','Emote','System'].forEach(x=>$('tab'+x)?.classList.toggle('active',tab===x.toLowerCase()));render()}
$('tabChat').addEventListener('click',()=>setTab('chat'));$('tabNpc').addEventListener('click',()=>setTab('npc'));$('tabEmote').addEventListener('click',()=>setTab('emote'));$('tabSystem').addEventListener('click',()=>setTab('system'));
$('header').addEventListener('mousedown',e=>{if(e.button===0)window.chrome?.webview?.postMessage({type:'drag'})});
window.chrome?.webview?.addEventListener('message',ev=>{
 const m=ev.data||{};
 if(m.type==='reset'){chatMessages=[];npcMessages=[];emoteMessages=[];systemMessages=[];render()}
 else if(m.type==='messages'){(m.messages||[]).forEach(x=>{const c=categoryOf(x);if(c==='SYSTEM')systemMessages.push(x);else if(c==='NPC')npcMessages.push(x);else if(c==='EMOTE')emoteMessages.push(x);else if(c==='CHAT')chatMessages.push(x)});if(chatMessages.length>100)chatMessages=chatMessages.slice(-100);if(npcMessages.length>100)npcMessages=npcMessages.slice(-100);if(emoteMessages.length>100)emoteMessages=emoteMessages.slice(-100);if(systemMessages.length>100)systemMessages=systemMessages.slice(-100);render()}
 else if(m.type==='settings'){showOriginal=!!m.showOriginal;render()}
 else if(m.type==='state'){$('status').textContent=m.paused?'PAUSED / FROZEN':(m.clickThrough?'MONITORING · CLICK-THROUGH':'MONITORING · ACTIVE');$('status').className=m.paused?'sub paused':'sub';showOriginal=!!m.showOriginal;render()}
});
</script></body></html>
""";
}
