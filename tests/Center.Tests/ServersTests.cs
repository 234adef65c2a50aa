/*
 * The constructor runs Host.Ensure before each test, which points the database and the licence and
 * update URLs at the running servers. The tests then call the licence check and the WebApi ping
 * directly, without any page.
 */
using System.Collections.Generic;
using global::RALSAVEL.Licensing;
using rentelin.easyjob.Customizing.RALSAVEL.Center;
using Xunit;

// The Center against the server stand-in: the vendor's licence server refuses, the host's
// WebApi Ping reports the installed module's version.
public class ServersTests
{
    public ServersTests()
    {
        Host.Ensure();
    }

    [Fact]
    public void CheckOnline_reaches_the_server_and_keeps_the_key_it_refuses()
    {
        // A key the refused check could replace; the last assertion shows that it stays.
        RalsavelLicense.SaveKey("RALSAVEL1.kept.key", "test");
        var outcome = RalsavelLicense.CheckOnline(Host.CustomerCode, Host.ZipCode, "tests", "tests");
        Assert.True(outcome.Reached);
        Assert.False(outcome.Updated);
        Assert.Contains("refuses", outcome.Message);
        Assert.Equal("RALSAVEL1.kept.key", RalsavelLicense.ReadCurrentKey());
    }

    [Fact]
    public void PingWebApi_reports_the_installed_Workspace_only()
    {
        var live = UpdatesModule.PingWebApi(new List<string> { "Workspace", "Receipt" });
        // Receipt is asked for too; the single answer shows that only installed modules are
        // reported.
        var workspace = (Dictionary<string, object>) Assert.Single(live).Value;
        Assert.Equal(PluginCatalog.FileVersion(typeof(rentelin.easyjob.Customizing.RALSAVEL.Workspace.RalsavelPluginInfo).Assembly), workspace["running"]);
    }
}
