/*
 * Each test opens a CenterPage, which the using block disposes, and drives it as a user would:
 * clicks, typed values and scripts run in the page. The results are checked against the status
 * message, the error flag and element texts. Where a job has effects outside the page, the test
 * reads those too: the stored licence key, Workspace's stored settings, the update request table,
 * the clipboard and the log file. Dialogs the page opens are found through Application.OpenForms
 * and worked on the UI thread with Ui.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using global::RALSAVEL.Licensing;
using rentelin.easyjob.Customizing.RALSAVEL.Center;
using rentelin.easyjob.Customizing.RALSAVEL.Workspace;
using rentelin.Framework.Data;
using Xunit;

// The Center page's jobs, each started from the page the Center window loads, as a
// user starts it, and read back from what the page then shows.
public class PageTests
{
    /// <summary>
    /// Workspace's settings button in the plugin list; clicking it opens the web settings panel.
    /// </summary>
    private const string WorkspaceSettings = "button[data-act=\"settings\"][data-id=\"Workspace\"]";
    /// <summary>
    /// Read from the loaded Workspace assembly, so the list row and the live version are compared
    /// with the build under test.
    /// </summary>
    private static readonly string WorkspaceVersion = PluginCatalog.FileVersion(typeof(RalsavelPluginInfo).Assembly);
    // A folder that exists, as Workspace's settings need one.
    private static readonly string Folder = Path.GetTempPath();

    [Fact]
    public void Overview_lists_Workspace_and_Refresh_redraws_it()
    {
        using (var page = new CenterPage())
        {
            var row = "Workspace|Resources & staffing|" + WorkspaceVersion + "|";
            Assert.Contains(page.Rows("#plugins"), r => r.StartsWith(row));
            // The list is emptied first, so rows seen afterwards can only come from Refresh.
            page.Script("document.getElementById('plugins').innerHTML = ''");
            page.Click("#btnRefresh");
            Assert.Equal("Refreshed.", page.Message());
            Assert.Contains(page.Rows("#plugins"), r => r.StartsWith(row));
        }
    }

    [Fact]
    public void A_pasted_garbage_key_is_checked_to_the_forms_problem()
    {
        using (var page = new CenterPage())
        {
            // Clipboard access goes through the UI thread, which is STA. The text has the key's
            // prefix but contains a '*', which the check reports as a foreign character.
            Ui.Run(() => Clipboard.SetText("RALSAVEL1.not*a.key"));
            page.Click("#btnPaste");
            Assert.Equal("Pasted from the clipboard.", page.Message());
            page.Click("#btnInspect");
            Assert.Equal("The license key contains characters that don't belong in it.", page.Message());
            Assert.True(page.IsError);
            // Script returns its result as JSON text, so a true boolean comes back as the string
            // true. A hidden Save button means the page itself won't offer saving.
            Assert.Equal("true", page.Script("document.getElementById('btnSave').classList.contains('hidden')"));
        }
    }

    [Fact]
    public void A_garbage_key_saved_anyway_is_refused_and_not_stored()
    {
        using (var page = new CenterPage())
        {
            // Read before the attempt, so the end can show that the stored key is unchanged.
            var stored = RalsavelLicense.ReadCurrentKey();
            page.Type("#keyText", "not a key");
            // The page hides Save for such a key; the form refuses it all the same.
            page.Click("#btnSave");
            Assert.Equal("This key can't be used here, so it was not saved. The license key must look like RALSAVEL1.xxx.yyy.", page.Message());
            Assert.True(page.IsError);
            Assert.Equal(stored, RalsavelLicense.ReadCurrentKey());
        }
    }

    [Fact]
    public void Check_online_shows_the_servers_refusal_and_the_last_check()
    {
        using (var page = new CenterPage())
        {
            page.Click("#btnCheckOnline");
            Assert.Contains("refuses every request", page.Message());
            // The server's refusal is reported as information, not as an error, and the licence
            // panel records today's date as the last check.
            Assert.False(page.IsError);
            Assert.Contains("Last online check" + DateTime.Now.ToString("yyyy-MM-dd"), page.Text("#license"));
        }
    }

    [Fact]
    public void The_modules_own_panel_saves_and_undoes_changes()
    {
        using (var page = new CenterPage())
        {
            var minutes = OtherMinutes();
            var dialog = OpenPanel(page);
            try
            {
                Ui.Run(() =>
                {
                    // Find takes the first TextBox and the first NumericUpDown in the dialog's
                    // control tree; the test treats them as the folder and the interval.
                    Find<TextBox>(dialog).Text = Folder;
                    Find<NumericUpDown>(dialog).Value = minutes;
                    Find<Button>(dialog, "Save").PerformClick();
                });
                // Stored reads back through the module itself, so this shows what Workspace will
                // use, not what the dialog holds.
                Assert.Equal(minutes, Stored()["SyncMinutes"]);
                Assert.Equal(Folder, Stored()["Folder"]);

                Ui.Run(() =>
                {
                    Find<TextBox>(dialog).Text = "changed";
                    Find<Button>(dialog, "Undo changes").PerformClick();
                });
                Assert.Equal(Folder, Ui.Run(() => Find<TextBox>(dialog).Text));
            }
            finally
            {
                // Closed in finally so that a failed assertion leaves no SettingsDialog open for
                // OpenPanel's FirstOrDefault to find in a later test.
                Ui.Run(() => dialog.Close());
            }
            // Opened again, it shows the stored values.
            dialog = OpenPanel(page);
            Assert.Equal(minutes, (int) Ui.Run(() => Find<NumericUpDown>(dialog).Value));
            Ui.Run(() => dialog.Close());
        }
    }

    // The page sends openSettings for modules without web settings; Workspace has both.
    private static SettingsDialog OpenPanel(CenterPage page)
    {
        // Posting the message from script reaches the form directly, without going through the
        // page's Workspace button.
        page.Script("chrome.webview.postMessage({type: 'openSettings', id: 'Workspace'})");
        SettingsDialog dialog = null;
        // The lambda assigns the found dialog while it polls, so the dialog is set when WaitFor
        // returns true.
        Assert.True(Ui.WaitFor(() => (dialog = Application.OpenForms.OfType<SettingsDialog>().FirstOrDefault()) != null, 10));
        return dialog;
    }

    [Fact]
    public void Web_settings_are_saved_read_back_and_checked()
    {
        using (var page = new CenterPage())
        {
            var minutes = OtherMinutes().ToString();
            page.Click(WorkspaceSettings);
            Assert.Equal("Settings of Workspace loaded.", page.Message());
            page.Type("input[data-key=\"Folder\"]", "");
            page.Click("#btnSettingsSave");
            Assert.Equal("The workspace folder is missing.", page.Message());
            Assert.True(page.IsError);

            page.Type("input[data-key=\"Folder\"]", Folder);
            page.Type("input[data-key=\"SyncMinutes\"]", minutes);
            page.Click("#btnSettingsSave");
            Assert.Equal("Settings of Workspace saved.", page.Message());
            page.Click("#btnSettingsClose");
            page.Click(WorkspaceSettings);
            Assert.Equal("Settings of Workspace loaded.", page.Message());
            // Script returns JSON text, so the input's string value comes back in quotes, for
            // example 37 as "37".
            Assert.Equal("\"" + minutes + "\"", page.Script("document.querySelector('input[data-key=\"SyncMinutes\"]').value"));

            page.Click("button[data-action=\"check\"]");
            Assert.Equal("Check settings: {\"message\":\"The settings are complete.\"}", page.Message());
        }
    }

    [Fact]
    public void Check_now_queues_a_check_for_the_Updater()
    {
        using (var page = new CenterPage())
        {
            page.Click("#btnCheckNow");
            Assert.Equal("Update check requested from the Updater.", page.Message());
            // Only the newest request counts, and it must be pending, ask for a check and name the
            // logged-in manager from Host's setup.
            Assert.Equal("check", DataService.ExecuteScalar("SELECT Action FROM dbo.cuspemuUpdateRequest"
                + " WHERE Status = 'pending' AND RequestedBy = 'Test manager' AND IdRequest = (SELECT MAX(IdRequest) FROM dbo.cuspemuUpdateRequest)"));
        }
    }

    [Fact]
    public void Live_versions_show_the_installed_Workspace()
    {
        using (var page = new CenterPage())
        {
            page.Click("#btnPing");
            Assert.Equal("Live in the WebApi: Workspace " + WorkspaceVersion, page.Message());
            Assert.Equal(WorkspaceVersion, page.Text("[data-live=\"Workspace\"]"));
        }
    }

    [Fact]
    public void Whats_new_shows_its_dialog()
    {
        using (var page = new CenterPage())
        {
            page.Click("#btnWhatsNew");
            Form dialog = null;
            Assert.True(Ui.WaitFor(() => (dialog = Application.OpenForms.OfType<WhatsNewDialog>().FirstOrDefault()) != null, 10));
            Ui.Run(() => dialog.Close());
            Assert.Equal("What's new was shown.", page.Message());
        }
    }

    [Fact]
    public void Support_data_is_copied_and_errors_are_shown_or_logged()
    {
        using (var page = new CenterPage())
        {
            page.Click("#btnCopy");
            Assert.Equal("Support data copied.", page.Message());
            // The clipboard gets exactly the text that the support panel shows.
            Assert.Equal(page.Text("#support"), Ui.Run(() => Clipboard.GetText()));
            // Explorer is Windows only: here Open logs ends in its error, which the page shows.
            page.Click("#btnOpenLogs");
            Assert.Equal("Cannot find the specified file", page.Message());
            Assert.True(page.IsError);

            var mark = Guid.NewGuid().ToString();
            // setTimeout lets the error escape the Script call as an uncaught page error; the GUID
            // makes its log line unique to this run.
            page.Script("setTimeout(() => { throw new Error('" + mark + "'); })");
            // Read on the UI thread, which writes the log, so the reading never locks out a write.
            Assert.True(Ui.WaitFor(() => File.ReadAllText(Shared.LogPath()).Contains("page: Uncaught Error: " + mark), 10));
        }
    }

    // Workspace's stored settings, as the module reads them.
    private static Dictionary<string, object> Stored()
    {
        // GetSettingsValues returns JSON; JavaScriptSerializer turns it into names and boxed
        // values, with ints for whole numbers.
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new RalsavelPluginInfo().GetSettingsValues());
    }

    // A sync interval other than the stored one, so a save shows.
    private static int OtherMinutes()
    {
        // For a non-negative stored value the result lies between 1 and 100 and never equals that
        // value: 30 gives 31, and 100 gives 1.
        return (int) Stored()["SyncMinutes"] % 100 + 1;
    }

    private static T Find<T>(Control parent, string text = null) where T : Control
    {
        // Direct children are searched first, then each child's subtree in order. A null text
        // matches any control, and null comes back when nothing matches.
        return parent.Controls.OfType<T>().FirstOrDefault(c => text == null || c.Text == text)
            ?? parent.Controls.Cast<Control>().Select(c => Find<T>(c, text)).FirstOrDefault(c => c != null);
    }
}
