// Stand-in for the WebView2 browser control, used off Windows where the browser runtime does not
// exist. It renders nothing and plays the page's part through the process's standard streams:
// each message the program posts to a page is written as one JSON line to standard output, and
// each line read from standard input is raised as a message from the page, on every live view.
// Only the members that the program calls are here.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync() => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public sealed class CoreWebView2
    {
        private static readonly List<CoreWebView2> live = new();
        private static readonly object outputLock = new();
        private static Thread? reader;
        private readonly Control owner;

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
            lock (live)
            {
                live.Add(this);
                // One reader serves every view: the two pages' message types don't overlap.
                if (reader is null)
                {
                    reader = new Thread(ReadPageMessages) { IsBackground = true, Name = "WebView2 stand-in input" };
                    reader.Start();
                }
            }
            owner.Disposed += (_, _) => { lock (live) live.Remove(this); };
        }

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        // Like the real control, navigation finishes later, on the UI thread.
        public void NavigateToString(string htmlContent) =>
            owner.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (outputLock)
            {
                Console.Out.WriteLine(webMessageAsJson);
                Console.Out.Flush();
            }
        }

        private static void ReadPageMessages()
        {
            string? line;
            while ((line = Console.In.ReadLine()) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                CoreWebView2[] views;
                lock (live) views = live.ToArray();
                foreach (var view in views)
                {
                    if (!view.owner.IsHandleCreated || view.owner.IsDisposed) continue;
                    var json = line;
                    try { view.owner.BeginInvoke(new Action(() => view.WebMessageReceived?.Invoke(view, new CoreWebView2WebMessageReceivedEventArgs(json)))); }
                    catch (InvalidOperationException) { }
                }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public double ZoomFactor { get; set; } = 1.0;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
