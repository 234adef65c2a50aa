using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;

namespace RALSAVEL.Updater
{
    /// <summary>
    /// The service loop. The Updater meets the Center only in the host's database: it writes its
    /// heartbeat, the offered releases and the installed services, and answers the requests the
    /// Center queues in cuspemuUpdateRequest.
    /// </summary>
    internal static class Worker
    {
        private static readonly TimeSpan CycleEvery = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(4);

        // The tables the Updater writes, with the columns the Center reads, and the request table
        // as the Center's Insert creates it (either side may be the first to run).
        private const string Tables =
            "IF OBJECT_ID(N'dbo.cuspemuUpdater', N'U') IS NULL CREATE TABLE dbo.cuspemuUpdater ( "
            + "Id int NOT NULL PRIMARY KEY, LastRun datetime NULL, LastCheck datetime NULL, Version nvarchar(40) NULL, "
            + "RestartPending bit NOT NULL DEFAULT 0); "
            + "IF OBJECT_ID(N'dbo.cuspemuRelease', N'U') IS NULL CREATE TABLE dbo.cuspemuRelease ( "
            + "PluginId nvarchar(100) NOT NULL, Version nvarchar(40) NOT NULL, ReleaseId nvarchar(100) NOT NULL, Notes nvarchar(max) NULL, "
            + "MinEasyjob nvarchar(40) NULL, Kind nvarchar(20) NOT NULL, RestartWebApi bit NOT NULL DEFAULT 0); "
            + "IF OBJECT_ID(N'dbo.cuspemuInstalledService', N'U') IS NULL CREATE TABLE dbo.cuspemuInstalledService ( "
            + "PluginId nvarchar(100) NOT NULL, Version nvarchar(40) NOT NULL); "
            + "IF OBJECT_ID(N'dbo.cuspemuUpdateRequest', N'U') IS NULL CREATE TABLE dbo.cuspemuUpdateRequest ( "
            + "IdRequest int IDENTITY(1,1) NOT NULL PRIMARY KEY, Action nvarchar(20) NOT NULL, "
            + "PluginId nvarchar(100) NULL, Version nvarchar(40) NULL, Kind nvarchar(20) NULL, "
            + "RequestedBy nvarchar(100) NULL, RequestedAt datetime NOT NULL CONSTRAINT DF_cuspemuUpdReq_At DEFAULT GETDATE(), "
            + "Status nvarchar(20) NOT NULL CONSTRAINT DF_cuspemuUpdReq_St DEFAULT 'pending', "
            + "Result nvarchar(max) NULL, DoneAt datetime NULL)";

        private sealed class Request { public int Id; public string Action, PluginId, Kind; }

        /// <summary>Runs a cycle every few seconds until stop is set.</summary>
        public static void Run(string connectionString, string folder, WaitHandle stop)
        {
            Log.Write(Config.ServiceName + " " + Version() + " started; Customizing folder " + folder + ".");
            var nextCheck = DateTime.MinValue;
            do
            {
                // The check is due at start and then every few hours. A cycle that fails before it
                // (the database unreachable, say) leaves it due for the next cycle.
                var due = DateTime.Now >= nextCheck;
                try { Cycle(connectionString, folder, due); if (due) nextCheck = DateTime.Now + CheckEvery; }
                catch (Exception e) { Log.Write("The cycle failed: " + e.Message); }
            }
            while (!stop.WaitOne(CycleEvery));
            Log.Write(Config.ServiceName + " stopped.");
        }

        /// <summary>One cycle: the heartbeat, the pending requests oldest first, then the update
        /// check when it is due.</summary>
        public static void Cycle(string connectionString, string folder, bool checkDue)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                Execute(conn, Tables);
                // LastRun is local time, because the Center compares it with its own DateTime.Now.
                Execute(conn, "IF EXISTS (SELECT 1 FROM dbo.cuspemuUpdater WHERE Id = 1) "
                            + "UPDATE dbo.cuspemuUpdater SET LastRun = @now, Version = @v WHERE Id = 1 "
                            + "ELSE INSERT INTO dbo.cuspemuUpdater (Id, LastRun, Version, RestartPending) VALUES (1, @now, @v, 0)",
                        "@now", DateTime.Now, "@v", Version());

                // One request at a time, so a request queued while another runs is still taken up
                // in this cycle.
                Request request;
                while ((request = NextPending(conn)) != null) Handle(conn, folder, request);

                if (checkDue)
                {
                    string key;
                    try { Check(conn, folder, out key); }
                    catch (Exception e) { Log.Write("Update check: " + e.Message); }
                }
            }
        }

        private static Request NextPending(SqlConnection conn)
        {
            using (var cmd = new SqlCommand("SELECT TOP 1 IdRequest, Action, PluginId, Kind FROM dbo.cuspemuUpdateRequest "
                                          + "WHERE Status = 'pending' ORDER BY IdRequest", conn))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read()) return null;
                return new Request { Id = r.GetInt32(0), Action = r.GetString(1),
                                     PluginId = r.IsDBNull(2) ? null : r.GetString(2), Kind = r.IsDBNull(3) ? null : r.GetString(3) };
            }
        }

        // pending -> updating -> done or failed; the Result is what the Center shows.
        private static void Handle(SqlConnection conn, string folder, Request request)
        {
            Log.Write("Request " + request.Id + ": " + request.Action + (request.PluginId == null ? "" : " " + request.PluginId) + " ...");
            Execute(conn, "UPDATE dbo.cuspemuUpdateRequest SET Status = 'updating' WHERE IdRequest = @id", "@id", request.Id);
            string status = "done", result;
            try { result = Do(conn, folder, request); }
            catch (Exception e) { status = "failed"; result = e.Message; }
            Execute(conn, "UPDATE dbo.cuspemuUpdateRequest SET Status = @s, Result = @r, DoneAt = @now WHERE IdRequest = @id",
                    "@s", status, "@r", result, "@now", DateTime.Now, "@id", request.Id);
            Log.Write("Request " + request.Id + " " + status + ": " + result);
        }

        private static string Do(SqlConnection conn, string folder, Request request)
        {
            string key;
            switch (request.Action)
            {
                case "check": return "Checked for updates: " + Check(conn, folder, out key).Count + " offered.";
                case "update": return Update(conn, folder, request);
                case "restartWebApi": return PluginFiles.RestartWebApi();
                case "uninstall": return PluginFiles.Uninstall(folder, request.PluginId);
                default: throw new Exception("Unknown request '" + request.Action + "'.");
            }
        }

        // The offer comes from a fresh check, so only what the server offers now is installed.
        private static string Update(SqlConnection conn, string folder, Request request)
        {
            string key;
            var kind = string.IsNullOrEmpty(request.Kind) ? "plugin" : request.Kind;
            var offer = Check(conn, folder, out key).Find(delegate(Offer o)
                { return string.Equals(o.PluginId, request.PluginId, StringComparison.OrdinalIgnoreCase) && o.Kind == kind; });
            if (offer == null) throw new Exception("The server offers no update of " + request.PluginId + " (" + kind + ").");
            Log.Write("Downloading " + offer.PluginId + " " + offer.Version + " (" + kind + ") ...");
            var bytes = Client.DownloadVerified(key, offer);
            if (kind == "service")
            {
                PluginFiles.InstallService(offer.PluginId, offer.Version, bytes);
                return "Installed the " + offer.PluginId + " service " + offer.Version + ".";
            }

            PluginFiles.Install(folder, offer.PluginId, offer.Version, bytes);
            var result = "Installed " + offer.PluginId + " " + offer.Version + ".";
            if (offer.HasExtras)
                result += " " + PluginFiles.InstallExtras(folder, Client.DownloadVerifiedExtras(key, offer)) + " extra file(s) installed.";
            // The retired files are backed up beside the replaced DLL, under the version the
            // server was told is installed.
            var retired = PluginFiles.RemoveRetired(folder, offer.PluginId, offer.Installed, offer.Retires);
            if (retired > 0) result += " " + retired + " retired file(s) removed.";
            if (offer.RestartWebApi)
            {
                try { result += " " + PluginFiles.RestartWebApi(); }
                catch (Exception e)
                {
                    // The Center then tells the customer to restart the WebApi by hand.
                    Execute(conn, "UPDATE dbo.cuspemuUpdater SET RestartPending = 1 WHERE Id = 1");
                    Log.Write("The WebApi needs a restart by hand: " + e.Message);
                    result += " " + e.Message + " The WebApi needs a restart by hand.";
                }
            }
            return result;
        }

        /// <summary>The update check: sends the installed key, modules and host version to the
        /// vendor's server and stores its offers. Throws with the reason when it can't.</summary>
        private static List<Offer> Check(SqlConnection conn, string folder, out string key)
        {
            key = Scalar(conn, "IF OBJECT_ID(N'dbo.cuspemuLicense', N'U') IS NOT NULL "
                             + "SELECT TOP 1 LicenseKey FROM dbo.cuspemuLicense ORDER BY Updated DESC, IdLicense DESC");
            if (string.IsNullOrEmpty(key)) throw new Exception("No licence key is installed.");
            var services = PluginFiles.ScanServices();
            var installed = PluginFiles.Scan(folder);
            installed.AddRange(services);
            var offers = Client.CheckForUpdates(key, Scalar(conn, "SELECT Value FROM Properties WHERE Name = 'Version'"), installed);

            // Each check replaces the earlier offers and the list of installed services.
            Execute(conn, "DELETE FROM dbo.cuspemuRelease");
            foreach (var o in offers)
                Execute(conn, "INSERT INTO dbo.cuspemuRelease (PluginId, Version, ReleaseId, Notes, MinEasyjob, Kind, RestartWebApi) "
                            + "VALUES (@p, @v, @r, @n, @m, @k, @w)",
                        "@p", o.PluginId, "@v", o.Version, "@r", o.ReleaseId, "@n", o.Notes, "@m", o.MinEasyjob, "@k", o.Kind,
                        "@w", o.RestartWebApi);
            Execute(conn, "DELETE FROM dbo.cuspemuInstalledService");
            foreach (var s in services)
                Execute(conn, "INSERT INTO dbo.cuspemuInstalledService (PluginId, Version) VALUES (@p, @v)", "@p", s.Id, "@v", s.Version);
            Execute(conn, "UPDATE dbo.cuspemuUpdater SET LastCheck = @now WHERE Id = 1", "@now", DateTime.Now);
            Log.Write("Checked for updates: " + installed.Count + " module(s) installed, " + offers.Count + " update(s) offered.");
            return offers;
        }

        // The values go in as parameters, given as name, value, name, value ...
        private static void Execute(SqlConnection conn, string sql, params object[] args)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                for (var i = 0; i < args.Length; i += 2) cmd.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        private static string Scalar(SqlConnection conn, string sql)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                var v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? null : Convert.ToString(v);
            }
        }

        private static string Version()
        {
            return FileVersionInfo.GetVersionInfo(typeof(Worker).Assembly.Location).FileVersion;
        }
    }
}
