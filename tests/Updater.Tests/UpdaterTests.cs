/*
 * Tests an updater that works through requests queued in a database table (check, update,
 * restartWebApi, uninstall), plus the file and parsing rules behind them. UpdaterTest gives each
 * test a random plugin id and a fresh folder tree under the temp folder, resets the shared Vendor
 * state, and deletes both afterwards. RequestTests insert one request row, run a single
 * Worker.Cycle, and then read the newest row's Status and Result. What the server answers is set
 * beforehand through Vendor.Offers and Vendor.Put or PutSigned. RuleTests call PluginFiles and
 * Client directly, without the request loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using RALSAVEL.Updater;
using Xunit;

namespace Updater.Tests
{
    // Each test has its own plugin id and Customizing folder (inside a folder of its own, so
    // nothing may escape into the temp folder), and removes its backups at the end.
    public abstract class UpdaterTest : IDisposable
    {
        /// <summary>
        /// "T" plus the first 8 hex digits of a GUID, such as "T3f2a9c1b". It names the DLL and the
        /// backup folders, which live under the shared Config.BackupRoot(), so tests running side
        /// by side don't touch each other's files.
        /// </summary>
        protected readonly string Id = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Customizing sits one level below this root, so files placed beside it (like outside.txt)
        /// show whether anything was written or deleted outside Folder.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        protected string Folder { get { return Path.Combine(Root, "Customizing"); } }
        /// <summary>
        /// The retire-list and uninstall tests refer to this DLL by its file name only.
        /// </summary>
        protected string DllPath { get { return Path.Combine(Folder, Config.AssemblyPrefix + Id + ".dll"); } }

        protected UpdaterTest()
        {
            // Creating Folder creates Root with it.
            Directory.CreateDirectory(Folder);
            // Vendor is reached through static members, so its offers, status and posted bodies
            // are reset before every test.
            Vendor.Reset();
        }

        public void Dispose()
        {
            // Backups are kept under Config.BackupRoot(), outside Root, so they are deleted
            // separately, for both Id and Id + "-service".
            Directory.Delete(Root, true);
            foreach (var backups in new[] { Path.Combine(Config.BackupRoot(), Id), Path.Combine(Config.BackupRoot(), Id + "-service") })
                if (Directory.Exists(backups)) Directory.Delete(backups, true);
        }
    }

    public sealed class RequestTests : UpdaterTest
    {
        /// <summary>
        /// The check test expects this key to appear in the body posted to the server.
        /// </summary>
        public RequestTests() { Db.Key("TEST-KEY"); }

        // Queues a request as the Center does, runs one cycle of the loop, and returns the
        // request's Status and Result.
        private object[] Request(string action, string pluginId, string kind)
        {
            Db.Exec("INSERT INTO dbo.cuspemuUpdateRequest (Action, PluginId, Kind, RequestedBy) VALUES (@a, @p, @k, 'test')",
                    "@a", action, "@p", pluginId, "@k", kind);
            Worker.Cycle(SqlStandIn.ConnectionString, Folder, false);
            // Ordering by IdRequest descending returns the row just queued, even when a test has
            // queued an earlier one.
            return Db.Row("SELECT TOP 1 Status, Result FROM dbo.cuspemuUpdateRequest ORDER BY IdRequest DESC");
        }

        // The server offers version 2 of this test's plugin, installed as version 1.
        private void Offer(bool extras, string retires)
        {
            // Make.Json turns the single quotes into JSON. The extras flag sets both restartWebApi
            // and hasExtras. retires is spliced in raw, so callers pass a JSON array literal such
            // as "[]".
            Vendor.Offers = Make.Json("{'updates':[{'pluginId':'" + Id + "','version':'2.0.0.0','releaseId':'r" + Id + "',"
                                      + "'installed':'1.0.0.0','notes':'New','minEasyjob':'6.0','restartWebApi':" + (extras ? "true" : "false")
                                      + ",'hasExtras':" + (extras ? "true" : "false") + ",'retires':" + retires + "}]}");
        }

        [Fact]
        public void CheckRequestStoresTheOffersAndTheHeartbeat()
        {
            File.WriteAllBytes(DllPath, Make.Dll("1.0.0.0"));
            Offer(true, "[]");
            Assert.Equal("done", Request("check", null, null)[0]);
            Assert.Contains(Make.Json("'key':'TEST-KEY','easyjobVersion':'6.1'"), Vendor.Posted);
            Assert.Contains(Make.Json("{'id':'" + Id + "','version':'1.0.0.0','kind':'plugin'}"), Vendor.Posted);

            var release = Db.Row("SELECT Version, ReleaseId, Notes, MinEasyjob, Kind, RestartWebApi FROM dbo.cuspemuRelease WHERE PluginId = @p", "@p", Id);
            // The first five columns are compared as a list, and RestartWebApi is checked on its
            // own through Convert.ToBoolean.
            Assert.Equal(new object[] { "2.0.0.0", "r" + Id, "New", "6.0", "plugin" }, new List<object>(release).GetRange(0, 5));
            Assert.True(Convert.ToBoolean(release[5]));
            var heartbeat = Db.Row("SELECT LastRun, LastCheck, Version FROM dbo.cuspemuUpdater WHERE Id = 1");
            Assert.InRange(Convert.ToDateTime(heartbeat[0]), DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.InRange(Convert.ToDateTime(heartbeat[1]), DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal("1.0.0.0", heartbeat[2]);
        }

        [Fact]
        public void CheckRequestFailsOnARefusalOrWithoutAKey()
        {
            // A 403 with a JSON error body must produce a Result that contains both the status
            // code and the server's error text.
            Vendor.Status = 403;
            Vendor.Offers = Make.Json("{'error':'This key is not valid.'}");
            var failed = Request("check", null, null);
            Assert.Equal("failed", failed[0]);
            Assert.Contains("server answered 403", (string)failed[1]);
            Assert.Contains("This key is not valid.", (string)failed[1]);

            // Once the key is removed, the check fails with exactly this message.
            Db.Key(null);
            Assert.Equal(new object[] { "failed", "No licence key is installed." }, Request("check", null, null));
        }

        [Fact]
        public void UpdateRequestInstallsTheSignedDllWithExtrasAndRetiredFiles()
        {
            File.WriteAllBytes(DllPath, Make.Dll("1.0.0.0"));
            Directory.CreateDirectory(Path.Combine(Folder, "webui"));
            File.WriteAllText(Path.Combine(Folder, "webui", "old.js"), "old");
            File.WriteAllText(Path.Combine(Root, "outside.txt"), "stays");
            // One retired path is inside Folder, one climbs out with "../", and one is the plugin
            // DLL's own name. Only webui/old.js goes away: it is moved into the backup as
            // retired/webui_old.js, outside.txt stays, and the DLL ends at 2.0.0.0.
            Offer(true, "['webui/old.js','../outside.txt','" + Path.GetFileName(DllPath) + "']");
            Vendor.PutSigned("/api/v1/release/r" + Id, Make.Dll("2.0.0.0"));
            Vendor.PutSigned("/api/v1/release/r" + Id + "/extras", Make.Zip("webui/new.js"));
            // RestartPending is cleared first so the final assertion shows that this update set
            // it.
            Db.Exec("UPDATE dbo.cuspemuUpdater SET RestartPending = 0 WHERE Id = 1");

            var done = Request("update", Id, "plugin");
            Assert.Equal("done", done[0]);
            Assert.Equal("2.0.0.0", PluginFiles.ReadVersion(DllPath));
            // The replaced DLL is expected under BackupRoot/Id/<old version>, here 1.0.0.0.
            var backup = Path.Combine(Config.BackupRoot(), Id, "1.0.0.0");
            Assert.Equal("1.0.0.0", PluginFiles.ReadVersion(Path.Combine(backup, Path.GetFileName(DllPath))));
            Assert.True(File.Exists(Path.Combine(Folder, "webui", "new.js")));
            Assert.False(File.Exists(Path.Combine(Folder, "webui", "old.js")));
            Assert.True(File.Exists(Path.Combine(backup, "retired", "webui_old.js")));
            Assert.True(File.Exists(Path.Combine(Root, "outside.txt")));
            // The WebApi can't be restarted here, so the Center is told to ask for it by hand.
            Assert.Contains("isn't installed on this machine", (string)done[1]);
            Assert.True(Convert.ToBoolean(Db.Row("SELECT RestartPending FROM dbo.cuspemuUpdater WHERE Id = 1")[0]));
        }

        [Theory]
        [InlineData("signature", "signature is not valid")]
        [InlineData("sha", "SHA-256 doesn't match")]
        public void UpdateRequestRefusesABadDownloadAndKeepsTheOldDll(string broken, string message)
        {
            File.WriteAllBytes(DllPath, Make.Dll("1.0.0.0"));
            Offer(false, "[]");
            var dll = Make.Dll("2.0.0.0");
            Vendor.Put("/api/v1/release/r" + Id, dll, broken == "sha" ? Vendor.Sha(new byte[1]) : Vendor.Sha(dll),
                       Vendor.Sign(dll, broken == "signature" ? new RSACryptoServiceProvider(2048) : Vendor.Key));

            var failed = Request("update", Id, "plugin");
            Assert.Equal("failed", failed[0]);
            Assert.Contains(message, (string)failed[1]);
            Assert.Equal("1.0.0.0", PluginFiles.ReadVersion(DllPath));
        }

        [Fact]
        public void ServiceUpdateRequestPlacesTheExeAndFailsWithoutServiceControl()
        {
            Vendor.Offers = Make.Json("{'updates':[{'pluginId':'" + Id + "','kind':'service','version':'2.0.0.0','releaseId':'s" + Id + "'}]}");
            Vendor.PutSigned("/api/v1/release/s" + Id, Make.Dll("2.0.0.0"));
            // Dispose removes only Root and the backups, not ServiceDir(Id), so the service folder
            // is deleted here even when an assertion fails.
            try
            {
                var failed = Request("update", Id, "service");
                Assert.Equal("failed", failed[0]);
                Assert.Contains("did not register after install", (string)failed[1]);
                Assert.Equal("2.0.0.0", PluginFiles.ReadVersion(PluginFiles.ServiceExe(Id)));
            }
            finally { Directory.Delete(PluginFiles.ServiceDir(Id), true); }
        }

        [Fact]
        public void RestartWebApiRequestFailsWhereTheServiceIsMissing()
        {
            var failed = Request("restartWebApi", "WebApi", null);
            Assert.Equal("failed", failed[0]);
            Assert.Contains("isn't installed on this machine", (string)failed[1]);
        }

        // Another plugin whose id starts with this one's has its service registered (in Mono's
        // registry here); it is not this plugin's service, so this one's folder goes.
        [Fact]
        public void UninstallRequestRemovesTheDllWithABackup()
        {
            File.WriteAllBytes(DllPath, Make.Dll("1.0.0.0"));
            Directory.CreateDirectory(PluginFiles.ServiceDir(Id));
            // The registered service belongs to id Id + "2", and its ImagePath points to that
            // plugin's exe with a "run" argument.
            var other = "SYSTEM\\CurrentControlSet\\Services\\RALSAVEL." + Id + "2";
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(other))
                key.SetValue("ImagePath", "\"" + PluginFiles.ServiceExe(Id + "2") + "\" run");
            try
            {
                var done = Request("uninstall", Id, null);
                Assert.Equal("done", done[0]);
                Assert.Contains("DLL 1.0.0.0 removed, service removed", (string)done[1]);
                Assert.False(File.Exists(DllPath));
                Assert.False(Directory.Exists(PluginFiles.ServiceDir(Id)));
                // Exactly one copy of the DLL must exist anywhere under this plugin's backup
                // folder.
                Assert.Single(Directory.GetFiles(Path.Combine(Config.BackupRoot(), Id), Path.GetFileName(DllPath), SearchOption.AllDirectories));
            }
            finally
            {
                // Removes the registry key, and the service folder in case the uninstall left it.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(other);
                if (Directory.Exists(PluginFiles.ServiceDir(Id))) Directory.Delete(PluginFiles.ServiceDir(Id), true);
            }
        }
    }

    public sealed class RuleTests : UpdaterTest
    {
        [Fact]
        public void ExtrasStayInsideTheFolder()
        {
            // Of six entries only ok/a.txt and /lead.txt count, giving 2. A "..", a "." segment,
            // an empty segment and a drive letter each cause an entry to be skipped, even where
            // the path would stay inside.
            var count = PluginFiles.InstallExtras(Folder, Make.Zip("ok/a.txt", "/lead.txt", "../up.txt", "a/./b.txt", "a//../c.txt", "C:/d.txt"));
            Assert.Equal(2, count);
            Assert.True(File.Exists(Path.Combine(Folder, "ok", "a.txt")));
            Assert.True(File.Exists(Path.Combine(Folder, "lead.txt")));   // a leading slash is dropped, not followed
            // Root must still hold only Customizing, and Folder only "ok" and lead.txt.
            Assert.Equal(new[] { "Customizing" }, Array.ConvertAll(Directory.GetFileSystemEntries(Root), Path.GetFileName));
            Assert.Equal(2, Directory.GetFileSystemEntries(Folder).Length);
        }

        [Fact]
        public void OffersAreReadLeniently()
        {
            // The bare 1 is skipped, leaving 2 offers. A missing kind defaults to "plugin", and
            // restartWebApi "1" reads as true while hasExtras "True" reads as false. A retires
            // string that isn't an array becomes empty, and empty or null items are dropped from
            // an array.
            Vendor.Offers = Make.Json("{'updates':[1,{'pluginId':'A','version':'2.0','size':12,'restartWebApi':'1','hasExtras':'True','retires':'x.js'},"
                                      + "{'pluginId':'B','kind':'service','retires':['a.js','',null]}]}");
            // A null version is posted as an empty string.
            var offers = Client.CheckForUpdates("K", null, new List<InstalledPlugin>());
            Assert.Equal(2, offers.Count);
            Assert.Equal("plugin", offers[0].Kind);
            Assert.Equal(12, offers[0].Size);
            Assert.True(offers[0].RestartWebApi);
            Assert.False(offers[0].HasExtras);
            Assert.Empty(offers[0].Retires);
            Assert.Equal("service", offers[1].Kind);
            Assert.Equal(new[] { "a.js" }, offers[1].Retires);
            Assert.Contains(Make.Json("'easyjobVersion':''"), Vendor.Posted);

            // A body with no updates array gives an empty list rather than an error.
            Vendor.Offers = "{}";
            Assert.Empty(Client.CheckForUpdates("K", null, new List<InstalledPlugin>()));
        }

        [Fact]
        public void ExtrasNeedTheirShaHeaderWhereTheDllFallsBackToTheOffer()
        {
            var bytes = new byte[] { 1, 2, 3 };
            var offer = new Offer { ReleaseId = Id, Sha256 = Vendor.Sha(bytes) };
            // Both downloads are served without a hash header. The DLL is checked against the
            // offer's Sha256 and passes, while the extras demand their own header and throw.
            Vendor.Put("/api/v1/release/" + Id, bytes, null, Vendor.Sign(bytes, Vendor.Key));
            Vendor.Put("/api/v1/release/" + Id + "/extras", bytes, null, Vendor.Sign(bytes, Vendor.Key));
            Assert.Equal(bytes, Client.DownloadVerified("K", offer));
            var e = Assert.Throws<Exception>(() => Client.DownloadVerifiedExtras("K", offer));
            Assert.Contains("extras' SHA-256 doesn't match", e.Message);
        }
    }
}
