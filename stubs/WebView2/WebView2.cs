// Stands in for Microsoft.Web.WebView2.WinForms.WebView2 (the Edge WebView2 runtime can't run
// here). The control shows its page in a window of Debian's chromium, driven over the DevTools
// protocol, and keeps that window (not reparented) over its own place on the screen. As with the
// real runtime, one browser serves a user-data folder: a running one gets a new window, else
// chromium is started. Disposing the control closes its window; chromium ends with its last one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Process _browser;
        private Cdp _cdp;
        private string _target;
        private int _window;

        // Null until EnsureCoreWebView2Async has finished.
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            // A control closed meanwhile starts no browser.
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
            var dir = Path.GetFullPath(environment.UserDataFolder);
            Directory.CreateDirectory(dir);
            try
            {
                _cdp = await Join(dir);
                if (_cdp != null) _target = Cdp.Text(await _cdp.Send("Target.createTarget", new { url = "about:blank", newWindow = true }), "targetId");
                else
                {
                    _cdp = await Cdp.ConnectAsync(await StartBrowser(environment.Browser, dir));
                    _target = await PageTarget();
                }
                _window = Convert.ToInt32((await _cdp.Send("Browser.getWindowForTarget", new { targetId = _target }))["windowId"]);
                CoreWebView2 = await CoreWebView2.AttachAsync(this, _cdp, _target);
            }
            catch (Exception)
            {
                Close();
                throw;
            }
            for (Control c = this; c != null; c = c.Parent)
            {
                c.Move += Place;
                c.Resize += Place;
            }
            Place(this, EventArgs.Empty);
        }

        // The browser already running on the folder, or null. Chromium writes its DevTools address
        // into DevToolsActivePort there (port, then path).
        private static async Task<Cdp> Join(string dir)
        {
            try
            {
                var lines = File.ReadAllLines(Path.Combine(dir, "DevToolsActivePort"));
                return await Cdp.ConnectAsync("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim());
            }
            catch (Exception) { return null; }
        }

        // Starts chromium with an app window over the control and hands back its DevTools address.
        private async Task<string> StartBrowser(string exe, string dir)
        {
            var place = RectangleToScreen(ClientRectangle);
            var portFile = Path.Combine(dir, "DevToolsActivePort");
            File.Delete(portFile);
            var args = "--remote-debugging-port=0 --user-data-dir=\"" + dir + "\" --disable-gpu --disable-background-networking"
                + " --disable-component-update --disable-sync --no-first-run --no-default-browser-check --disable-quic --password-store=basic"
                + " --window-position=" + place.X + "," + place.Y + " --window-size=" + Math.Max(place.Width, 100) + "," + Math.Max(place.Height, 100)
                + (Environment.UserName == "root" ? " --no-sandbox" : "") + " --test-type --app=data:,";
            var start = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            var said = new StringBuilder();
            _browser = Process.Start(start);
            // Chromium's output is read, so it never blocks on it; until it is up it is kept for the error.
            DataReceivedEventHandler keep = (s, e) => { lock (said) if (_cdp == null && e.Data != null) said.AppendLine(e.Data); };
            _browser.OutputDataReceived += keep;
            _browser.ErrorDataReceived += keep;
            _browser.BeginOutputReadLine();
            _browser.BeginErrorReadLine();
            for (var waited = 0; waited < 30000 && !_browser.HasExited; waited += 100)
            {
                string[] lines = null;
                try { if (File.Exists(portFile)) lines = File.ReadAllLines(portFile); }
                catch (IOException) { }
                if (lines != null && lines.Length >= 2) return "ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim();
                await Task.Delay(100);
            }
            string output;
            lock (said) output = said.ToString();
            throw new InvalidOperationException("chromium did not start its DevTools port. It said:\n" + output);
        }

        // The page of chromium's app window.
        private async Task<string> PageTarget()
        {
            for (var tries = 0; tries < 100; tries++)
            {
                var targets = await _cdp.Send("Target.getTargets");
                foreach (Dictionary<string, object> target in (IEnumerable) targets["targetInfos"])
                    if ((string) target["type"] == "page") return (string) target["targetId"];
                await Task.Delay(100);
            }
            throw new InvalidOperationException("chromium opened no page.");
        }

        // The window goes over the control's screen area.
        private void Place(object sender, EventArgs e)
        {
            if (CoreWebView2 == null || IsDisposed) return;
            var r = RectangleToScreen(ClientRectangle);
            _cdp.Send("Browser.setWindowBounds", new { windowId = _window, bounds = new { left = r.X, top = r.Y, width = Math.Max(r.Width, 100), height = Math.Max(r.Height, 100) } });
        }

        // Closes the window; a chromium this control started is killed when that fails.
        private void Close()
        {
            var closed = false;
            try { closed = _target != null && _cdp.Send("Target.closeTarget", new { targetId = _target }).Wait(3000); }
            catch (Exception) { }
            try { if (!closed && _browser != null && !_browser.HasExited) _browser.Kill(); }
            catch (Exception) { }
            if (_cdp != null) _cdp.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }
}
