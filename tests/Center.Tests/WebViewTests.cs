using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

// The Center window's page: the form starts it in its WebView2, and a request the page
// sends reaches the form, whose reply comes back to the page.
public class WebViewTests
{
    [Fact]
    public void Page_request_gets_the_forms_reply()
    {
        using (var page = new CenterPage())
        {
            // The page's own first request has been answered: it shows the user.
            Assert.Equal("Test manager", page.Text("#user"));

            page.Script("window.got = []; chrome.webview.addEventListener('message', e => { if (e.data.reqId === 9001) got.push(e.data); });"
                + " chrome.webview.postMessage({type: 'init', reqId: 9001});");
            Assert.True(page.WaitForScript("got.length", "1"));
            var reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(page.Script("got[0]"));
            Assert.Equal("init", reply["type"]);
            var data = (Dictionary<string, object>) reply["data"];
            Assert.Equal(Host.CustomerCode, ((Dictionary<string, object>) data["activation"])["customerCode"]);
            Assert.Equal(Host.ManagerId, ((Dictionary<string, object>) data["user"])["id"]);
        }
    }
}
