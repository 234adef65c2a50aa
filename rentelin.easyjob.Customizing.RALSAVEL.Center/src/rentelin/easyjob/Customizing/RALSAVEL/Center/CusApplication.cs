/*
 * Plug-in entry that the host drives through ApplicationEvents: Start only logs the version, and
 * UserLoggedIn does the real work. At login it stores the user id, sets the brand once, starts the
 * daily licence check and schedules the What's new popup. For users with the manage right it also
 * polls every 400 ms until MenuInjector has placed the menu entry. Clicking that entry runs
 * OpenCenter, which reads the stored user id. Every timer here is a WinForms timer, so all ticks
 * run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using rentelin.easyjob.Interfaces.Customizing;
using rentelin.Framework.Data;
using global::RALSAVEL.Licensing;

namespace rentelin.easyjob.Customizing.RALSAVEL.Center
{
    /// <summary>One entry point: a "RALSAVEL Center" entry at the end of the Tools menu.</summary>
    public class CusApplication : ApplicationEvents
    {
        /// <summary>
        /// Key under which the button is registered both in the toolbar manager and in
        /// MenuInjector's handler table; TryInject treats an existing tool with this key as already
        /// placed.
        /// </summary>
        private const string MenuKey = "RALSAVEL_CENTER_MENU";

        // native "Tools" menu - English and a few more
        private static readonly string[] ToolsMenuCandidates =
            new string[] { "tools", "extras", "verktyg", "werkzeuge", "outils" };

        private ApplicationControl _appControl;
        /// <summary>
        /// Non-null only while injection polling runs, which also keeps a second login from
        /// starting a parallel poll.
        /// </summary>
        private Timer _menuTimer;
        /// <summary>
        /// Counts ticks: 75 ticks at 400 ms each gives up after about 30 seconds.
        /// </summary>
        private int _menuAttempts;
        /// <summary>
        /// Set at login and read later by OpenCenter, when the menu entry is clicked.
        /// </summary>
        private int _currentUserId;

        public ApplicationControl ApplicationControl
        {
            get { return _appControl; }
            set { _appControl = value; }
        }

        public void Start()
        {
            Shared.Log("RALSAVEL Center " + PluginCatalog.FileVersion(typeof(CusApplication).Assembly) + " loaded.");
        }

        // once per process, before anything uses the brand
        private static bool _brandChecked;
        internal static void EnsureBrand()
        {
            if (_brandChecked)
                return;
            // The flag is set before the read, so a key read that throws is not retried later in
            // the process.
            _brandChecked = true;
            // read the installed key's brand; without one the brand stays RALSAVEL
            try
            {
                string key = RalsavelLicense.ReadCurrentKey();
                if (key != null)
                {
                    LicenseProblem kind; string why;
                    // Only a non-null payload matters here; the problem kind and reason are not
                    // used.
                    LicensePayload p = RalsavelLicense.InspectKey(key, out kind, out why);
                    if (p != null)
                        RalsavelBrand.Set(p.Brand);
                }
            }
            catch (Exception ex) { Shared.Log("Brand read failed: " + ex.Message); }
        }

        public void UserLoggedIn(int IdUser)
        {
            _currentUserId = IdUser;
            // Runs before the menu caption and the What's new list are built, because both pass
            // text through RalsavelBrand.Apply.
            EnsureBrand();
            // daily check claims the date, calls inside the worker
            LicenseAutoCheck.Start();
            // whats-new popup right after login, if there is something unseen
            ShowWhatsNewSoon(IdUser);
            // only users with the manage right get the menu entry; a failed lookup counts as no right
            bool canUseRalsavel;
            try { canUseRalsavel = RalsavelAccess.CanManage(IdUser, Shared.Log); }
            catch { canUseRalsavel = false; }
            if (!canUseRalsavel)
            {
                Shared.Log("User " + IdUser + " has no RALSAVEL manage right - RALSAVEL Center menu not added.");
                return;
            }

            // native Tools menu first, retried on a timer (see MenuInjector.TryInject)
            try
            {
                // If a poll is already running, a repeated login leaves it alone; after the poll
                // ends, a new login polls again, and TryInject returns true at once if the button
                // already exists.
                if (_menuTimer != null) return;
                _menuAttempts = 0;
                _menuTimer = new Timer();
                _menuTimer.Interval = 400;
                _menuTimer.Tick += delegate(object s, EventArgs e)
                {
                    _menuAttempts++;
                    // The tick stops, disposes and clears its own timer on success or on the 75th
                    // attempt.
                    if (MenuInjector.TryInject(MenuKey, RalsavelBrand.Apply("RALSAVEL Center"), ToolsMenuCandidates, OpenCenter)
                        || _menuAttempts >= 75)
                    { _menuTimer.Stop(); _menuTimer.Dispose(); _menuTimer = null; }
                };
                _menuTimer.Start();
            }
            catch (Exception ex)
            {
                Shared.Log("UserLoggedIn failed: " + ex.Message);
            }
        }

        private void ShowWhatsNewSoon(int idUser)
        {
            Timer t = new Timer();
            t.Interval = 2000;
            t.Tick += delegate(object s, EventArgs e)
            {
                // Stopped first because ShowDialog below pumps messages, and a still-running timer
                // would fire again behind the modal dialog.
                t.Stop(); t.Dispose();
                try
                {
                    // Holds the discovered modules plus the Center's own entry.
                    var plugins = PluginCatalog.Discover();
                    plugins.Add(PluginCatalog.Self());
                    using (SqlConnection conn = new SqlConnection(DataService.ConnectionString()))
                    {
                        conn.Open();
                        WhatsNew.SnapshotNotes(conn);
                        List<WhatsNew.Item> unseen = WhatsNew.Unseen(conn, idUser, plugins);
                        // With nothing unseen, no dialog is shown and nothing is marked; the using
                        // block still closes the connection.
                        if (unseen.Count == 0) return;
                        using (WhatsNewDialog dlg = new WhatsNewDialog(unseen))
                            dlg.ShowDialog();
                        // only after the popup was actually shown
                        WhatsNew.MarkSeen(conn, idUser, unseen);
                    }
                }
                catch (Exception ex) { Shared.Log("What's new failed: " + ex.Message); }
            };
            t.Start();
        }

        private void OpenCenter()
        {
            // deferred: the menu click is still unwinding when this runs
            Timer deferred = new Timer();
            // A 1 ms one-shot timer runs the body on a later pass of the message loop.
            deferred.Interval = 1;
            deferred.Tick += delegate(object s, EventArgs e)
            {
                deferred.Stop(); deferred.Dispose();
                try
                {
                    // Only one Center window is kept: an open one is restored if minimized and
                    // then brought to the front.
                    foreach (Form open in Application.OpenForms)
                    {
                        if (open is RalsavelCenterForm)
                        {
                            if (open.WindowState == FormWindowState.Minimized)
                                open.WindowState = FormWindowState.Normal;
                            open.Activate();
                            return;
                        }
                    }

                    // The right is read again at each opening instead of reusing the login result;
                    // a failure here is caught and logged below.
                    bool manager = RalsavelAccess.CanManage(_currentUserId, Shared.Log);
                    RalsavelCenterForm center = new RalsavelCenterForm(_currentUserId, manager);
                    Form main = Shared.FindMainForm();
                    // Opens as an MDI child inside the host window when that window is an MDI
                    // container, otherwise as a standalone window.
                    if (main != null && main.IsMdiContainer)
                        center.MdiParent = main;
                    center.Show();
                    Shared.Log("Opened by user " + _currentUserId + (manager ? " (can manage)." : " (read only)."));
                }
                catch (Exception ex) { Shared.Log("Opening RALSAVEL Center failed: " + ex); }
            };
            deferred.Start();
        }

        /// <summary>
        /// Clicks on the entry reach OpenCenter through MenuInjector's ToolClick handler, not
        /// through this method.
        /// </summary>
        public void MenuClick(string Name, object Menu)
        {
        }

        public void Close(ref bool Cancel)
        {
        }
    }
}
