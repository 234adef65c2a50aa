using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using global::RALSAVEL.Licensing;
using Infragistics.Win.UltraWinToolbars;
using rentelin.easyjob;
using rentelin.easyjob.Customizing.RALSAVEL.Center;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The Center in the host program: the Tools entry a login adds and the one Center window it
// opens, on the host stand-in's main window.
[TestCaseOrderer("HostTests+ByName", "Center.Tests")]
public class HostTests
{
    private const int PlainUserId = 2, RightUserId = 3;

    [Fact]
    public void Login_adds_the_Center_entry_for_managers_only()
    {
        Host.Ensure();
        Program.SetUpDatabase(PlainUserId, "Test user", false, new string[0], Host.WebAppUrl);
        Program.SetUpDatabase(RightUserId, "Test settings user", false, new[] { RalsavelAccess.ManageRight }, Host.WebAppUrl);
        mdiMain main = Host.MainWindow();

        Ui.Run(() => new CusApplication().UserLoggedIn(PlainUserId));
        Assert.False(Ui.WaitFor(() => CenterEntry(main) != null, 3));

        Ui.Run(() => new CusApplication().UserLoggedIn(RightUserId));
        Assert.True(Ui.WaitFor(() => CenterEntry(main) != null, 10));
    }

    // A login before the host has built its menu: the entry goes into the Tools popup once it is there.
    [Fact]
    public void Login_before_the_menu_is_built_adds_the_entry_later()
    {
        mdiMain main = Host.MainWindow();
        var built = typeof(mdiMain).GetProperty("tmMainMenu");
        var late = new UltraToolbarsManager();
        var original = built.GetValue(main);
        built.SetValue(main, late);
        try
        {
            Ui.Run(() => new CusApplication().UserLoggedIn(Host.ManagerId));
            Thread.Sleep(1000);
            var tools = new PopupMenuTool("Tools");
            tools.SharedProps.Caption = "&Tools";
            Ui.Run(() => late.Tools.Add(tools));
            Assert.True(Ui.WaitFor(() => tools.Tools.Exists("RALSAVEL_CENTER_MENU"), 10));
        }
        finally { built.SetValue(main, original); }
    }

    [Fact]
    public void MenuClick_opens_one_Center_window()
    {
        mdiMain main = Host.MainWindow();
        Ui.Run(() => new CusApplication().UserLoggedIn(Host.ManagerId));
        Assert.True(Ui.WaitFor(() => CenterEntry(main) != null, 10));

        Ui.Run(() => CenterEntry(main).PerformClick());
        Assert.True(Ui.WaitFor(() => Centers(main).Length == 1, 10));
        Form center = Ui.Run(() => Centers(main)[0]);
        Ui.Run(() => { center.WindowState = FormWindowState.Minimized; });

        // The second click brings the same window back instead of opening another.
        Ui.Run(() => CenterEntry(main).PerformClick());
        Assert.True(Ui.WaitFor(() => center.WindowState == FormWindowState.Normal, 10));
        Assert.Single(Ui.Run(() => Centers(main)));
        Ui.Run(() => center.Close());
    }

    // The entry under Tools in the host window's menu bar, or null.
    private static ToolStripItem CenterEntry(mdiMain main)
    {
        var tools = main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "&Tools");
        return tools.DropDownItems.OfType<ToolStripItem>().FirstOrDefault(i => i.Text == RalsavelBrand.Apply("RALSAVEL Center"));
    }

    private static Form[] Centers(mdiMain main)
    {
        return main.MdiChildren.Where(f => f is RalsavelCenterForm).ToArray();
    }

    // The tests run in name order, so the plain user logs in before any manager has added the entry.
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name);
        }
    }
}
