using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using rentelin.easyjob.Customizing.RALSAVEL.Center;
using Xunit;

// The Center window's page (C2, C3): the form starts it in its WebView2, and a request the page
// sends reaches the form, whose reply comes back to the page.
public class WebViewTests
{
    [Fact]
    public void Page_request_gets_the_forms_reply()
    {
        Host.Ensure();
        var form = Ui.Run(() =>
        {
            var f = new RalsavelCenterForm(Host.ManagerId, true);
            f.Show();
            return f;
        });
        try
        {
            CoreWebView2 core = null;
            Assert.True(Ui.WaitFor(() => (core = form.Controls.OfType<WebView2>().Select(v => v.CoreWebView2).FirstOrDefault()) != null, 60));
            // The page's own first request has been answered once it shows the user.
            Assert.True(WaitForScript(core, "document.getElementById('user').textContent", "\"Test manager\""));

            Script(core, "window.got = []; chrome.webview.addEventListener('message', e => { if (e.data.reqId === 9001) got.push(e.data); });"
                + " chrome.webview.postMessage({type: 'init', reqId: 9001});");
            Assert.True(WaitForScript(core, "got.length", "1"));
            var reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Script(core, "got[0]"));
            Assert.Equal("init", reply["type"]);
            var data = (Dictionary<string, object>) reply["data"];
            Assert.Equal(Host.CustomerCode, ((Dictionary<string, object>) data["activation"])["customerCode"]);
            Assert.Equal(Host.ManagerId, ((Dictionary<string, object>) data["user"])["id"]);
        }
        finally
        {
            Ui.Run(() => form.Dispose());
        }
    }

    private static string Script(CoreWebView2 core, string script)
    {
        return Ui.Run(() => core.ExecuteScriptAsync(script)).Result;
    }

    private static bool WaitForScript(CoreWebView2 core, string script, string json)
    {
        for (var i = 0; i < 300; i++)
        {
            if (Script(core, script) == json) return true;
            System.Threading.Thread.Sleep(100);
        }
        return false;
    }
}
