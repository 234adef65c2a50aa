// Stands in for Microsoft.Web.WebView2.Core (the Edge WebView2 runtime can't run here). The
// environment is Debian's chromium; CoreWebView2 drives its page over the DevTools protocol: a
// mapped folder is served through request interception (Fetch), window.chrome.webview comes from
// a script added to every new document, its postMessage is a Runtime binding, and posts to the
// page are 'message' events dispatched there by Runtime.evaluate.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// This stub's options class has no members, and CreateAsync never reads the options it is
    /// given; the real class carries settings such as AdditionalBrowserArguments and Language.
    /// </summary>
    public sealed class CoreWebView2EnvironmentOptions
    {
    }

    public sealed class CoreWebView2Environment
    {
        internal string Browser;
        internal string UserDataFolder;

        public string BrowserVersionString { get; private set; }

        // The browser is <folder>/chromium: the folder given, or, as with the real runtime, the one
        // in WEBVIEW2_BROWSER_EXECUTABLE_FOLDER; with neither, the installed one in /usr/bin.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            var folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? browserExecutableFolder ?? "/usr/bin";
            var exe = Path.Combine(folder, "chromium");
            return Task.Run(() =>
            {
                if (!File.Exists(exe)) throw new FileNotFoundException("No WebView2 runtime: chromium is not installed (" + exe + " is missing).", exe);
                var start = new ProcessStartInfo(exe, "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                string said;
                using (var p = Process.Start(start))
                {
                    said = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
                var version = Regex.Match(said, @"\d+(\.\d+)+");
                if (!version.Success) throw new InvalidOperationException(exe + " --version answered: " + said);
                return new CoreWebView2Environment
                {
                    Browser = exe,
                    UserDataFolder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"),
                    BrowserVersionString = version.Value
                };
            });
        }
    }

    public enum CoreWebView2HostResourceAccessKind
    {
        /// <summary>
        /// Only Allow is defined here, unlike the real enum, which also has Deny and DenyCors;
        /// SetVirtualHostNameToFolderMapping ignores the kind it is given, so every mapped folder
        /// is served the same way.
        /// </summary>
        Allow = 1
    }

    // The page script honours what a page can: context menu, zoom (Ctrl+wheel and keys), developer
    // tools keys. Chromium's link bubble has no switch, so IsStatusBarEnabled is only kept.
    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        /// <summary>
        /// This is the only member of this stub's args; the real args also offer Source and
        /// TryGetWebMessageAsString.
        /// </summary>
        public string WebMessageAsJson { get; private set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Only Handled exists here, where the real args also carry Uri and NewWindow and offer a
        /// deferral; here the popup window is opened first and closed afterwards when Handled is
        /// set, whereas the real runtime never opens it.
        /// </summary>
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private const string Binding = "__webview2Post";
        private readonly Control _view;
        private readonly Cdp _cdp;
        private readonly string _target;
        private readonly string _session;
        private readonly ConcurrentDictionary<string, string> _folders = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _script;

        private CoreWebView2(Control view, Cdp cdp, string target, string session)
        {
            _view = view;
            _cdp = cdp;
            _target = target;
            _session = session;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        // Both are raised on the thread of the control.
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal static async Task<CoreWebView2> AttachAsync(Control view, Cdp cdp, string target)
        {
            var attached = await cdp.Send("Target.attachToTarget", new { targetId = target, flatten = true }).ConfigureAwait(false);
            var core = new CoreWebView2(view, cdp, target, Cdp.Text(attached, "sessionId"));
            cdp.Event += core.OnEvent;
            await core.Send("Page.enable", null).ConfigureAwait(false);
            await core.Send("Runtime.enable", null).ConfigureAwait(false);
            await core.Send("Runtime.addBinding", new { name = Binding }).ConfigureAwait(false);
            await cdp.Send("Target.setDiscoverTargets", new { discover = true }).ConfigureAwait(false);
            return core;
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _folders[hostName] = folderPath;
            Send("Fetch.enable", new { patterns = _folders.Keys.Select(h => new { urlPattern = "https://" + h + "/*" }).ToArray() });
        }

        // The page script (chrome.webview and the settings) is put in place for the documents
        // from this navigation on.
        public void Navigate(string uri)
        {
            if (_script != null) Send("Page.removeScriptToEvaluateOnNewDocument", new { identifier = _script });
            Send("Page.addScriptToEvaluateOnNewDocument", new { source = PageScript() })
                .ContinueWith(t => _script = Cdp.Text(t.Result, "identifier"), TaskContinuationOptions.OnlyOnRanToCompletion);
            Send("Page.navigate", new { url = uri });
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Send("Runtime.evaluate", new { expression = "window.chrome && chrome.webview && chrome.webview.dispatchEvent(new MessageEvent('message', { data: " + webMessageAsJson + " }))" });
        }

        // The script's result as JSON; "null" for undefined, and (as the real one) when it throws.
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var done = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true, userGesture = true }).ConfigureAwait(false);
            object value;
            if (done.ContainsKey("exceptionDetails") || !Cdp.Part(done, "result").TryGetValue("value", out value)) return "null";
            return _cdp.Json.Serialize(value);
        }

        private Task<Dictionary<string, object>> Send(string method, object args)
        {
            return _cdp.Send(method, args, _session);
        }

        private string PageScript()
        {
            Func<bool, string> js = b => b ? "true" : "false";
            return "(function () {"
                + " var w = new EventTarget(); w.postMessage = function (m) { window." + Binding + "(JSON.stringify(m)); };"
                + " window.chrome = window.chrome || {}; window.chrome.webview = w;"
                + " var menus = " + js(Settings.AreDefaultContextMenusEnabled) + ", zoom = " + js(Settings.IsZoomControlEnabled) + ", tools = " + js(Settings.AreDevToolsEnabled) + ";"
                + " if (!menus) addEventListener('contextmenu', function (e) { e.preventDefault(); }, true);"
                + " if (!zoom) addEventListener('wheel', function (e) { if (e.ctrlKey) e.preventDefault(); }, { capture: true, passive: false });"
                + " addEventListener('keydown', function (e) { var k = e.key.toUpperCase();"
                + " if (!zoom && e.ctrlKey && k.length == 1 && '+-=0'.indexOf(k) >= 0 || !tools && (k == 'F12' || e.ctrlKey && e.shiftKey && k.length == 1 && 'IJC'.indexOf(k) >= 0)) e.preventDefault(); }, true);"
                + " })();";
        }

        private void OnEvent(string method, Dictionary<string, object> args, string session)
        {
            if (method == "Fetch.requestPaused" && session == _session) Serve(args);
            else if (method == "Runtime.bindingCalled" && session == _session && Cdp.Text(args, "name") == Binding)
            {
                var message = new CoreWebView2WebMessageReceivedEventArgs(Cdp.Text(args, "payload"));
                OnUi(() => { var handler = WebMessageReceived; if (handler != null) handler(this, message); });
            }
            else if (method == "Target.targetCreated" && session == null)
            {
                // A popup of this page (window.open, a link with a target): closed when handled.
                var info = Cdp.Part(args, "targetInfo");
                if (Cdp.Text(info, "type") != "page" || Cdp.Text(info, "openerId") != _target) return;
                OnUi(() =>
                {
                    var request = new CoreWebView2NewWindowRequestedEventArgs();
                    var handler = NewWindowRequested;
                    if (handler != null) handler(this, request);
                    if (request.Handled) _cdp.Send("Target.closeTarget", new { targetId = Cdp.Text(info, "targetId") });
                });
            }
        }

        private void OnUi(Action action)
        {
            try { if (!_view.IsDisposed) _view.BeginInvoke(action); }
            catch (Exception) { }
        }

        // A request to a mapped host is answered from its folder: the file, or 404.
        private void Serve(Dictionary<string, object> paused)
        {
            var url = new Uri(Cdp.Text(Cdp.Part(paused, "request"), "url"));
            var id = Cdp.Text(paused, "requestId");
            string folder;
            var file = _folders.TryGetValue(url.Host, out folder) ? Path.Combine(folder, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/')) : null;
            if (file == null || !File.Exists(file))
            {
                Send("Fetch.fulfillRequest", new { requestId = id, responseCode = 404 });
                return;
            }
            var headers = new[] { new { name = "Content-Type", value = ContentType(file) } };
            Send("Fetch.fulfillRequest", new { requestId = id, responseCode = 200, responseHeaders = headers, body = Convert.ToBase64String(File.ReadAllBytes(file)) });
        }

        private static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }
    }
}
