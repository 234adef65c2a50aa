using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using rentelin.Framework.Data;

namespace rentelin.easyjob.Customizing.RALSAVEL.Center {

    // The Updates view. The Center only talks to the Updater through cuspemuUpdater / cuspemuRelease /
    // cuspemuUpdateRequest / cuspemuInstalledService - plus the WebApi's Ping for live versions.
    internal static class UpdatesModule {
        const int RunningMinutes = 15; // a heartbeat older than this counts as stopped

        // The whole Updates view state: updater status, what's available, what's installed (DLLs + services).
        public static Dictionary<string, object> State(List<InstalledPlugin> installed) {
            DateTime? lastRun = null, lastCheck = null; string version = null;
            var releases = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            var requests = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            var serviceVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // installed Windows services + versions
            bool restartPending = false;
            try {
                // Any failure here is logged and the view is still built from whatever was read
                // before the failure. Everything not yet read stays empty or null.
                using (var conn = new SqlConnection(DataService.ConnectionString())) {
                    conn.Open();
                    ReadHeartbeat(conn, ref lastRun, ref lastCheck, ref version);
                    restartPending = ReadRestartPending(conn);
                    ReadReleases(conn, releases);
                    ReadRequests(conn, requests);
                    ReadInstalledServices(conn, serviceVersions);
                    // A failing what's-new snapshot is logged on its own, so it never discards the
                    // update state read above.
                    try { WhatsNew.SnapshotNotes(conn); } catch (Exception wne) { Shared.Log("What's-new snapshot (updates view) failed: " + wne.Message); }
                }
            } catch (Exception ex) { Shared.Log("Reading the update state failed: " + ex.Message); }

            // The heartbeat is compared with local time, so LastRun must be written in local time
            // too. With RunningMinutes = 15, a LastRun 16 minutes old counts as stopped.
            bool running = lastRun.HasValue && (DateTime.Now - lastRun.Value).TotalMinutes <= RunningMinutes;
            var st = new Dictionary<string, object>();
            st["updaterRunning"] = running;
            st["lastCheck"] = lastCheck.HasValue ? lastCheck.Value.ToString("yyyy-MM-dd HH:mm") : null;
            st["updaterVersion"] = version;
            st["restartPending"] = restartPending;  // a WebApi restart is waiting to be done

            // The last restart request for the WebApi, so the surface doesn't nag about something just done.
            Dictionary<string, object> restart; requests.TryGetValue("WebApi|plugin", out restart);
            // Only the newest request keyed "WebApi|plugin" is looked at. RequestRestartWebApi
            // inserts with a null kind, which the request reader maps to "plugin".
            st["restartStatus"] = restart != null ? restart["status"] : null;
            st["restartResult"] = restart != null ? restart["result"] : null;

            var all = new List<object>();
            var installedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenPluginIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in installed) seenPluginIds.Add(p.Id);
            foreach (var p in installed) {
                Dictionary<string, object> r; releases.TryGetValue(p.Id + "|plugin", out r);
                Dictionary<string, object> rq; requests.TryGetValue(p.Id + "|plugin", out rq);
                var latest = r != null ? (string)r["version"] : null;
                var row = new Dictionary<string, object>();
                row["id"] = p.Id; row["name"] = p.DisplayName; row["group"] = p.Group; row["kind"] = "plugin";
                row["installed"] = p.Version; row["latest"] = latest;
                row["hasUpdate"] = latest != null && IsNewer(latest, p.Version);
                if (r != null) { row["releaseId"] = r["releaseId"]; row["notes"] = r["notes"];
                    if (r.ContainsKey("minEasyjob")) row["testedEasyjob"] = r["minEasyjob"];
                    if (r.ContainsKey("restartWebApi") && Convert.ToBoolean(r["restartWebApi"])) row["restartWebApi"] = true; }
                // what the Updater is doing about it: queued / updating / done / failed
                if (rq != null) { row["requestStatus"] = rq["status"]; row["requestResult"] = rq["result"]; row["requestVersion"] = rq["version"]; }
                all.Add(row);
                installedKeys.Add(p.Id + "|plugin");
            }

            // The remaining releases. A plugin release whose id is already installed was shown above - skip it.
            //   - A plugin release with no installed build  -> NEW plugin we don't have at all.
            //   - A service release that isn't installed as a Windows service -> offered for install.
            //   - A service release that is installed shows the installed service's version.
            foreach (var entry in releases) {
                // Keys are "id|kind"; only plugin keys were added above, so every service release
                // and every uninstalled plugin release reaches this point.
                if (installedKeys.Contains(entry.Key)) continue;
                var r = entry.Value;
                var kind = r.ContainsKey("kind") && r["kind"] != null ? (string)r["kind"] : "plugin";
                // LastIndexOf splits off the kind suffix, so an id that itself contains '|' keeps
                // everything before the last bar. A bar at position 0 leaves the whole key as the
                // id.
                int bar = entry.Key.LastIndexOf('|');
                var relId = bar > 0 ? entry.Key.Substring(0, bar) : entry.Key;
                // A plugin release is skipped here whenever its id is installed, even under
                // another kind suffix, so an installed plugin never gets a second "new plugin"
                // row.
                if (kind == "plugin" && seenPluginIds.Contains(relId)) continue;
                Dictionary<string, object> rq; requests.TryGetValue(entry.Key, out rq);
                string svcVer = null;
                bool installedAsService = kind == "service" && serviceVersions.TryGetValue(relId, out svcVer);
                var row = new Dictionary<string, object>();
                row["id"] = relId; row["name"] = PluginCatalog.PrettyName(relId) + (kind == "service" ? " (service)" : "");
                row["group"] = PluginCatalog.GroupOf(relId); row["kind"] = kind;
                row["installed"] = installedAsService ? svcVer : null; row["latest"] = r["version"];
                // A release that is not installed always counts as an update, so it is offered for
                // install. If the installed service version cannot be parsed, IsNewer also returns
                // true.
                row["hasUpdate"] = installedAsService ? IsNewer((string)r["version"], svcVer) : true;   // not installed = install it
                if (!installedAsService) row["notInstalled"] = true;
                if (kind == "service") row["service"] = true;
                row["releaseId"] = r["releaseId"]; row["notes"] = r["notes"];
                if (r.ContainsKey("minEasyjob")) row["testedEasyjob"] = r["minEasyjob"];
                if (r.ContainsKey("restartWebApi") && Convert.ToBoolean(r["restartWebApi"])) row["restartWebApi"] = true;
                if (rq != null) { row["requestStatus"] = rq["status"]; row["requestResult"] = rq["result"]; row["requestVersion"] = rq["version"]; }
                all.Add(row);
            }

            st["plugins"] = all;

            // Are the web server's own services (WebApi, ServerService) on separate servers?
            var webApiHost = Prop("WebApiService.Host");
            var serverHost = Prop("ServerService.Host");
            var appUrl = Prop("WebApp.Url");
            // Counts as separate only when both hosts are set and differ, ignoring case. An empty
            // host means not separate.
            var separate = !string.IsNullOrEmpty(webApiHost) && !string.IsNullOrEmpty(serverHost)
                && !string.Equals(webApiHost, serverHost, StringComparison.OrdinalIgnoreCase);
            st["webServer"] = new Dictionary<string, object> { { "host", webApiHost }, { "url", appUrl }, { "separate", separate } };
            return st;
        }

        // RestartPending means a WebApi restart is waiting to be done by hand.
        // The Updates surface tells the customer to do it and then clears this.
        static bool ReadRestartPending(SqlConnection conn) {
            // EXEC defers compiling the SELECT until the table and column are known to exist. A
            // plain SELECT would fail at batch compile time on an updater that lacks
            // RestartPending. When either is missing, ExecuteScalar returns null, which counts as
            // false.
            using (var cmd = new SqlCommand("IF OBJECT_ID(N'dbo.cuspemuUpdater', N'U') IS NOT NULL AND COL_LENGTH('dbo.cuspemuUpdater','RestartPending') IS NOT NULL EXEC(N'SELECT RestartPending FROM dbo.cuspemuUpdater WHERE Id = 1')", conn)) {
                var v = cmd.ExecuteScalar();
                return v != null && v != DBNull.Value && Convert.ToBoolean(v);
            }
        }

        // The RALSAVEL web apps publish a tiny Ping action that reports which plugin build they're running live.
        // Returns id -> {running, licensed?}.
        public static Dictionary<string, object> PingWebApi(List<string> ids) {
            var result = new Dictionary<string, object>();
            var webUrl = Prop("WebApp.Url");
            if (string.IsNullOrEmpty(webUrl) || ids == null) return result;
            webUrl = webUrl.TrimEnd('/');
            // OR-ing keeps any protocols already enabled and adds TLS 1.2. Failure is ignored, so
            // the request may still fail later.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { /* best effort */ }
            foreach (var id in ids) {
                if (string.IsNullOrEmpty(id)) continue;
                string action;
                // Ids without a known Ping action are skipped and get no entry in the result at
                // all.
                if (!WebApiPing.TryGetValue(id, out action)) continue;
                try {
                    var req = (HttpWebRequest)WebRequest.Create(webUrl + "/api.json/" + action + "/Ping");
                    req.Method = "GET"; req.Timeout = RestTimeout; req.ReadWriteTimeout = RestTimeout;
                    string body;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new System.IO.StreamReader(resp.GetResponseStream())) body = sr.ReadToEnd();
                    // The body is matched with regexes rather than parsed as JSON. A missing
                    // Version gives running = null, and "licensed" is set only when the field is
                    // present.
                    var vm = Regex.Match(body, "\"Version\"\\s*:\\s*\"([^\"]+)\"");
                    var lm = Regex.Match(body, "\"Licensed\"\\s*:\\s*(true|false)");
                    var entry = new Dictionary<string, object>();
                    entry["running"] = vm.Success ? vm.Groups[1].Value : null;
                    if (lm.Success) entry["licensed"] = lm.Groups[1].Value == "true";
                    result[id] = entry;
                } catch (Exception ex) { Shared.Log("Ping " + id + " failed: " + ex.Message); }
            }
            return result;
        }

        // Plugin id -> WebApi Ping action name.
        static readonly Dictionary<string, string> WebApiPing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "ScreenApi", "RalsavelScreensInfo" }, { "FreelancerHub", "RalsavelPortalInviteInfo" },
            { "CrewSurvey", "RalsavelCrewSurveyInfo" }, { "FreelancePOHandler", "RalsavelFreelancePOHandlerInfo" },
            { "Workspace", "RalsavelWorkspaceInfo" }, { "ScanMove", "RalsavelScanMoveInfo" }
        };

        /// <summary>
        /// This is applied to both Timeout and ReadWriteTimeout, so a slow app can hold each ping
        /// for up to 2.5 s per phase.
        /// </summary>
        const int RestTimeout = 2500; // ms, connect + read

        // easyjob property; null when absent.
        static string Prop(string name) {
            try {
                // Single quotes are doubled so the name stays inside the SQL string literal.
                var v = DataService.ExecuteScalar("SELECT Value FROM Properties WHERE Name='" + name.Replace("'", "''") + "'");
                return v == null || v == DBNull.Value ? null : Convert.ToString(v);
            } catch { return null; }
        }

        // --- requests -------------------------------------------------
        // Kind = plugin | service, so a service can never collide with a plugin of the same id.
        public static Dictionary<string, object> RequestUpdate(string pluginId, string version, string kind, string by) {
            // An empty or null kind becomes "plugin", which matches how the readers default a
            // missing kind.
            Insert("update", pluginId, version, string.IsNullOrEmpty(kind) ? "plugin" : kind, by);
            return new Dictionary<string, object> { { "queued", true } };
        }
        public static Dictionary<string, object> RequestCheck(string by) {
            Insert("check", null, null, null, by);
            return new Dictionary<string, object> { { "queued", true } };
        }

        // Ask the Updater to restart the WebApi so a plugin update takes effect.
        public static Dictionary<string, object> RequestRestartWebApi(string by) {
            Insert("restartWebApi", "WebApi", null, null, by);
            return new Dictionary<string, object> { { "queued", true } };
        }

        // The WebApi runs on a separate server, so the customer restarts it by hand; then the flag is cleared.
        public static Dictionary<string, object> ClearRestartPending(string by) {
            try {
                using (var conn = new SqlConnection(DataService.ConnectionString())) {
                    conn.Open();
                    // The same EXEC guard as the read: a missing table or column makes this a
                    // no-op rather than an error.
                    using (var cmd = new SqlCommand("IF OBJECT_ID(N'dbo.cuspemuUpdater', N'U') IS NOT NULL AND COL_LENGTH('dbo.cuspemuUpdater','RestartPending') IS NOT NULL EXEC(N'UPDATE dbo.cuspemuUpdater SET RestartPending=0 WHERE Id=1')", conn))
                        cmd.ExecuteNonQuery();
                }
                Shared.Log("WebApi restart flag cleared by " + (by ?? "?") + " (the WebApi runs on a separate server).");
            } catch (Exception ex) { Shared.Log("Clearing the restart flag failed: " + ex.Message); throw; }
            return new Dictionary<string, object> { { "cleared", true } };
        }

        // Fetch a SERVICE release to the Downloads folder (or the desktop), for installing on a separate
        // WebApi server by hand.
        public static string DownloadServiceExe(string releaseId, string pluginId, string version) {
            // A null or empty id throws here, before any database or network access.
            if (string.IsNullOrEmpty(releaseId)) throw new Exception("There's no release to download.");
            var key = ReadCurrentKey();
            if (string.IsNullOrEmpty(key)) throw new Exception("No licence key is installed on this system.");

            // The same server as the Updater's: RALSAVEL_UPDATER_URL, when set, replaces its base address.
            var server = Environment.GetEnvironmentVariable("RALSAVEL_UPDATER_URL");
            var req = (HttpWebRequest)WebRequest.Create((string.IsNullOrEmpty(server) ? "https://license.vendor.example" : server.TrimEnd('/')) + "/api/v1/release/" + releaseId);
            req.Method = "GET"; req.UserAgent = "RALSAVEL Center"; req.Timeout = 60000; req.ReadWriteTimeout = 60000;
            req.Headers["X-RALSAVEL-Key"] = key;
            byte[] bytes; string expected;
            using (var resp = (HttpWebResponse)req.GetResponse()) {
                // The checksum is verified only when the server sends the header. Without it the
                // bytes are written unchecked.
                expected = resp.Headers["X-RALSAVEL-Sha256"];
                using (var ms = new System.IO.MemoryStream()) {
                    using (var s = resp.GetResponseStream()) s.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }
            if (!string.IsNullOrEmpty(expected)) {
                // The SHA-256 hex from BitConverter is uppercase with dashes; dashes are stripped
                // and the comparison ignores case.
                var actual = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(bytes)).Replace("-", "");
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("The download was corrupted (checksum mismatch).");
            }
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Falls back to the desktop when the profile has no Downloads folder.
            if (!System.IO.Directory.Exists(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var dest = System.IO.Path.Combine(dir, "RALSAVEL." + pluginId + ".Service.exe");
            // An existing file from an earlier download is overwritten.
            System.IO.File.WriteAllBytes(dest, bytes);
            Shared.Log("Downloaded the " + pluginId + " service " + version + " to " + dest);
            return dest;
        }

        // The licence key installed on this easyjob.
        static string ReadCurrentKey() {
            using (var conn = new SqlConnection(DataService.ConnectionString())) {
                conn.Open();
                // IF OBJECT_ID guards a nonexistent cuspemuLicense (no licence) so the ad-hoc
                // batch SELECT doesn't fail with "Invalid object name 'cuspemuLicense'" at the ExecuteScalar.
                using (var cmd = new SqlCommand("IF OBJECT_ID(N'dbo.cuspemuLicense', N'U') IS NOT NULL SELECT TOP 1 LicenseKey FROM dbo.cuspemuLicense ORDER BY Updated DESC, IdLicense DESC", conn)) {
                    var v = cmd.ExecuteScalar();
                    // Returns null when the table is absent, empty or holds a null key; the caller
                    // treats all of these as "no licence".
                    return v == null || v == DBNull.Value ? null : (string)v;
                }
            }
        }

        static void ReadHeartbeat(SqlConnection conn, ref DateTime? lastRun, ref DateTime? lastCheck, ref string version) {
            // When the table is absent the batch returns no result set, so Read() is false and all
            // three values stay null. The updater then shows as not running.
            using (var cmd = new SqlCommand("IF OBJECT_ID(N'dbo.cuspemuUpdater', N'U') IS NOT NULL SELECT LastRun, LastCheck, Version FROM dbo.cuspemuUpdater WHERE Id = 1", conn))
            using (var r = cmd.ExecuteReader()) {
                if (r.Read()) {
                    if (!r.IsDBNull(0)) lastRun = r.GetDateTime(0);
                    if (!r.IsDBNull(1)) lastCheck = r.GetDateTime(1);
                    if (!r.IsDBNull(2)) version = r.GetString(2);
                }
            }
        }

        // cuspemuRelease from the latest updater (with Kind + RestartWebApi). An updater that predates either
        // column rejects the statement, so each level falls back: full -> no RestartWebApi -> PluginId/Version/Notes only.
        static void ReadReleases(SqlConnection conn, Dictionary<string, Dictionary<string, object>> into) {
            // Each fallback clears the dictionary first, so rows read before a failure never mix
            // with rows read at a lower column level. Only a SqlException falls back; the last
            // level's failure reaches State's outer catch.
            try { ReadReleaseRows(conn, into, true, true); } catch (SqlException) {
                into.Clear();
                try { ReadReleaseRows(conn, into, true, false); } catch (SqlException) {
                    into.Clear();
                    ReadReleaseRows(conn, into, false, false);   // PluginId, Version, ReleaseId, Notes only
                }
            }
        }

        static void ReadReleaseRows(SqlConnection conn, Dictionary<string, Dictionary<string, object>> into, bool withKind, bool withRestart) {
            var cols = withKind ? "PluginId, Version, ReleaseId, Notes, MinEasyjob, Kind" : "PluginId, Version, ReleaseId, Notes";
            if (withRestart) cols += ", RestartWebApi";
            using (var cmd = new SqlCommand("IF OBJECT_ID(N'dbo.cuspemuRelease', N'U') IS NOT NULL SELECT " + cols + " FROM dbo.cuspemuRelease", conn))
            using (var r = cmd.ExecuteReader()) {
                while (r.Read()) {
                    var kind = withKind && !r.IsDBNull(5) ? r.GetString(5) : "plugin";
                    var row = new Dictionary<string, object>();
                    row["version"] = r.GetString(1); row["releaseId"] = r.GetString(2);
                    row["notes"] = r.IsDBNull(3) ? "" : r.GetString(3);
                    row["kind"] = kind;
                    if (withKind) row["minEasyjob"] = r.IsDBNull(4) ? null : r.GetString(4);
                    if (withRestart) row["restartWebApi"] = !r.IsDBNull(6) && Convert.ToBoolean(r.GetValue(6));
                    // A later row with the same id and kind overwrites an earlier one, so only one
                    // release per "id|kind" survives. The table is read without ordering, so which
                    // row wins is not fixed.
                    into[r.GetString(0) + "|" + kind] = row;
                }
            }
        }

        // The Updater's most recent cuspemuUpdateRequest per plugin / service (used as {status, result, version}).
        static void ReadRequests(SqlConnection conn, Dictionary<string, Dictionary<string, object>> into) {
            // Falls back to the query without Kind when the column is missing; the dictionary is
            // cleared first so no partial rows remain.
            try { ReadRequestRows(conn, into, true); }
            catch (SqlException) { into.Clear(); ReadRequestRows(conn, into, false); }
        }

        // What's installed as Windows services + versions - so a service release that isn't installed yet shows as
        // "not installed" instead of "available". Table from the updater; absent until it's installed / run once.
        static void ReadInstalledServices(SqlConnection conn, Dictionary<string, string> into) {
            try {
                using (var cmd = new SqlCommand("IF OBJECT_ID(N'dbo.cuspemuInstalledService', N'U') IS NOT NULL SELECT PluginId, Version FROM dbo.cuspemuInstalledService", conn))
                using (var r = cmd.ExecuteReader()) {
                    while (r.Read()) {
                        // GetString throws on a null Version; the catch then logs and keeps the
                        // versions read so far.
                        var svcId = r.GetString(0); var v = r.GetString(1);
                        string seen;
                        // several rows for the same id: keep the newest version.
                        if (!into.TryGetValue(svcId, out seen) || IsNewer(v, seen)) into[svcId] = v;
                    }
                }
            } catch (Exception ex) { Shared.Log("Reading installed services failed: " + ex.Message); }
        }

        static void ReadRequestRows(SqlConnection conn, Dictionary<string, Dictionary<string, object>> into, bool withKind) {
            // Without a Kind column every request is read back as a plugin, so old service
            // requests show against the plugin key.
            var kindCol = withKind ? "Kind" : "'plugin' AS Kind";
            var part = withKind ? "PluginId, Kind" : "PluginId";
            // ROW_NUMBER partitioned by id (and kind, when present) with IdRequest DESC keeps only
            // the newest request. For example, requests 7 and 12 for the same plugin leave only
            // 12. Rows with a null PluginId, such as "check", are excluded.
            var sql = "IF OBJECT_ID(N'dbo.cuspemuUpdateRequest', N'U') IS NOT NULL SELECT PluginId, Status, Result, Version, Kind "
                    + "FROM (SELECT PluginId, Status, Result, Version, " + kindCol + ", ROW_NUMBER() OVER (PARTITION BY " + part + " ORDER BY IdRequest DESC) rn "
                    + "FROM dbo.cuspemuUpdateRequest WHERE PluginId IS NOT NULL) t WHERE rn = 1";
            using (var cmd = new SqlCommand(sql, conn))
            using (var r = cmd.ExecuteReader()) {
                while (r.Read()) {
                    var kind = r.IsDBNull(4) ? "plugin" : r.GetString(4);
                    into[r.GetString(0) + "|" + kind] = new Dictionary<string, object> {
                        { "status", r.GetString(1) }, { "result", r.IsDBNull(2) ? null : r.GetString(2) },
                        { "version", r.IsDBNull(3) ? null : r.GetString(3) } };
                }
            }
        }

        static void Insert(string action, string pluginId, string version, string kind, string by) {
            using (var conn = new SqlConnection(DataService.ConnectionString())) {
                conn.Open();
                // Make sure the table exists and has its Kind column - the Center may be deployed ahead of the updater.
                using (var ddl = new SqlCommand(
                    "IF OBJECT_ID(N'dbo.cuspemuUpdateRequest', N'U') IS NULL CREATE TABLE dbo.cuspemuUpdateRequest ( "
                    + "IdRequest int IDENTITY(1,1) NOT NULL PRIMARY KEY, Action nvarchar(20) NOT NULL, "
                    + "PluginId nvarchar(100) NULL, Version nvarchar(40) NULL, Kind nvarchar(20) NULL, "
                    + "RequestedBy nvarchar(100) NULL, RequestedAt datetime NOT NULL CONSTRAINT DF_cuspemuUpdReq_At DEFAULT GETDATE(), "
                    + "Status nvarchar(20) NOT NULL CONSTRAINT DF_cuspemuUpdReq_St DEFAULT 'pending', "
                    + "Result nvarchar(max) NULL, DoneAt datetime NULL); "
                    + "IF OBJECT_ID(N'dbo.cuspemuUpdateRequest', N'U') IS NOT NULL AND COL_LENGTH('dbo.cuspemuUpdateRequest','Kind') IS NULL "
                    + "ALTER TABLE dbo.cuspemuUpdateRequest ADD Kind nvarchar(20) NULL", conn))
                    ddl.ExecuteNonQuery();
                // cuspemuUpdateRequest.Version is nvarchar(40) - spec the Add size.
                using (var cmd = new SqlCommand("INSERT INTO dbo.cuspemuUpdateRequest (Action, PluginId, Version, Kind, RequestedBy) VALUES (@a, @p, @v, @k, @by)", conn)) {
                    // AddWithValue infers the type from the string; the other parameters are given
                    // fixed sizes matching the table's columns.
                    cmd.Parameters.AddWithValue("@a", action);
                    cmd.Parameters.Add("@p", SqlDbType.NVarChar, 100).Value = pluginId == null ? (object)DBNull.Value : pluginId;
                    cmd.Parameters.Add("@v", SqlDbType.NVarChar, 40).Value = version == null ? (object)DBNull.Value : version;
                    cmd.Parameters.Add("@k", SqlDbType.NVarChar, 20).Value = kind == null ? (object)DBNull.Value : kind;
                    cmd.Parameters.Add("@by", SqlDbType.NVarChar, 100).Value = by == null ? (object)DBNull.Value : by;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // True if `candidate` is a strictly newer dotted version than `current`.
        static bool IsNewer(string candidate, string current) {
            Version c, cur;
            // An unparsable candidate is never newer. An unparsable or missing current version
            // makes any parsable candidate newer: "1.2" vs null gives true, and "1.2" vs "1.10"
            // gives false.
            if (!Version.TryParse((candidate ?? "").Trim(), out c)) return false;
            if (!Version.TryParse((current ?? "").Trim(), out cur)) return true;
            return c > cur;
        }
    }

    // Extract the bundled web assets to a per-version cache and return its path.
    internal static class WebAssets {
        // Returns the folder to serve the web assets from: a "web-override" folder in Roaming,
        // else the bundled assets extracted to a per-version LocalAppData cache.
        public static string Folder() {
            var over = System.IO.Path.Combine(Shared.RoamingDir(), "web-override");
            // Only a folder that contains index.html overrides the bundled assets.
            if (System.IO.File.Exists(System.IO.Path.Combine(over, "index.html"))) {
                Shared.Log("Using web-override folder " + over);
                return over;
            }
            var asm = typeof(WebAssets).Assembly;
            var root = System.IO.Path.Combine(Shared.LocalDir(), "web");
            // The module version id changes with every build, so each build extracts to its own
            // folder and never reuses stale files.
            var dest = System.IO.Path.Combine(root, asm.ManifestModule.ModuleVersionId.ToString("N"));
            var marker = System.IO.Path.Combine(dest, ".complete");
            // The marker is written last, so an extraction that was interrupted has no marker and
            // is redone over the same folder.
            if (!System.IO.File.Exists(marker)) {
                System.IO.Directory.CreateDirectory(dest);
                foreach (var name in asm.GetManifestResourceNames()) {
                    // Only resources named "web/..." are extracted, with that four-character
                    // prefix removed. The remaining name is used as a flat file name in dest.
                    if (!name.StartsWith("web/")) continue;
                    using (var s = asm.GetManifestResourceStream(name))
                    using (var f = System.IO.File.Create(System.IO.Path.Combine(dest, name.Substring(4))))
                        s.CopyTo(f);
                }
                System.IO.File.WriteAllText(marker, DateTime.Now.ToString("o"));
            }
            return dest;
        }
    }
}
