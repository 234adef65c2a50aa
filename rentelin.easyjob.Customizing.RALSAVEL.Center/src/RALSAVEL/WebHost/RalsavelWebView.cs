using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RALSAVEL.WebHost
{
    // Starts the WebView2 that shows an add-on's page inside one of its forms.
    internal static class RalsavelWebView
    {
        // View and Env when the WebView2 runs; otherwise only Error.
        internal sealed class Started
        {
            public WebView2 View;
            public CoreWebView2Environment Env;
            public string Error;
        }

        // A WebView2 docked to fill `form`, its browser data kept in `userDataFolder`, ready when
        // the task ends. A failure is logged through `log`; the view is then taken off the form.
        public static async Task<Started> StartAsync(Form form, string userDataFolder, Action<string> log)
        {
            WebView2 view = null;
            try
            {
                Directory.CreateDirectory(userDataFolder);
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                view = new WebView2 { Dock = DockStyle.Fill };
                form.Controls.Add(view);
                await view.EnsureCoreWebView2Async(env);
                return new Started { View = view, Env = env };
            }
            catch (Exception ex)
            {
                if (log != null) log("WebView2 could not start: " + ex);
                if (view != null)
                {
                    form.Controls.Remove(view);
                    view.Dispose();
                }
                return new Started { Error = ex.Message };
            }
        }

        // What the form shows in place of its page when the WebView2 could not start.
        public static string FailureText(string product, string error, string logPath)
        {
            return product + " could not start its browser view (WebView2).\n\n" + error + "\n\nDetails are in " + logPath;
        }
    }
}
