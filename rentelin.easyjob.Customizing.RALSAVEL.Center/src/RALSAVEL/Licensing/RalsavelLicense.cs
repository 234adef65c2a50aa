using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace RALSAVEL.Licensing
{
    // License keys for the easyjob add-ons from RALSAVEL.
    //
    //   "RALSAVEL1." + base64url(UTF-8 of the payload JSON) + "." + base64url(
    //              RSA-PKCS1-SHA256 over the ASCII bytes of "RALSAVEL1.<body>" )
    //
    // Whitespace in a key is removed before anything else.
    //
    // The SIGNED TEXT is the prefix, a dot and the still-encoded body - not the JSON.
    internal static class RalsavelLicense
    {
        public const string Prefix = "RALSAVEL1";
        public const int KeySize = 3072;
        public const int DefaultGraceDays = 30;
        public const int NoLicenseGraceDays = 7;

        // The RSA public key (.NET ToXmlString(false)) that verifies license keys.
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>x8NLLAf06a5xw5vePXoj3wWCyPjvmjFa6ttZZlYEgAXHQoImdcGoGq3dfJJ/57C2khQADZnAQ37LCXJtAPq5G/JN5DnjEdk4H8G5BKzavqBsQZenm6V8OSe923pvkpQW296Rjp6dSg/8kxh7hkGyhjvUg2NzE9K2HDGWayMWvy1wzZyxPUOqAtSvb4ibSIiVDqjVRR9nX8Ja6RNkf5P6xOTlwh+WAsFLU7eDdHp3BK1MdkET9nhRz5mp+pRVz3pIDbuBr/PeT17+qCNQ66uU8iM1bWO2gDhLlEzh5K6dpYBHHRMPCsCW7cdf3mXtR2qm14xNlqE2xoVUnTFOrOf+s/4Lx/IKWL+y2uERRXNQugfxseszClsQm3Mo0ylf+fLbV2s67EUHFri30lLB+JDxjztIoOSVYQkVWIG/ot0DUZGGmUsgNe5seHtISamoj68Mnnge9fjRaoSrcasiSJSIe7PUQ9SrsdwLZZzj4+6r/KZkB60pKFx0/7GdhOZhs+CF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // The RALSAVEL_LICENSE_URL environment variable, when set, replaces the server's base address.
        public static string CheckUrl
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("RALSAVEL_LICENSE_URL");
                return (string.IsNullOrEmpty(env) ? "https://license.ralsavel.example" : env.TrimEnd('/')) + "/api/v1/license/refresh";
            }
        }

        // The online check goes to RALSAVEL at most this often. The last attempt is kept in the
        // database, with an atomic claim so that several logins at once still ask only once.
        private const int DailyCheckHours = 20;

        // -----------------------------------------------------------------
        // Signing.
        // -----------------------------------------------------------------

        // Issue one key: sign `payloadJson` into a "RALSAVEL1.xxx.yyy" string. Checks the payload
        // makes sense first.
        public static string CreateKey(string payloadJson, RSA privateKey)
        {
            // Check the payload, then sign its normalised form.
            ParsePayload(payloadJson);
            // The JSON is parsed and written back with MiniJson before it is signed. The key
            // therefore carries the form MiniJson writes, not the caller's formatting, and
            // ParsePayload above has already rejected content that Decode would refuse.
            string body = MiniJson.Write(MiniJson.Parse(payloadJson));
            string signed = Prefix + "." + B64UrlEncode(Encoding.UTF8.GetBytes(body));
            // Encoding.ASCII is enough here because the prefix, the dot and base64url text are all
            // ASCII. It must match the encoding used in Decode.
            byte[] sig = privateKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return signed + "." + B64UrlEncode(sig);
        }

        // -----------------------------------------------------------------
        // Reading a key. No database, no clock - the decision is a function of its inputs.
        // -----------------------------------------------------------------

        // Decode and verify `key`.
        //
        // Returns null - with `problem` and `detail` set - when there is no usable payload:
        // the key is missing, ill-formed or not signed by the right key. Plugin-level
        // questions are NOT asked here; that needs the payload.
        public static LicensePayload Decode(string key, RSA publicKey, out LicenseProblem problem, out string detail)
        {
            // Whitespace is stripped before the split, so a key that was wrapped over several
            // lines or pasted with spaces still verifies. The signature never covers whitespace,
            // because none can appear in base64url text.
            key = key == null ? "" : RemoveWhitespace(key);
            if (key.Length == 0)
            {
                problem = LicenseProblem.NoKey;
                detail  = "No RALSAVEL license key is installed.";
                return null;
            }

            var parts = key.Split('.');
            if (parts.Length != 3 || parts[0] != Prefix)
            {
                problem = LicenseProblem.BadFormat;
                detail  = "The license key must look like RALSAVEL1.xxx.yyy.";
                return null;
            }

            byte[] body, sig;
            try
            {
                body = B64UrlDecode(parts[1]);
                sig  = B64UrlDecode(parts[2]);
            }
            catch (FormatException)
            {
                problem = LicenseProblem.BadFormat;
                detail  = "The license key contains characters that don't belong in it.";
                return null;
            }

            bool genuine = false;
            if (publicKey != null)
            {
                // The signature covers the prefix, a dot and the body exactly as it appears in the
                // key, not the decoded JSON. Re-encoding the body in any other way, even to the
                // same bytes, would break verification.
                try { genuine = publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch (CryptographicException) { genuine = false; }
            }
            if (!genuine)
            {
                problem = LicenseProblem.BadSignature;
                detail  = publicKey == null
                    ? "This plugin build has no RALSAVEL license public key."
                    : "The license key's signature is not valid. The key was changed, or not issued by RALSAVEL.";
                return null;
            }

            LicensePayload payload;
            try { payload = ParsePayload(Encoding.UTF8.GetString(body)); }
            catch (FormatException e)
            {
                problem = LicenseProblem.BadFormat;
                detail  = "The license key's content is not valid: " + e.Message;
                return null;
            }

            problem = LicenseProblem.None;
            detail  = null;
            return payload;
        }

        // The license behind a key, with today and the state of the install applied.
        //
        // `problemFirstSeen` is the date the current problem was first seen for this
        // plugin - null means there was no problem before now - so the grace period can
        // count from first sight.
        public static LicenseResult Evaluate(string key, string pluginId, string customerCode, string zipCode,
                                             DateTime today, DateTime? problemFirstSeen, DateTime? buildDate,
                                             bool revoked, RSA publicKey)
        {
            // Only the date matters from here on. Without this, a time of day would change every
            // day count.
            today = today.Date;

            var result = new LicenseResult();
            LicenseProblem problem;
            string detail;
            result.Payload = Decode(key, publicKey, out problem, out detail);

            if (result.Payload != null)
            {
                // The customer and the zip code are checked before the plugin list. A key for
                // another company reports WrongCustomer even if it lists the plugin.
                if (!SameText(result.Payload.CustomerCode, customerCode) || !SameZip(result.Payload.ZipCode, zipCode))
                {
                    problem = LicenseProblem.WrongCustomer;
                    detail  = "The license key is for Customer Code " + result.Payload.CustomerCode + " / Zip Code " + result.Payload.ZipCode
                            + ", but this easyjob is activated for " + Show(customerCode) + " / " + Show(zipCode) + ".";
                }
                else
                {
                    result.Grant = result.Payload.Find(pluginId);
                    if (result.Grant == null)
                    {
                        problem = LicenseProblem.PluginNotLicensed;
                        detail  = "The license doesn't include " + pluginId + ".";
                    }
                    else if (revoked)
                    {
                        problem = LicenseProblem.Revoked;
                        detail  = "RALSAVEL has withdrawn this license.";
                    }
                    else if (result.Grant.Type == "subscription" && today > SubscriptionEnd(result))
                    {
                        problem = LicenseProblem.Expired;
                        detail  = result.Grant.ValidUntil.HasValue
                                ? "The subscription for " + pluginId + " ended on " + Day(result.Grant.ValidUntil.Value) + "."
                                : "The license key for " + pluginId + " needed renewing by " + Day(result.Payload.RenewBy.Value) + ".";
                    }
                }
            }

            result.Problem = problem;
            if (problem == LicenseProblem.None)
            {
                result.Status = LicenseStatus.Valid;
                if (result.Grant.Type == "subscription")
                {
                    // Example: the grant ends 2027-09-30 and today is 2027-09-20, so DaysLeft is
                    // 10.
                    result.DaysLeft = (SubscriptionEnd(result) - today).Days;
                    result.Message  = result.Grant.ValidUntil.HasValue
                                    ? pluginId + " is licensed until " + Day(result.Grant.ValidUntil.Value) + "."
                                    : pluginId + " is licensed until cancelled. The key renews by " + Day(result.Payload.RenewBy.Value) + ".";
                }
                else
                {
                    // -1 means "no end date". It is used for perpetual grants and for ErrorResult.
                    result.DaysLeft = -1;
                    result.Message  = pluginId + " is licensed (one-time purchase).";

                    // A perpetual licence keeps working; the included updates end on a date,
                    // and a build released after it is flagged.
                    //
                    // Needs a build date - without one there is nothing to compare.
                    if (result.Grant.UpdatesUntil.HasValue && buildDate.HasValue)
                    {
                        DateTime released = buildDate.Value;
                        // Only the date part of the build counts. A build made on the UpdatesUntil
                        // day itself is still covered.
                        if (released.Date > result.Grant.UpdatesUntil.Value)
                        {
                            result.UpdatesExpired = true;
                            result.Message += " This version was released after the included updates ended on "
                                            + Day(result.Grant.UpdatesUntil.Value) + ".";
                        }
                    }
                }
                return result;
            }

            // No usable key, or a key for another customer: the short grace period.
            bool immediate = result.Payload == null || problem == LicenseProblem.WrongCustomer;
            // A payload that cannot be used, or that belongs to another customer, carries no
            // GraceDays that can be relied on, so the fixed NoLicenseGraceDays applies.
            int graceDays  = immediate ? NoLicenseGraceDays : result.Payload.GraceDays;

            // Where the count starts depends on what the problem is.
            //
            // A subscription that has run out counts from the day after its end date.
            // Everything else counts from when the problem was first seen.
            DateTime start;
            // For Expired the count runs from the end date, whatever the state table says. A key
            // that was already expired when first installed can therefore have less grace left, or
            // none.
            if (problem == LicenseProblem.Expired)
                start = SubscriptionEnd(result).AddDays(1);
            else
                start = problemFirstSeen.HasValue ? problemFirstSeen.Value.Date : today;
            // The start is never later than today, so DaysLeft never exceeds graceDays. This still
            // holds if a stored FirstSeen lies in the future of the local clock.
            if (start > today) start = today;

            // Example: a subscription ends 2027-09-30 with graceDays 30, so the count starts
            // 2027-10-01. On 2027-10-05 this gives 2027-10-31 minus 2027-10-05, which is 26 days
            // left. On 2027-10-31 it gives 0, which means Disabled.
            result.DaysLeft = (start.AddDays(graceDays) - today).Days;

            if (result.DaysLeft > 0)
            {
                result.Status  = LicenseStatus.Warning;
                result.Message = detail + " " + pluginId + " stops working in " + result.DaysLeft
                               + (result.DaysLeft == 1 ? " day." : " days.");
            }
            else
            {
                // The difference is negative once the grace period is past, so it is clamped to 0
                // for display.
                result.DaysLeft = 0;
                result.Status   = LicenseStatus.Disabled;
                result.Message  = detail + " " + pluginId + " is switched off.";
            }
            return result;
        }

        // End date of the licensed period of a subscription grant. The key's own renewBy
        // fills in when the grant has none.
        private static DateTime SubscriptionEnd(LicenseResult r)
        {
            return r.Grant.ValidUntil.HasValue ? r.Grant.ValidUntil.Value : r.Payload.RenewBy.Value;
        }

        // A check that could not run says so as a warning, rather than reading as no problem.
        public static LicenseResult ErrorResult(string pluginId, Exception ex)
        {
            return new LicenseResult { Status = LicenseStatus.Warning, Problem = LicenseProblem.Error, DaysLeft = -1,
                Message = "The RALSAVEL license for " + pluginId + " could not be checked: " + ex.Message };
        }

        // -----------------------------------------------------------------
        // Parsing and validating the payload. Rejects bad input with FormatException.
        // -----------------------------------------------------------------

        public static LicensePayload ParsePayload(string json)
        {
            var o = MiniJson.Parse(json) as Dictionary<string, object>;
            if (o == null) throw new FormatException("the payload is not a JSON object.");

            var p = new LicensePayload();
            p.Version = (int) Number(o, "v", true);
            // The cast truncates, so 1.5 reads as version 1.
            if (p.Version != 1) throw new FormatException("unsupported payload version " + p.Version + ".");

            p.LicenseId     = Text(o, "licenseId", true);
            p.Customer      = Text(o, "customer", false);
            p.CustomerCode  = Text(o, "customerCode", true);
            p.ZipCode       = Text(o, "zipCode", true);
            p.Brand         = Text(o, "brand", false);
            p.Issued        = Date(o, "issued", true).Value;
            double grace    = Number(o, "graceDays", false);
            // A missing, zero or negative graceDays falls back to DefaultGraceDays. A fraction is
            // truncated, so 7.9 becomes 7.
            p.GraceDays     = grace > 0 ? (int) grace : DefaultGraceDays;
            p.RenewBy       = Date(o, "renewBy", false);

            var plugins = Get(o, "plugins") as List<object>;
            if (plugins == null || plugins.Count == 0)
                throw new FormatException("\"plugins\" must be a non-empty list.");

            foreach (var item in plugins)
            {
                var g = item as Dictionary<string, object>;
                if (g == null) throw new FormatException("every entry in \"plugins\" must be an object.");

                var grant = new PluginGrant();
                grant.Id          = Text(g, "id", true);
                grant.Type        = Text(g, "type", true);
                grant.ValidFrom   = Date(g, "validFrom", false);
                // The grant's own end date; without one, renewBy runs the subscription to its
                // end and the key has to come back by then.
                grant.ValidUntil  = Date(g, "validUntil", false);
                grant.UpdatesUntil = Date(g, "updatesUntil", false);

                // Type is compared case-sensitively. "Subscription" is rejected below, which is
                // why Evaluate can compare against the exact lowercase strings.
                if (grant.Type == "subscription")
                {
                    if (!grant.ValidUntil.HasValue && !p.RenewBy.HasValue)
                        throw new FormatException("plugin " + grant.Id
                            + ": a subscription without \"validUntil\" runs until cancelled, so the key needs \"renewBy\".");
                }
                else if (grant.Type != "perpetual")
                    throw new FormatException("plugin " + grant.Id + ": \"type\" must be \"subscription\" or \"perpetual\".");

                // The check runs against grants already added, so the second entry with an id is
                // the one reported.
                if (p.Find(grant.Id) != null)
                    throw new FormatException("plugin " + grant.Id + " is listed twice.");
                p.Plugins.Add(grant);
            }
            return p;
        }

        // -----------------------------------------------------------------
        // base64url - JWT-style: no padding characters, '-' and '_' instead of '+' and '/'.
        // -----------------------------------------------------------------

        internal static string B64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static byte[] B64UrlDecode(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            // Base64url drops the '=' padding, so it is restored from the length. 1 byte encodes
            // to 2 characters, which needs "=="; 2 bytes encode to 3 characters, which needs "=".
            // A remainder of 1 can never come from real data.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "=";  break;
                case 1: throw new FormatException("bad base64url length.");
            }
            return Convert.FromBase64String(s);
        }

        private static bool SameText(string a, string b)
        {
            // Surrounding spaces and letter case do not matter, but inner spaces in the customer
            // code do, unlike the zip code.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // Whitespace in a Zip Code is ignored, and letters are compared without regard to case.
        private static bool SameZip(string a, string b)
        {
            return string.Equals(RemoveWhitespace(a ?? ""), RemoveWhitespace(b ?? ""), StringComparison.OrdinalIgnoreCase);
        }

        private static string RemoveWhitespace(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
                if (!char.IsWhiteSpace(c)) sb.Append(c);
            return sb.ToString();
        }

        private static string Show(string s) { return string.IsNullOrEmpty(s) ? "(empty)" : s; }
        private static string Day(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        private static object Get(Dictionary<string, object> o, string name)
        {
            object v; return o.TryGetValue(name, out v) ? v : null;
        }

        private static string Text(Dictionary<string, object> o, string name, bool required)
        {
            object v = Get(o, name);
            // A present value of the wrong JSON type is an error even when the field is optional.
            // Only absence yields null.
            if (v != null && !(v is string)) throw new FormatException("\"" + name + "\" must be text.");
            var s = (string) v;
            if (required && (s == null || s.Trim().Length == 0))
                throw new FormatException("\"" + name + "\" is missing or empty.");
            return s;
        }

        private static double Number(Dictionary<string, object> o, string name, bool required)
        {
            object v = Get(o, name);
            if (v is double) return (double) v;
            // An optional number that is absent reads as 0. Callers such as graceDays treat 0 as
            // "use the default".
            if (v != null || required) throw new FormatException("\"" + name + "\" must be a number.");
            return 0;
        }

        private static DateTime? Date(Dictionary<string, object> o, string name, bool required)
        {
            string s = Text(o, name, required);
            if (s == null) return null;
            DateTime d;
            // Only the exact yyyy-MM-dd form is accepted. The result is midnight with an
            // unspecified Kind, which compares directly against DateTime.Today.Date.
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                throw new FormatException("\"" + name + "\" must be a date like 2027-09-30.");
            return d;
        }

        // -----------------------------------------------------------------
        // The easyjob end: read the current key from the database, cache the result so
        // the check runs once per plugin per day, not on every menu redraw.
        // -----------------------------------------------------------------

        private static readonly object CacheLock = new object();
        private static readonly Dictionary<string, LicenseResult> Cache =
            new Dictionary<string, LicenseResult>(StringComparer.OrdinalIgnoreCase);

        // Whether the license tables have been made sure of in this process.
        private static bool _tablesChecked;

        // The day the cache belongs to.
        private static DateTime _cacheDay = DateTime.MinValue;

        public static LicenseResult Check(string pluginId)
        {
            // The cache is cleared on the first call of each day, so a long-running process
            // still notices a key installed or a subscription lapsed since yesterday.
            lock (CacheLock)
            {
                // DateTime.Today is local time, so the cache rolls over at local midnight.
                if (_cacheDay != DateTime.Today) { Cache.Clear(); _cacheDay = DateTime.Today; }
                LicenseResult cached;
                // CheckNow runs inside the lock, so concurrent callers wait on one database round
                // trip instead of racing on the cache and the state table.
                if (Cache.TryGetValue(pluginId, out cached)) return cached;

                try
                {
                    var result = CheckNow(pluginId, true);
                    // Only results that CheckNow returned are cached. An exception becomes an
                    // uncached ErrorResult.
                    Cache[pluginId] = result;
                    return result;
                }
                catch (Exception ex)
                {
                    // Never cached, so the next attempt may succeed.
                    return ErrorResult(pluginId, ex);
                }
            }
        }

        // The license as it stands now, without recording a problem it finds.
        public static LicenseResult Peek(string pluginId)
        {
            // Peek neither reads nor fills the cache and writes no state row, so it can show a
            // key's effect without starting a grace period.
            try   { return CheckNow(pluginId, false); }
            catch (Exception ex) { return ErrorResult(pluginId, ex); }
        }

        // Forget the cache - after an admin installs a new key, so the menu reflects it
        // without restarting easyjob.
        public static void ClearCache()
        {
            lock (CacheLock) { Cache.Clear(); }
        }

        private static LicenseResult CheckNow(string pluginId, bool recordProblem)
        {
            // The activation the key has to match.
            string customerCode = null, zipCode = null;
            // With no activation, both codes stay null. The payload requires both codes to be
            // non-empty, so Evaluate then reports WrongCustomer.
            var act = rentelin.easyjob.Settings.Session.PrgSet.Firmendaten;  // ActivationInfo
            if (act != null)
            {
                customerCode = act.CustomerCode;
                zipCode      = act.ZipCode;
            }

            using (var conn = new System.Data.SqlClient.SqlConnection(rentelin.Framework.Data.DataService.ConnectionString()))
            {
                conn.Open();
                EnsureTables(conn);

                // The key that applies is the newest one, by Updated and then IdLicense.
                string key = null;
                bool revoked = false;
                using (var cmd = new System.Data.SqlClient.SqlCommand(
                    "SELECT TOP 1 LicenseKey, Revoked FROM dbo.cuspemuLicense ORDER BY Updated DESC, IdLicense DESC", conn))
                using (var reader = cmd.ExecuteReader())
                    if (reader.Read()) { key = reader.IsDBNull(0) ? null : reader.GetString(0); revoked = !reader.IsDBNull(1) && reader.GetBoolean(1); }

                // Called per plugin, so look up this one's state rather than all of them.
                DateTime? firstSeen = null;
                string problem = null;
                using (var cmd = new System.Data.SqlClient.SqlCommand("SELECT Problem, FirstSeen FROM dbo.cuspemuLicenseState WHERE PluginId = @P", conn))
                {
                    cmd.Parameters.Add("@P", System.Data.SqlDbType.NVarChar, 100).Value = pluginId;
                    using (var reader = cmd.ExecuteReader())
                        if (reader.Read()) { problem = reader.GetString(0); firstSeen = reader.GetDateTime(1); }
                }

                LicenseResult result;
                // The key object is disposed after Evaluate. Evaluate keeps no reference to it.
                using (RSA pk = LoadPublicKey())
                    result = Evaluate(key, pluginId, customerCode, zipCode, DateTime.Today, firstSeen, BuildDate(), revoked, pk);

                if (recordProblem)
                {

                if (result.Problem == LicenseProblem.None)
                {
                    // Deleting the row once the problem clears means a later problem starts a
                    // fresh grace count, not the old one.
                    if (firstSeen.HasValue)
                        Execute(conn, "DELETE FROM dbo.cuspemuLicenseState WHERE PluginId = @P", pluginId, null);
                }
                else if (!firstSeen.HasValue || problem != result.Problem.ToString())
                    Execute(conn,
                        "IF EXISTS (SELECT 1 FROM dbo.cuspemuLicenseState WHERE PluginId = @P) "
                        + "  UPDATE dbo.cuspemuLicenseState SET Problem = @Q WHERE PluginId = @P "
                        + "ELSE "
                        + "  INSERT INTO dbo.cuspemuLicenseState (PluginId, Problem, FirstSeen) VALUES (@P, @Q, CAST(GETDATE() AS date))",
                        pluginId, result.Problem.ToString());

                }
                return result;
            }
        }

        // Creates the license tables where they are missing, once per process.
        private static void EnsureTables(System.Data.SqlClient.SqlConnection conn)
        {
            // The flag is set only after the statement succeeds, so a failed attempt is retried on
            // the next connection.
            if (_tablesChecked) return;
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                "IF OBJECT_ID(N'dbo.cuspemuLicense', N'U') IS NULL " +
                "CREATE TABLE dbo.cuspemuLicense (" +
                "  IdLicense int IDENTITY(1,1) NOT NULL PRIMARY KEY," +
                "  LicenseKey nvarchar(max) NOT NULL," +
                "  Revoked bit NOT NULL CONSTRAINT DF_cuspemuLicense_Revoked DEFAULT 0," +
                "  Updated datetime NOT NULL CONSTRAINT DF_cuspemuLicense_Updated DEFAULT GETDATE()," +
                "  UpdatedBy nvarchar(100) NULL); " +
                "IF OBJECT_ID(N'dbo.cuspemuLicenseState', N'U') IS NULL " +
                "CREATE TABLE dbo.cuspemuLicenseState (" +
                "  PluginId nvarchar(100) NOT NULL PRIMARY KEY," +
                "  Problem nvarchar(50) NOT NULL," +
                "  FirstSeen date NOT NULL); " +
                // The online check - when it was attempted, when it last got RALSAVEL's
                // answer, and what that answer was. One row.
                "IF OBJECT_ID(N'dbo.cuspemuLicenseCheck', N'U') IS NULL " +
                "CREATE TABLE dbo.cuspemuLicenseCheck (" +
                "  IdCheck int NOT NULL PRIMARY KEY," +
                "  LastAttempt datetime NULL," +
                "  LastSuccess datetime NULL," +
                "  LastResult nvarchar(400) NULL);", conn))
                cmd.ExecuteNonQuery();
            // The flag is not locked. Two threads may both run the statement, which is harmless
            // because every CREATE is guarded by OBJECT_ID.
            _tablesChecked = true;
        }

        private static void Execute(System.Data.SqlClient.SqlConnection conn, string sql, string pluginId, string problem)
        {
            using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.NVarChar, 100).Value = pluginId;
                cmd.Parameters.Add("@Q", System.Data.SqlDbType.NVarChar, 50).Value = (object) problem ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        }

        private static RSA LoadPublicKey()
        {
            // Null flows into Decode, which then reports BadSignature for every key.
            if (string.IsNullOrEmpty(PublicKeyXml)) return null;       // a build with no key can't verify anything
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(PublicKeyXml);
            return rsa;
        }

        // From the assembly's RalsavelBuildDate metadata - and the file's own timestamp when
        // the attribute is missing.
        private static DateTime? BuildDate()
        {
            var assembly = typeof(RalsavelLicense).Assembly;
            foreach (AssemblyMetadataAttribute attr in assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
            {
                DateTime stamped;
                if (attr.Key == "RalsavelBuildDate" && DateTime.TryParseExact(attr.Value, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out stamped))
                    return stamped;
            }
            try
            {
                // Location is empty for an assembly loaded from bytes. The null result then skips
                // the updates comparison in Evaluate.
                if (!string.IsNullOrEmpty(assembly.Location))
                    return File.GetLastWriteTime(assembly.Location).Date;
            }
            catch { }
            return null;
        }

        // -----------------------------------------------------------------
        // The online check: asking RALSAVEL's license server for the current key, so a
        // renewed subscription gets picked up without anyone having to mail a new one out.
        // -----------------------------------------------------------------

        // The newest key in the database, the same one CheckNow() reads. Null when there
        // is none; errors propagate.
        public static string ReadCurrentKey()
        {
            using (var conn = new System.Data.SqlClient.SqlConnection(rentelin.Framework.Data.DataService.ConnectionString()))
            {
                conn.Open();
                EnsureTables(conn);
                using (var cmd = new System.Data.SqlClient.SqlCommand(
                    "SELECT TOP 1 LicenseKey FROM dbo.cuspemuLicense ORDER BY Updated DESC, IdLicense DESC", conn))
                {
                    object v = cmd.ExecuteScalar();
                    return v == null || v == DBNull.Value ? null : (string) v;
                }
            }
        }

        public static void ReadActivation(out string customerCode, out string zipCode, out string companyName)
        {
            customerCode = null; zipCode = null; companyName = null;
            var act = rentelin.easyjob.Settings.Session.PrgSet.Firmendaten;
            if (act == null) return;
            customerCode = act.CustomerCode;
            zipCode      = act.ZipCode;
            companyName  = act.Name1;
        }

        // The payload a key carries, checked against this easyjob's activation.
        // Null for a key that cannot be read.
        public static LicensePayload InspectKey(string key, out LicenseProblem problem, out string detail)
        {
            string customerCode, zipCode, companyName;
            ReadActivation(out customerCode, out zipCode, out companyName);
            return InspectKey(key, customerCode, zipCode, out problem, out detail);
        }

        // The same, checked against a supplied customer code and zip code.
        public static LicensePayload InspectKey(string key, string customerCode, string zipCode,
                                                out LicenseProblem problem, out string detail)
        {
            using (RSA pk = LoadPublicKey())
            {
                LicensePayload payload = Decode(key, pk, out problem, out detail);
                if (payload == null) return null;
                if (!SameText(payload.CustomerCode, customerCode) || !SameZip(payload.ZipCode, zipCode))
                {
                    problem = LicenseProblem.WrongCustomer;
                    detail  = "The key is for Customer Code " + payload.CustomerCode + " / Zip Code " + payload.ZipCode
                            + ", but this easyjob is activated for " + Show(customerCode) + " / " + Show(zipCode) + ".";
                }
                return payload;
            }
        }

        // Store a key as the current one - the old rows stay behind as history.
        public static void SaveKey(string key, string updatedBy)
        {
            using (var conn = new System.Data.SqlClient.SqlConnection(rentelin.Framework.Data.DataService.ConnectionString()))
            {
                conn.Open();
                EnsureTables(conn);
                using (var cmd = new System.Data.SqlClient.SqlCommand(
                    "INSERT INTO dbo.cuspemuLicense (LicenseKey, UpdatedBy) VALUES (@K, @U)", conn))
                {
                    // Size -1 is nvarchar(max). The key is trimmed but keeps inner whitespace,
                    // which Decode removes later.
                    cmd.Parameters.Add("@K", System.Data.SqlDbType.NVarChar, -1).Value = key.Trim();
                    cmd.Parameters.Add("@U", System.Data.SqlDbType.NVarChar, 100).Value = (object) updatedBy ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                }
            }
            // The next Check() starts fresh rather than serving the old key's answer.
            lock (CacheLock) { Cache.Clear(); }
        }

        // At most one attempt per DailyCheckHours, claimed atomically so that several logins
        // at once still ask RALSAVEL only once.
        public static bool ClaimDailyCheck()
        {
            using (var conn = new System.Data.SqlClient.SqlConnection(rentelin.Framework.Data.DataService.ConnectionString()))
            {
                conn.Open();
                EnsureTables(conn);
                EnsureCheckRow(conn);
                using (var cmd = new System.Data.SqlClient.SqlCommand(
                    "UPDATE dbo.cuspemuLicenseCheck SET LastAttempt = GETDATE() "
                    + "WHERE IdCheck = 1 AND (LastAttempt IS NULL OR LastAttempt < DATEADD(hour, -@H, GETDATE()))", conn))
                {
                    // 20 hours rather than 24 lets a check at about the same time each day still
                    // qualify.
                    cmd.Parameters.Add("@H", System.Data.SqlDbType.Int).Value = DailyCheckHours;
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
        }

        public static void RecordCheck(LicenseCheckOutcome outcome)
        {
            string result = outcome.Message ?? "";
            // The text is cut to fit the nvarchar(400) column.
            if (result.Length > 400) result = result.Substring(0, 400);
            using (var conn = new System.Data.SqlClient.SqlConnection(rentelin.Framework.Data.DataService.ConnectionString()))
            {
                conn.Open();
                EnsureTables(conn);
                EnsureCheckRow(conn);
                using (var cmd = new System.Data.SqlClient.SqlCommand(
                    "UPDATE dbo.cuspemuLicenseCheck SET LastAttempt = GETDATE(), LastResult = @R, "
                    + "LastSuccess = CASE WHEN @Ok = 1 THEN GETDATE() ELSE LastSuccess END WHERE IdCheck = 1", conn))
                {
                    cmd.Parameters.Add("@R", System.Data.SqlDbType.NVarChar, 400).Value = result;
                    // LastSuccess moves only when the server answered, whatever the answer said.
                    // LastAttempt moves on every call.
                    cmd.Parameters.Add("@Ok", System.Data.SqlDbType.Bit).Value = outcome.Reached;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static bool ReadLastCheck(out DateTime? lastAttempt, out DateTime? lastSuccess, out string lastResult)
        {
            lastAttempt = null; lastSuccess = null; lastResult = null;
            using (var conn = new System.Data.SqlClient.SqlConnection(rentelin.Framework.Data.DataService.ConnectionString()))
            {
                conn.Open();
                EnsureTables(conn);
                using (var cmd = new System.Data.SqlClient.SqlCommand(
                    "SELECT LastAttempt, LastSuccess, LastResult FROM dbo.cuspemuLicenseCheck WHERE IdCheck = 1", conn))
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return false;
                    if (!r.IsDBNull(0)) lastAttempt = r.GetDateTime(0);
                    if (!r.IsDBNull(1)) lastSuccess = r.GetDateTime(1);
                    if (!r.IsDBNull(2)) lastResult  = r.GetString(2);
                    // True only once an attempt has been recorded. The row alone, which
                    // EnsureCheckRow may create, is not enough.
                    return lastAttempt.HasValue;
                }
            }
        }

        private static void EnsureCheckRow(System.Data.SqlClient.SqlConnection conn)
        {
            // Lost races between logins are fine: whoever's row this turns out to be, the
            // claim is still atomic.
            try
            {
                using (var cmd = new System.Data.SqlClient.SqlCommand(
                    "IF NOT EXISTS (SELECT 1 FROM dbo.cuspemuLicenseCheck WHERE IdCheck = 1) "
                    + "INSERT INTO dbo.cuspemuLicenseCheck (IdCheck) VALUES (1)", conn))
                    cmd.ExecuteNonQuery();
            }
            catch (System.Data.SqlClient.SqlException) { }
        }

        // POSTs JSON. Returns the HTTP status, or 0 with `error` set when no response came
        // at all (DNS, refused, TLS, timeout).
        private static int PostJson(string url, string json, out string body, out string error)
        {
            body = null; error = null;

            // Add TLS 1.2 unless the system default is in use.
            SecurityProtocolType protocols = ServicePointManager.SecurityProtocol;
            // A value of 0 is SystemDefault, and adding a flag to it would replace the operating
            // system's choice.
            if (protocols != 0 && (protocols & SecurityProtocolType.Tls12) == 0)
                ServicePointManager.SecurityProtocol = protocols | SecurityProtocolType.Tls12;

            HttpWebRequest req;
            try
            {
                req = (HttpWebRequest) WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Accept = "application/json";
                req.UserAgent = "RALSAVEL license check";
                // Both timeouts are in milliseconds, so 20 seconds each for connecting and for
                // reading or writing.
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                byte[] data = Encoding.UTF8.GetBytes(json);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse) req.GetResponse())
                {
                    body = ReadBody(resp);
                    return (int) resp.StatusCode;
                }
            }
            catch (WebException e)
            {
                // A non-2xx answer still carries a body. No response at all is no contact.
                var resp = e.Response as HttpWebResponse;
                // Status 0 is never a real HTTP status, so it can mark "no contact" for the
                // caller.
                if (resp == null) { error = e.Message; return 0; }
                // A non-2xx answer from the server still counts as contact, and its body may carry
                // an "error" text.
                using (resp) { body = ReadBody(resp); return (int) resp.StatusCode; }
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (Stream s = response.GetResponseStream())
            {
                if (s == null) return "";
                using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        private static Dictionary<string, object> ParseObject(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Any body that does not parse becomes null. TextOf then yields null, so a malformed
            // answer never throws.
            try { return MiniJson.Parse(json) as Dictionary<string, object>; }
            catch { return null; }
        }

        private static string TextOf(Dictionary<string, object> o, string name)
        {
            object v;
            return o != null && o.TryGetValue(name, out v) ? v as string : null;
        }

        // The whole check. Sends the key the easyjob has now with the activation, installs
        // whatever key comes back if it verifies and fits, and keeps the old one on ANY
        // problem - offline, an error from RALSAVEL, a malformed answer. `updatedBy` is stored
        // with a new key.
        public static LicenseCheckOutcome CheckOnline(string customerCode, string zipCode, string client, string updatedBy)
        {
            var outcome = new LicenseCheckOutcome();
            try
            {
                string currentKey = ReadCurrentKey();
                bool none = currentKey == null;
                // With no key and no activation, the server has nothing to match, so no request is
                // sent.
                if (none && string.IsNullOrEmpty(customerCode) && string.IsNullOrEmpty(zipCode))
                {
                    outcome.Message = "This easyjob isn't activated yet, so its license can't be found. Paste the key from RALSAVEL.";
                    return outcome;
                }

                var data = new Dictionary<string, object>();
                // The key is sent trimmed, to match how SaveKey stores it and how the comparison
                // below is made.
                data["key"] = none ? "" : currentKey.Trim();
                data["customerCode"] = customerCode ?? "";
                data["zipCode"] = zipCode ?? "";
                data["client"] = client ?? "";

                string body, error;
                int status = PostJson(CheckUrl, MiniJson.Write(data), out body, out error);
                if (status == 0)
                {
                    outcome.Message = "RALSAVEL's license server couldn't be reached (" + error + "). The current key keeps working.";
                    return outcome;
                }
                // From here on the server did answer. RecordCheck uses this to move LastSuccess
                // even when no key is installed.
                outcome.Reached = true;

                var reply = ParseObject(body);
                // Only 200 can carry a new key. Any other status, including other 2xx codes, keeps
                // the current key.
                if (status != 200)
                {
                    string why = TextOf(reply, "error");
                    outcome.Message = why ?? ("RALSAVEL's license server answered " + status + ". The current key keeps working.");
                    return outcome;
                }

                string key = (TextOf(reply, "key") ?? "").Trim();
                // An empty key or the same key means nothing is stored, so the key history gains
                // no duplicate rows.
                if (key.Length == 0 || (!none && key == currentKey.Trim()))
                {
                    outcome.Message = "The license is up to date.";
                    return outcome;
                }

                // Only a key that verifies and fits this company gets stored - otherwise a
                // flaky answer would be the thing that took down every plugin.
                LicenseProblem problem;
                string detail;
                LicensePayload payload = InspectKey(key, customerCode, zipCode, out problem, out detail);
                // Only an unreadable key or one for another company is refused. A valid key that
                // is expired or lacks a plugin is still saved, because it may be newer than the
                // current one.
                if (payload == null || problem == LicenseProblem.WrongCustomer)
                {
                    outcome.Message = "RALSAVEL's license server sent a key that can't be used here, so it was not saved. " + detail;
                    return outcome;
                }
                SaveKey(key, updatedBy);
                outcome.Updated = true;
                outcome.Message = "A new license key from RALSAVEL was installed ("
                                 + payload.Plugins.Count + (payload.Plugins.Count == 1 ? " plugin)." : " plugins).");
                return outcome;
            }
            catch (Exception ex)
            {
                // Database errors from ReadCurrentKey, InspectKey or SaveKey end up here. The old
                // key stays, because nothing was saved before the failure.
                outcome.Message = "The license check failed: " + ex.Message;
                return outcome;
            }
        }
    }
}
