/*
 * Gives the Updater tests a local update server, a prepared database and test files. Vendor starts
 * an HttpListener on first use and sets the environment variables that send the Updater there and
 * make it trust the test key. It serves, on a background thread, whatever the static fields and
 * Put hold; Offers and Status only get their defaults from Reset. Db creates the licence and
 * property tables once, runs one Updater cycle and offers small SQL helpers. Make builds assembly
 * bytes, zip archives and JSON from single-quoted text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RALSAVEL.Updater;
using Xunit;

// The tests share the environment variables, the vendor server and the database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    // The vendor's update server for these tests, on 127.0.0.1: answers the check with Offers and
    // serves the files a test puts up, signed with a test key the Updater is pointed at.
    internal static class Vendor
    {
        /// <summary>
        /// Generated per run; only its public half is handed to the Updater.
        /// </summary>
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        public static string Offers;
        public static int Status;
        public static string Posted;   // the last check's request body
        private static readonly Dictionary<string, string[]> Headers = new Dictionary<string, string[]>();
        private static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        private static readonly HttpListener Listener = new HttpListener();

        static Vendor()
        {
            // The port comes from FreePort, whose listener has already been closed, so
            // HttpListener can take it.
            var url = "http://127.0.0.1:" + StandIn.FreePort();
            Listener.Prefixes.Add(url + "/");
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("RALSAVEL_UPDATER_URL", url);
            // ToXmlString(false) exports only the public key.
            Environment.SetEnvironmentVariable("RALSAVEL_UPDATER_RELEASE_KEY", Key.ToXmlString(false));
        }

        public static void Reset() { Offers = "{\"updates\":[]}"; Status = 200; Files.Clear(); Headers.Clear(); }

        // A file at path with its SHA-256 and signature headers; null leaves a header out.
        public static void Put(string path, byte[] bytes, string sha, string signature)
        {
            Files[path] = bytes;
            Headers[path] = new[] { sha, signature };
        }

        /// <summary>
        /// The usual case, where both headers match the bytes; Put with a null or different value
        /// gives a missing or wrong header.
        /// </summary>
        public static void PutSigned(string path, byte[] bytes) { Put(path, bytes, Sha(bytes), Sign(bytes, Key)); }

        /// <summary>
        /// Upper-case hex without dashes: BitConverter gives AB-CD, which becomes ABCD.
        /// </summary>
        public static string Sha(byte[] bytes) { return BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", ""); }
        /// <summary>
        /// SHA-256 with PKCS#1 v1.5 padding, as RSACryptoServiceProvider signs, in standard Base64.
        /// </summary>
        public static string Sign(byte[] bytes, RSACryptoServiceProvider key) { return Convert.ToBase64String(key.SignData(bytes, "SHA256")); }

        private static void Serve()
        {
            // Handles one request at a time for the life of the process; the thread is a
            // background one, so it never holds the process open.
            while (true)
            {
                var ctx = Listener.GetContext();
                var path = ctx.Request.Url.AbsolutePath;
                byte[] body;
                if (ctx.Request.HttpMethod == "POST" && path == "/api/v1/updates")
                {
                    // The check's body is kept for tests to assert on; Status and Offers answer it
                    // whatever it contains.
                    using (var r = new StreamReader(ctx.Request.InputStream)) Posted = r.ReadToEnd();
                    ctx.Response.StatusCode = Status;
                    body = Encoding.UTF8.GetBytes(Offers);
                }
                else if (Files.TryGetValue(path, out body))
                {
                    if (Headers[path][0] != null) ctx.Response.AddHeader("X-RALSAVEL-Sha256", Headers[path][0]);
                    if (Headers[path][1] != null) ctx.Response.AddHeader("X-RALSAVEL-Signature", Headers[path][1]);
                }
                else { ctx.Response.StatusCode = 404; body = new byte[0]; }
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }
    }

    // The host database in the SQL Server stand-in, with a licence key and the host's version.
    internal static class Db
    {
        static Db()
        {
            Exec("CREATE TABLE dbo.cuspemuLicense (IdLicense int IDENTITY(1,1) NOT NULL PRIMARY KEY, LicenseKey nvarchar(max) NOT NULL, "
               + "Updated datetime NOT NULL DEFAULT GETDATE())");
            Exec("CREATE TABLE dbo.Properties (Name nvarchar(100) NOT NULL PRIMARY KEY, Value nvarchar(max) NULL)");
            Exec("INSERT INTO dbo.Properties (Name, Value) VALUES ('Version', '6.1')");
            // The Updater's first cycle creates its tables and the request table.
            Worker.Cycle(SqlStandIn.ConnectionString, Path.GetTempPath(), false);
        }

        public static void Key(string key)
        {
            Exec("DELETE FROM dbo.cuspemuLicense");
            // Key(null) leaves the table empty, which gives a database without a licence.
            if (key != null) Exec("INSERT INTO dbo.cuspemuLicense (LicenseKey) VALUES (@k)", "@k", key);
        }

        public static void Exec(string sql, params object[] args) { Row(sql, args); }

        // The first row's values, or null.
        public static object[] Row(string sql, params object[] args)
        {
            using (var conn = new SqlConnection(SqlStandIn.ConnectionString))
            using (var cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                // args alternate name and value: Exec(sql, "@k", key) adds one parameter, and a
                // null value goes in as DBNull.
                for (var i = 0; i < args.Length; i += 2) cmd.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
                using (var r = cmd.ExecuteReader())
                {
                    // A statement without a result set also ends here, which is how Exec works for
                    // table creation and inserts.
                    if (!r.Read()) return null;
                    var values = new object[r.FieldCount];
                    r.GetValues(values);
                    return values;
                }
            }
        }
    }

    internal static class Make
    {
        // A real (empty) .NET assembly with the given version.
        public static byte[] Dll(string version)
        {
            // A fresh name per call keeps dynamic assemblies and temp files of the same version
            // apart.
            var name = "T" + Guid.NewGuid().ToString("N");
            var dir = Path.GetTempPath();
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name) { Version = new Version(version) },
                                                                   AssemblyBuilderAccess.Save, dir);
            ab.DefineDynamicModule(name, name + ".dll");
            // AssemblyBuilderAccess.Save writes the file into dir; it is then read into memory and
            // deleted.
            ab.Save(name + ".dll");
            var path = Path.Combine(dir, name + ".dll");
            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        /// <summary>
        /// Each entry holds its own name as text: Zip("a.dll") gives one entry, a.dll, containing
        /// the text a.dll.
        /// </summary>
        public static byte[] Zip(params string[] names)
        {
            using (var ms = new MemoryStream())
            {
                // The archive is disposed before ToArray, because ZipArchive writes its central
                // directory only on disposal.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                    foreach (var n in names)
                        using (var w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write(n);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Json("{'v':1}") gives {"v":1}; any apostrophe in the text becomes a double quote too.
        /// </summary>
        public static string Json(string singleQuoted) { return singleQuoted.Replace('\'', '"'); }
    }
}
