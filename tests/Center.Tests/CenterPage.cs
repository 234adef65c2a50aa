using System;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using rentelin.easyjob.Customizing.RALSAVEL.Center;
using Xunit;

// The Center window for the test's manager with its page loaded, driven as a user drives it:
// its controls clicked and its text read through the WebView2 stand-in's ExecuteScriptAsync.
internal sealed class CenterPage : IDisposable
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public readonly RalsavelCenterForm Form;
    public readonly CoreWebView2 Core;

    public CenterPage()
    {
        Host.Ensure();
        Form = Ui.Run(() =>
        {
            var f = new RalsavelCenterForm(Host.ManagerId, true);
            f.Show();
            return f;
        });
        try
        {
            CoreWebView2 core = null;
            Assert.True(Ui.WaitFor(() => (core = Form.Controls.OfType<WebView2>().Select(v => v.CoreWebView2).FirstOrDefault()) != null, 60));
            Core = core;
            // The page's first requests (init, then updates) are answered once it shows both.
            Assert.True(WaitForScript("document.getElementById('user').textContent + (document.querySelector('#updates tr') ? '' : '...')", "\"Test manager\""));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public string Script(string script)
    {
        return Ui.Run(() => Core.ExecuteScriptAsync(script)).Result;
    }

    public bool WaitForScript(string script, string json)
    {
        for (var i = 0; i < 300; i++)
        {
            if (Script(script) == json) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public string Text(string selector)
    {
        return Json.Deserialize<string>(Script(Find(selector) + ".textContent"));
    }

    // The rows of a table, each as its cells' text joined by '|'.
    public string[] Rows(string selector)
    {
        return Json.Deserialize<string[]>(Script("[...document.querySelectorAll(" + Json.Serialize(selector + " tr") + ")].map(r => [...r.cells].map(c => c.textContent).join('|'))"));
    }

    // Types into a field: its value, then the input event a keystroke raises.
    public void Type(string selector, string text)
    {
        Script(Find(selector) + ".value = " + Json.Serialize(text) + "; " + Find(selector) + ".dispatchEvent(new Event('input'))");
    }

    // Clicks a control after clearing the message line, so Message() reads what the click shows.
    public void Click(string selector)
    {
        Script("document.getElementById('msg').textContent = ''; " + Find(selector) + ".click()");
    }

    // The next message the page shows; one ending in "..." tells of work still going on.
    public string Message()
    {
        string msg = null;
        for (var i = 0; i < 300 && ((msg = Text("#msg")) == "" || msg.EndsWith("...")); i++) Thread.Sleep(100);
        return msg;
    }

    public bool IsError
    {
        get { return Script("document.getElementById('msg').className") == "\"err\""; }
    }

    public void Dispose()
    {
        Ui.Run(() => Form.Dispose());
    }

    private static string Find(string selector)
    {
        return "document.querySelector(" + Json.Serialize(selector) + ")";
    }
}
