/*
 * Hosts an HTML page in a WebView2 control and acts as its back end: the page posts JSON messages
 * carrying a type and a reqId, and the form answers each with an envelope that has the same type
 * and reqId plus either data or an error. The constructor shows a status label, and Load starts
 * WebView2, maps the asset folder to a virtual host and navigates to the page. BuildState fills
 * _plugins, and FindPlugin and OpenSettings only search that list, so the page has to call init or
 * refresh before it asks for any plugin's settings. Every write action is refused unless
 * _canManage is set. Slow work runs on the thread pool, and its reply is sent back through
 * BeginInvoke on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using RALSAVEL.Licensing;
using RALSAVEL.WebHost;
using rentelin.Framework.Data;

namespace rentelin.easyjob.Customizing.RALSAVEL.Center
{
    /// <summary>
    /// RALSAVEL Center. Lists every plugin, carries the license key for all of them, sorts out
    /// updates, and opens each plugin's own settings.
    ///
    /// The page is HTML (index.html) running in WebView2. C# handles the license key,
    /// the licence check, and running another plugin's own settings form.
    /// </summary>
    internal sealed class RalsavelCenterForm : Form
    {
        /// <summary>
        /// Id of the signed-in user. It is used to look up the display name, is written into log
        /// lines and is sent to the page.
        /// </summary>
        private readonly int _idUser;
        /// <summary>
        /// Gates every action that changes something; an action refused here throws, and the
        /// dispatcher turns that into an error reply. The page also receives the flag so it can
        /// show a read-only view.
        /// </summary>
        private readonly bool _canManage;
        private readonly Label _status;
        /// <summary>
        /// One serializer does both jobs: it reads incoming messages and writes outgoing envelopes
        /// and plugin values.
        /// </summary>
        private readonly JavaScriptSerializer _json = Shared.Json();
        /// <summary>
        /// Stays null until OnLoad succeeds. Post checks it, so any reply sent before then is
        /// dropped.
        /// </summary>
        private WebView2 _web;
        /// <summary>
        /// Filled in OnLoad and passed as the "updated by" name when keys, updates and checks are
        /// saved.
        /// </summary>
        private string _userName = "";
        /// <summary>
        /// Plugin list from the most recent BuildState call. It is empty until the page sends init
        /// or refresh.
        /// </summary>
        private List<InstalledPlugin> _plugins = new List<InstalledPlugin>();

        public RalsavelCenterForm(int idUser, bool canManage)
        {
            _idUser = idUser;
            _canManage = canManage;
            Text = RalsavelBrand.Apply("RALSAVEL Center");
            var icon = Shared.AppIcon(32);
            if (icon != null) Icon = icon;
            Size = new Size(1240, 820);
            MinimumSize = new Size(820, 560);

            // The label fills the window while WebView2 starts, and it stays in place to show the
            // failure text if start-up fails.
            _status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10f) };
            _status.Text = "Starting RALSAVEL Center...";
            Controls.Add(_status);

            // WebView2 is started from the Load event rather than in the constructor.
            Load += OnLoad;
        }

        /// <summary>
        /// This is an async void handler, so an exception leaving it would reach no caller. Every
        /// failure is therefore caught below and written to the status label.
        /// </summary>
        private async void OnLoad(object sender, EventArgs e)
        {
            try
            {
                _userName = UserDisplayName();
                // Uses a WebView2 user-data folder under the local directory.
                var started = await RalsavelWebView.StartAsync(this, Path.Combine(Shared.LocalDir(), "WebView2"), Shared.Log);
                // When start-up fails, View is null. The window stays open and the label explains
                // the failure and names the log file.
                if (started.View == null) { _status.Text = RalsavelWebView.FailureText("RALSAVEL Center", started.Error, Shared.LogPath()); return; }

                _web = started.View;
                var core = _web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                // Dev tools are enabled only while the flag file exists in the roaming directory.
                core.Settings.AreDevToolsEnabled = File.Exists(Path.Combine(Shared.RoamingDir(), "devtools.flag"));
                core.WebMessageReceived += OnWebMessage;
                // Marking the request as handled without creating a window means a link that would
                // open a popup does nothing.
                core.NewWindowRequested += (s2, e2) => { e2.Handled = true; };
                // Serves the asset folder under a virtual host name; the URL on the next line must
                // use the same name.
                core.SetVirtualHostNameToFolderMapping("center.ralsavel", WebAssets.Folder(), CoreWebView2HostResourceAccessKind.Allow);
                core.Navigate("https://center.ralsavel/index.html");

                // The label is hidden, and the browser brought to the front, only once navigation
                // has been started.
                _status.Visible = false;
                _web.BringToFront();
                Shared.Log("RALSAVEL Center window opened (runtime " + started.Env.BrowserVersionString + ").");
            }
            catch (Exception ex) { Shared.Log("RALSAVEL Center start failed: " + ex); _status.Text = "RALSAVEL Center could not start.\n\n" + ex.Message + "\n\nDetails are in " + Shared.LogPath(); }
        }

        // ---------------------------------------------------------------- message bridge

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> req;
            // A message that cannot be parsed is logged and dropped without a reply, because its
            // reqId cannot be known.
            try { req = _json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch (Exception ex) { Shared.Log("Unreadable message from the page: " + ex.Message); return; }

            // A missing type reads as "" and a missing reqId as 0, through Str and Int.
            var type = Str(req, "type");
            var reqId = Int(req, "reqId");
            try
            {
                // Unknown types get no reply at all. "log" is also answered with nothing, and
                // checkLicense and settingsAction send their replies later on their own.
                switch (type)
                {
                    case "init": Reply(reqId, type, BuildState(false), null); break;
                    case "refresh": Reply(reqId, type, BuildState(true), null); break;
                    case "inspectKey": Reply(reqId, type, InspectKey(Str(req, "key")), null); break;
                    case "saveKey": Reply(reqId, type, SaveKey(Str(req, "key")), null); break;
                    // The reply for this case arrives asynchronously, once the online check has
                    // finished.
                    case "checkLicense": CheckLicense(reqId); break;
                    case "readClipboard": Reply(reqId, type, new Dictionary<string, object> { { "text", ReadClipboard() } }, null); break;
                    // Clipboard.SetText throws when given an empty string, so copying "" produces
                    // an error reply.
                    case "copy": Clipboard.SetText(Str(req, "text")); Reply(reqId, type, true, null); break;
                    // The "opened" reply is sent while the dialog is still only queued. If opening
                    // it fails, the page learns this through a toast.
                    case "openSettings": OpenSettings(Str(req, "id")); Reply(reqId, type, new Dictionary<string, object> { { "opened", true } }, null); break;

                    case "pluginSettings": Reply(reqId, type, PluginSettings(Str(req, "id")), null); break;
                    case "settingsSave": Reply(reqId, type, SettingsSave(Str(req, "id"), req), null); break;
                    case "settingsAction": SettingsAction(reqId, req); break;
                    case "openLogs":
                        // Opens Explorer on the roaming application-data folder, which the support
                        // block names as the place where logs live.
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\"");
                        Reply(reqId, type, true, null); break;

                    case "updates":
                    {
                        // The Center itself is appended to the discovered plugins so that it
                        // appears in the update list as well.
                        var all = PluginCatalog.Discover(); all.Add(PluginCatalog.Self());
                        Reply(reqId, type, UpdatesModule.State(all), null); break;
                    }
                    case "pingWebApi":
                    {
                        var raw = Str(req, "ids");
                        var list = new List<string>();
                        // Splits a comma-separated list and drops blank entries. For example, " a,
                        // ,b" gives ["a","b"], and an empty string gives an empty list.
                        if (!string.IsNullOrEmpty(raw)) foreach (var part in raw.Split(',')) if (part.Trim().Length > 0) list.Add(part.Trim());
                        Reply(reqId, type, UpdatesModule.PingWebApi(list), null); break;
                    }
                    case "requestUpdate":
                        Reply(reqId, type, RequestUpdate(Str(req, "id"), Str(req, "version"), Str(req, "kind")), null); break;
                    case "downloadService":
                        Reply(reqId, type, DownloadService(Str(req, "releaseId"), Str(req, "id"), Str(req, "version")), null); break;
                    case "checkNow":
                        Reply(reqId, type, CheckNow(), null); break;
                    case "restartWebApi":
                        Reply(reqId, type, RestartWebApi(), null); break;
                    case "clearRestart":
                        Reply(reqId, type, ClearRestart(), null); break;
                    case "whatsNew": ShowWhatsNew(); Reply(reqId, type, new Dictionary<string, object> { { "shown", true } }, null); break;

                    case "log": Shared.Log("page: " + Str(req, "msg")); break;
                }
            }
            catch (Exception ex) { Shared.Log("Message '" + type + "' failed: " + ex); Reply(reqId, type, null, ex.Message); }
        }

        // ---------------------------------------------------------------- state

        private Dictionary<string, object> BuildState(bool clearCache)
        {
            // Refresh clears the license cache first, so both the key and every per-plugin peek
            // are evaluated again; init reuses the cache.
            if (clearCache) RalsavelLicense.ClearCache();
            // Replaces the shared list that the settings lookups search.
            _plugins = PluginCatalog.Discover();

            string customerCode, zipCode, company;
            RalsavelLicense.ReadActivation(out customerCode, out zipCode, out company);

            var license = new Dictionary<string, object>();
            var key = RalsavelLicense.ReadCurrentKey();
            // These defaults stand when no key is installed.
            LicenseProblem keyProblem = LicenseProblem.NoKey;
            string keyDetail = "No RALSAVEL license key is installed yet.";
            LicensePayload payload = null;
            if (key != null) payload = RalsavelLicense.InspectKey(key, out keyProblem, out keyDetail);
            // Applying the payload's brand here changes the brand word sent at the end of this
            // state.
            if (payload != null) RalsavelBrand.Set(payload.Brand);
            // Maps the key to a state. No key gives "none", a key that yields no payload gives
            // "invalid", a payload with no problem gives "ok", and a payload with a problem gives
            // "problem".
            license["state"] = payload == null ? (key == null ? "none" : "invalid") : (keyProblem == LicenseProblem.None ? "ok" : "problem");
            license["problem"] = keyProblem.ToString();
            // The detail text is blank whenever there is no problem.
            license["detail"] = keyProblem == LicenseProblem.None ? "" : (keyDetail ?? "");
            if (payload != null)
            {
                license["licenseId"] = payload.LicenseId;
                license["customer"] = payload.Customer ?? "";
                license["issued"] = Shared.Day(payload.Issued);
                license["graceDays"] = payload.GraceDays;
                license["pluginCount"] = payload.Plugins.Count;
                // renewBy is left out when it is absent, so the page must treat it as optional.
                if (payload.RenewBy.HasValue) license["renewBy"] = Shared.Day(payload.RenewBy.Value);
            }

            // If reading the last check fails, this is only logged. The state is still returned,
            // just without lastCheck.
            try
            {
                DateTime? lastAttempt; DateTime? lastSuccess; string lastResult;
                if (RalsavelLicense.ReadLastCheck(out lastAttempt, out lastSuccess, out lastResult))
                {
                    // Relies on lastAttempt having a value whenever ReadLastCheck returns true.
                    // The invariant culture keeps the format fixed.
                    license["lastCheck"] = lastAttempt.Value.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                    license["lastCheckResult"] = lastResult ?? "";
                }
            }
            catch (Exception ex) { Shared.Log("Reading the last license check failed: " + ex.Message); }

            var plugins = new List<object>();
            foreach (var p in _plugins)
            {
                var peek = RalsavelLicense.Peek(p.Id);
                var row = new Dictionary<string, object>();
                row["id"] = p.Id;
                row["name"] = p.DisplayName;
                row["group"] = p.Group;
                row["version"] = p.Version;
                row["mode"] = PluginCatalog.LicenseMode(p);
                // A plugin counts as moved in when it has Info.
                row["movedIn"] = p.Info != null;
                row["hasSettings"] = PluginCatalog.HasSettings(p);
                row["webSettings"] = PluginCatalog.HasWebSettings(p);
                // Valid maps to "valid" and Warning to "warning"; every other status shows as
                // "disabled".
                row["status"] = peek.Status == LicenseStatus.Valid ? "valid" : (peek.Status == LicenseStatus.Warning ? "warning" : "disabled");
                row["problem"] = peek.Problem.ToString();
                row["daysLeft"] = peek.DaysLeft;
                // A null message becomes "", and the plugin id inside the message is replaced by
                // its display name.
                row["message"] = (peek.Message ?? "").Replace(p.Id, p.DisplayName);
                row["updatesExpired"] = peek.UpdatesExpired;
                if (peek.Grant != null)
                {
                    row["type"] = peek.Grant.Type;
                    if (peek.Grant.ValidFrom.HasValue) row["validFrom"] = Shared.Day(peek.Grant.ValidFrom.Value);
                    if (peek.Grant.ValidUntil.HasValue) row["validUntil"] = Shared.Day(peek.Grant.ValidUntil.Value);
                    if (peek.Grant.UpdatesUntil.HasValue) row["updatesUntil"] = Shared.Day(peek.Grant.UpdatesUntil.Value);
                    // A subscription with no end date shows the key's renew-by date in place of an
                    // end date.
                    if (peek.Grant.Type == "subscription" && !peek.Grant.ValidUntil.HasValue && peek.Payload.RenewBy.HasValue)
                        row["renewBy"] = Shared.Day(peek.Payload.RenewBy.Value);
                }
                plugins.Add(row);
            }

            var support = new Dictionary<string, object>
            {
                { "centerVersion", PluginCatalog.FileVersion(typeof(RalsavelCenterForm).Assembly) },
                { "client", ClientVersion() },
                { "computer", Environment.MachineName },
                { "database", DatabaseName() },
                { "logFolder", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RALSAVEL_<plugin>\\" },
                { "generated", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) }
            };

            return new Dictionary<string, object>
            {
                { "user", new Dictionary<string, object> { { "id", _idUser }, { "name", _userName }, { "canManage", _canManage } } },
                { "activation", new Dictionary<string, object> { { "company", company ?? "" }, { "customerCode", customerCode ?? "" }, { "zipCode", zipCode ?? "" } } },
                { "license", license },
                { "plugins", plugins },
                { "support", support },
                { "brand", RalsavelBrand.Word }
            };
        }

        /// <summary>
        /// Checks a pasted key without saving it. canSave needs the manage right, a readable
        /// payload and any problem other than WrongCustomer, so a key that has some other problem
        /// can still be saved.
        /// </summary>
        private Dictionary<string, object> InspectKey(string key)
        {
            LicenseProblem problem;
            string detail;
            var payload = RalsavelLicense.InspectKey(key, out problem, out detail);
            var result = new Dictionary<string, object>
            {
                { "problem", problem.ToString() }, { "detail", detail ?? "" },
                { "ok", payload != null && problem == LicenseProblem.None },
                { "wrongCustomer", problem == LicenseProblem.WrongCustomer },
                { "readOnly", !_canManage },
                { "canSave", _canManage && payload != null && problem != LicenseProblem.WrongCustomer }
            };
            // When the key cannot be read, the flags are returned with payload set to null.
            if (payload == null) { result["payload"] = null; return result; }

            var plugins = new List<object>();
            foreach (var g in payload.Plugins)
            {
                var row = new Dictionary<string, object>();
                row["id"] = g.Id; row["type"] = g.Type;
                // Each grant date is added only when it is set.
                if (g.ValidFrom.HasValue) row["validFrom"] = Shared.Day(g.ValidFrom.Value);
                if (g.ValidUntil.HasValue) row["validUntil"] = Shared.Day(g.ValidUntil.Value);
                if (g.UpdatesUntil.HasValue) row["updatesUntil"] = Shared.Day(g.UpdatesUntil.Value);
                plugins.Add(row);
            }
            result["payload"] = new Dictionary<string, object>
            {
                { "customer", payload.Customer ?? "" }, { "customerCode", payload.CustomerCode }, { "zipCode", payload.ZipCode },
                { "issued", Shared.Day(payload.Issued) }, { "licenseId", payload.LicenseId },
                { "graceDays", payload.GraceDays },
                { "renewBy", payload.RenewBy.HasValue ? Shared.Day(payload.RenewBy.Value) : (object)null },
                { "plugins", plugins }
            };
            return result;
        }

        /// <summary>
        /// Files an update request for one plugin.
        /// </summary>
        private Dictionary<string, object> RequestUpdate(string pluginId, string version, string kind)
        {
            // The dispatcher turns this exception into an error reply.
            if (!_canManage) throw new InvalidOperationException("Installing updates needs easyjob admin or the Program Settings right.");
            Shared.Log("Update requested for " + pluginId + " " + (kind ?? "plugin") + " " + version + " by user " + _idUser + ".");
            return UpdatesModule.RequestUpdate(pluginId, version, kind, _userName);
        }

        private Dictionary<string, object> DownloadService(string releaseId, string pluginId, string version)
        {
            if (!_canManage) throw new InvalidOperationException("Downloading a service needs easyjob admin or the Program Settings right.");
            // Returns the path of the downloaded service program.
            var path = UpdatesModule.DownloadServiceExe(releaseId, pluginId, version);
            // Explorer is opened with the saved file selected. If Explorer fails to start, this is
            // ignored and the reply still reports the path.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            return new Dictionary<string, object> { { "saved", true }, { "path", path } };
        }

        private Dictionary<string, object> CheckNow()
        {
            if (!_canManage) throw new InvalidOperationException("Checking for updates needs easyjob admin or the Program Settings right.");
            // The request is passed on under the user's display name.
            return UpdatesModule.RequestCheck(_userName);
        }

        private Dictionary<string, object> RestartWebApi()
        {
            if (!_canManage) throw new InvalidOperationException("Restarting the WebApi needs easyjob admin or the Program Settings right.");
            Shared.Log("WebApi restart requested by user " + _idUser + ".");
            // The restart is requested under the user's display name and written to the log with
            // the user's id.
            return UpdatesModule.RequestRestartWebApi(_userName);
        }

        private Dictionary<string, object> ClearRestart()
        {
            if (!_canManage) throw new InvalidOperationException("Clearing the restart flag needs easyjob admin or the Program Settings right.");
            // Clears the pending-restart flag under the user's display name.
            return UpdatesModule.ClearRestartPending(_userName);
        }

        /// <summary>
        /// Shows what is new for the user's installed plugins, on request.
        /// </summary>
        private void ShowWhatsNew()
        {
            try
            {
                var all = PluginCatalog.Discover(); all.Add(PluginCatalog.Self());
                using (var cn = new System.Data.SqlClient.SqlConnection(DataService.ConnectionString()))
                {
                    cn.Open();
                    // Notes are snapshotted on the open connection before the recent items are
                    // read on it.
                    WhatsNew.SnapshotNotes(cn);
                    var items = WhatsNew.Recent(cn, all);
                    // The dialog is modal, so the "shown" reply is sent only after the user closes
                    // it.
                    using (var dlg = new WhatsNewDialog(items)) dlg.ShowDialog(this);
                }
            }
            catch (Exception ex) { Shared.Log("What's new (manual) failed: " + ex.Message); throw; }
        }

        private Dictionary<string, object> SaveKey(string key)
        {
            // The key is inspected again here instead of relying on the page's earlier check; the
            // rule matches canSave in InspectKey.
            if (!_canManage) throw new InvalidOperationException("Saving a license key needs easyjob admin or the Program Settings right.");
            LicenseProblem problem;
            string detail;
            var payload = RalsavelLicense.InspectKey(key, out problem, out detail);
            if (payload == null || problem == LicenseProblem.WrongCustomer)
                throw new InvalidOperationException("This key can't be used here, so it was not saved. " + detail);
            RalsavelLicense.SaveKey(key, _userName);
            Shared.Log("License key " + payload.LicenseId + " saved by user " + _idUser + ".");
            return new Dictionary<string, object> { { "licenseId", payload.LicenseId } };
        }

        private void CheckLicense(int reqId)
        {
            string customerCode, zipCode, company;
            // Activation data and the user name are read on the UI thread and captured for the
            // background check.
            RalsavelLicense.ReadActivation(out customerCode, out zipCode, out company);
            var client = "RALSAVEL Center " + PluginCatalog.FileVersion(typeof(RalsavelCenterForm).Assembly);
            var updatedBy = _userName;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // The online check runs on the thread pool so the window keeps responding while it
                // waits.
                var outcome = RalsavelLicense.CheckOnline(customerCode, zipCode, client, updatedBy);
                // If recording the result fails, this is only logged, and the reply is still sent.
                try { RalsavelLicense.RecordCheck(outcome); } catch (Exception ex) { Shared.Log("Recording the license check failed: " + ex.Message); }
                Shared.Log("License check by user " + _idUser + ": " + outcome.Message);
                try
                {
                    // Rebuilding the state and posting to WebView2 both happen back on the UI
                    // thread; WebView2 must be used from that thread.
                    MethodInvoker done = delegate
                    {
                        try
                        {
                            var data = new Dictionary<string, object>
                            {
                                { "reached", outcome.Reached }, { "updated", outcome.Updated }, { "message", outcome.Message ?? "" },
                                { "state", BuildState(true) }
                            };
                            Reply(reqId, "checkLicense", data, null);
                        }
                        catch (Exception ex)
                        {
                            Shared.Log("Showing the license check failed: " + ex);
                            Reply(reqId, "checkLicense", null, ex.Message);
                        }
                    };
                    // BeginInvoke throws InvalidOperationException when the window is gone, and
                    // the finished check is then dropped without a reply.
                    BeginInvoke(done);
                }
                catch (InvalidOperationException) { }
            });
        }

        private InstalledPlugin FindPlugin(string id)
        {
            // Matches ids case-insensitively and returns the first match. If nothing matches, the
            // thrown message reaches the page as the error text.
            if (_plugins != null) for (int i = 0; i < _plugins.Count; i++) if (string.Equals(_plugins[i].Id, id, StringComparison.OrdinalIgnoreCase)) return _plugins[i];
            throw new InvalidOperationException("That plugin isn't loaded any more. Click Refresh.");
        }

        private Dictionary<string, object> PluginSettings(string id)
        {
            var plugin = FindPlugin(id);
            if (!PluginCatalog.HasWebSettings(plugin)) throw new InvalidOperationException(plugin.DisplayName + " has no settings page.");
            var result = new Dictionary<string, object>();
            result["id"] = plugin.Id;
            result["name"] = plugin.DisplayName;
            result["canManage"] = _canManage;
            // The plugin returns text, which is parsed so that schema and values travel as JSON
            // objects rather than strings.
            result["schema"] = _json.DeserializeObject(PluginCatalog.CallText(plugin, "GetSettingsSchema"));
            result["values"] = _json.DeserializeObject(PluginCatalog.CallText(plugin, "GetSettingsValues"));
            return result;
        }

        private object SettingsSave(string id, Dictionary<string, object> m)
        {
            if (!_canManage) throw new InvalidOperationException("Saving settings needs easyjob admin or the Program Settings right.");
            var plugin = FindPlugin(id);
            // Only the "values" member is passed on, re-serialized. If the message has no values,
            // the lookup throws and the page gets an error reply.
            var reply = PluginCatalog.CallText(plugin, "SaveSettingsValues", _json.Serialize(m["values"]));
            Shared.Log("Settings saved for " + plugin.Id + ".");
            // ParseReply throws when the plugin reports an error, so the save fails on the page.
            return ParseReply(reply);
        }

        private void SettingsAction(int reqId, Dictionary<string, object> m)
        {
            if (!_canManage) throw new InvalidOperationException("This needs easyjob admin or the Program Settings right.");
            var plugin = FindPlugin(Str(m, "id"));
            var action = Str(m, "action");
            // Values default to an empty object, and item defaults to "" when it is missing or
            // null.
            var values = _json.Serialize(m.ContainsKey("values") ? m["values"] : new Dictionary<string, object>());
            var item = m.ContainsKey("item") && m["item"] != null ? Str(m, "item") : "";
            // The "ui" flag decides which thread runs the action.
            var onUi = m.ContainsKey("ui") && Convert.ToBoolean(m["ui"], System.Globalization.CultureInfo.InvariantCulture);

            Action run = delegate
            {
                object result = null; string error = null;
                // Any failure of the plugin call, including an error member reported by the
                // plugin, is captured as error text and not thrown.
                try { result = ParseReply(PluginCatalog.CallText(plugin, "RunSettingsAction", action, values, item)); }
                catch (Exception ex) { Shared.Log("Settings action '" + action + "' of " + plugin.Id + " failed: " + ex); error = ex.Message; }
                // When already on the UI thread, the reply is posted directly; otherwise it is
                // marshalled back first.
                if (onUi || !InvokeRequired) Reply(reqId, "settingsAction", result, error);
                else BeginInvoke((MethodInvoker)delegate { Reply(reqId, "settingsAction", result, error); });
            };
            // With "ui" set, the action runs on the UI thread after this handler returns;
            // otherwise it runs on the thread pool.
            if (onUi) BeginInvoke((MethodInvoker)delegate { run(); });
            else System.Threading.ThreadPool.QueueUserWorkItem(delegate { run(); });
        }

        private object ParseReply(string reply)
        {
            // An empty or whitespace reply, or JSON that is not an object (an array or a number,
            // say), gives an empty object.
            if (string.IsNullOrWhiteSpace(reply)) return new Dictionary<string, object>();
            var dict = _json.DeserializeObject(reply) as Dictionary<string, object>;
            if (dict == null) return new Dictionary<string, object>();
            object error;
            // A non-empty "error" member throws its text. For example, {"error":"x"} raises "x",
            // while {"error":""} is returned as it is.
            if (dict.TryGetValue("error", out error) && error != null && Convert.ToString(error) != "") throw new InvalidOperationException(Convert.ToString(error));
            return dict;
        }

        private void OpenSettings(string id)
        {
            InstalledPlugin plugin = null;
            // Unlike FindPlugin, this loop keeps the last match rather than the first.
            foreach (var p in _plugins) if (string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) plugin = p;
            if (plugin == null) throw new InvalidOperationException("That plugin isn't loaded any more. Click Refresh.");

            // Queued with BeginInvoke, so this message handler returns and the "opened" reply is
            // posted before the modal dialog starts.
            BeginInvoke((MethodInvoker)delegate
            {
                try
                {
                    var panel = PluginCatalog.CreateSettingsPanel(plugin);
                    // When a plugin has no settings panel, the page gets a toast and not an error
                    // reply.
                    if (panel == null) { Toast("This plugin has no settings."); return; }
                    using (var dialog = new SettingsDialog(plugin, panel, _canManage))
                        dialog.ShowDialog(this);
                }
                catch (Exception ex)
                {
                    Shared.Log("Opening the settings of " + plugin.Id + " failed: " + ex);
                    Toast("The settings could not be opened: " + ex.Message);
                }
            });
        }

        /// <summary>A quick note back to the page.</summary>
        private void Toast(string message)
        {
            // A toast carries no reqId, so the page handles it apart from any request.
            Post(new Dictionary<string, object> { { "type", "toast" }, { "msg", message } });
        }

        private void Reply(int reqId, string type, object data, string error)
        {
            // The envelope leaves out data or error when either is null, so a null result produces
            // a reply that has neither.
            var env = new Dictionary<string, object> { { "type", type }, { "reqId", reqId } };
            if (data != null) env["data"] = data;
            if (error != null) env["error"] = error;
            Post(env);
        }

        private void Post(object envelope)
        {
            try
            {
                // Anything posted before WebView2 is ready, or after it has been disposed, is
                // dropped. Send failures are only logged.
                if (_web != null && !_web.IsDisposed && _web.CoreWebView2 != null)
                    _web.CoreWebView2.PostWebMessageAsJson(_json.Serialize(envelope));
            }
            catch (Exception ex) { Shared.Log("Post failed: " + ex.Message); }
        }

        // ---------------------------------------------------------------- helpers

        private static string Str(Dictionary<string, object> m, string key)
        {
            // A missing or null value gives "". Any other value is converted with the invariant
            // culture.
            object v; if (!m.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int Int(Dictionary<string, object> m, string key)
        {
            object v; if (!m.TryGetValue(key, out v) || v == null) return 0;
            // A missing or null value gives 0; numbers are converted with the invariant culture.
            return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string ReadClipboard()
        {
            // Returns "" when the clipboard holds no text or cannot be read.
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
            catch (Exception ex) { Shared.Log("Reading the clipboard failed: " + ex.Message); return ""; }
        }

        private static string ClientVersion()
        {
            // Reads the file version of the host executable, or "?" when it cannot be read.
            try { return System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion; }
            catch { return "?"; }
        }

        private static string DatabaseName()
        {
            // Produces "server / database". On failure it returns the error message in
            // parentheses.
            try { return DataService.ExecuteScalar("SELECT @@SERVERNAME") + " / " + DataService.ExecuteScalar("SELECT DB_NAME()"); }
            catch (Exception ex) { return "(" + ex.Message + ")"; }
        }

        private string UserDisplayName()
        {
            try
            {
                // Uses the trimmed display name only when it is present and not blank.
                var v = DataService.ExecuteScalar("SELECT DisplayName FROM [User] WHERE IdUser = " + _idUser);
                if (v != null && v != DBNull.Value && v.ToString().Trim().Length > 0) return v.ToString().Trim();
            }
            catch (Exception ex) { Shared.Log("Reading the user's name failed: " + ex.Message); }
            // Fallback text containing the user id, used when the name is missing or blank or the
            // query fails.
            return "easyjob user " + _idUser;
        }
    }
}
