/*
 * Talks to the update server over HTTPS. CheckForUpdates posts the installed plugin list as JSON
 * and turns the server's "updates" array into Offer objects. DownloadVerified or
 * DownloadVerifiedExtras then fetch one offer's bytes by its ReleaseId, sending the customer key
 * in the X-RALSAVEL-Key header. Each download checks the SHA-256 of the bytes against the expected
 * hash, then checks an RSA signature against Config.ReleasePublicKey, before it returns anything.
 * The static constructor adds TLS 1.2 to the process-wide protocol set before any request is made.
 * Small helpers read loosely typed JSON values and fall back to defaults instead of throwing on
 * missing keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RALSAVEL.Updater
{
    /// <summary>
    /// Describes one plugin found on disk. Only Id, Version and Kind are sent to the server; Path
    /// is not.
    /// </summary>
    internal sealed class InstalledPlugin
    {
        public string Id;        // e.g. "Receipt"
        public string Version;
        public string Path;      // DLL or service exe path
        /// <summary>
        /// Defaults to "plugin". PluginFiles.ScanServices sets "service" for service executables.
        /// </summary>
        public string Kind = "plugin";
    }

    /// <summary>
    /// One update entry from the server response. Missing string fields stay null, Size stays 0 and
    /// both flags stay false.
    /// </summary>
    internal sealed class Offer
    {
        public string PluginId, Version, Notes, ReleaseId, Installed, Sha256, MinEasyjob, Kind = "plugin";
        public long Size;
        public bool RestartWebApi, HasExtras;
        /// <summary>
        /// Never null after parsing, because Strings returns an empty list when the key is missing
        /// or is not an array.
        /// </summary>
        public List<string> Retires = new List<string>();   // relative paths to delete
    }

    internal static class Client
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so a large response isn't rejected by the
        /// serializer's default length limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        static Client()
        {
            // SecurityProtocol is process-wide. A value of 0 (SystemDefault) lets the OS choose
            // and is left alone. Otherwise Tls12 is OR-ed in and the protocols already enabled are
            // kept, so Tls|Tls11 becomes Tls|Tls11|Tls12.
            var proto = ServicePointManager.SecurityProtocol;
            if (proto != 0 && (proto & SecurityProtocolType.Tls12) == 0)
                ServicePointManager.SecurityProtocol = proto | SecurityProtocolType.Tls12;
        }

        /// <summary>Throws with a human-readable message on any transport/server error.</summary>
        public static List<Offer> CheckForUpdates(string key, string easyjobVersion, List<InstalledPlugin> installed)
        {
            // Request body: key, easyjobVersion (null is sent as an empty string) and one {id,
            // version, kind} object per installed plugin. installed must not be null, or
            // ConvertAll throws.
            var body = new Dictionary<string, object>
            {
                { "key", key },
                { "easyjobVersion", easyjobVersion ?? "" },
                { "installed", installed.ConvertAll<object>(
                    delegate(InstalledPlugin p)
                    {
                        return new Dictionary<string, object> { { "id", p.Id }, { "version", p.Version },
                                                                 { "kind", p.Kind } };
                    }) }
            };
            string respBody, error;
            // PostJson returns 0 only for transport failures, and then the message shows the
            // transport error. Any other non-200 code shows the status and at most the first 200
            // characters of the body, e.g. "server answered 403: ...".
            int code = PostJson(Config.ServerUrl() + "/api/v1/updates", Json.Serialize(body), null, out respBody, out error);
            if (code != 200)
                throw new Exception("The update check failed (" + (code == 0 ? error : "server answered " + code + ": " + Short(respBody)) + ").");

            var result = new List<Offer>();
            // A response without an enumerable "updates" value gives an empty list, not an error.
            // Array elements that are not JSON objects are skipped.
            var obj = Json.Deserialize<Dictionary<string, object>>(respBody);
            object updates;
            if (obj != null && obj.TryGetValue("updates", out updates) && updates is System.Collections.IEnumerable)
                foreach (var o in (System.Collections.IEnumerable)updates)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    // An empty or missing kind becomes "plugin", matching the InstalledPlugin
                    // default.
                    result.Add(new Offer
                    {
                        PluginId = Str(d, "pluginId"),
                        Kind = string.IsNullOrEmpty(Str(d, "kind")) ? "plugin" : Str(d, "kind"),
                        Version = Str(d, "version"), Notes = Str(d, "notes"), ReleaseId = Str(d, "releaseId"),
                        Installed = Str(d, "installed"), Size = Long(d, "size"), Sha256 = Str(d, "sha256"),
                        MinEasyjob = Str(d, "minEasyjob"), RestartWebApi = Bool(d, "restartWebApi"),
                        HasExtras = Bool(d, "hasExtras"), Retires = Strings(d, "retires")
                    });
                }
            return result;
        }

        /// <summary>Downloads the release DLL using the customer key, and verifies its SHA-256
        /// and its release signature.</summary>
        public static byte[] DownloadVerified(string key, Offer offer)
        {
            var headers = new WebHeaderCollection();
            headers["X-RALSAVEL-Key"] = key;
            string respHeader, sig;
            // Download hands back the X-RALSAVEL-Sha256 and X-RALSAVEL-Signature response headers
            // along with the body. An HTTP error status surfaces as a WebException from
            // GetResponse, not as a status code.
            var bytes = Download(Config.ServerUrl() + "/api/v1/release/" + offer.ReleaseId, headers, out respHeader, out sig);

            // The hash is formatted as uppercase hex with no dashes, and the comparison ignores
            // case, so a lowercase server hash also matches. The response header takes precedence;
            // the offer's Sha256 from the update check is used only when the header is absent or
            // empty.
            var sha = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");
            var expected = string.IsNullOrEmpty(respHeader) ? offer.Sha256 : respHeader;
            if (!string.Equals(sha, expected, StringComparison.OrdinalIgnoreCase))
                throw new Exception("The downloaded file's SHA-256 doesn't match. It was not installed.");

            using (var rsa = new RSACryptoServiceProvider())
            {
                // The key is taken from the RALSAVEL_UPDATER_RELEASE_KEY environment variable when
                // it is set, otherwise from the built-in XML key.
                rsa.FromXmlString(Config.ReleasePublicKey());
                // The signature covers the exact downloaded bytes, not the hash string. Any change
                // to the bytes or to the key in use makes this fail, and no bytes are returned.
                // A missing signature fails the same way.
                if (!rsa.VerifyData(bytes, "SHA256", Convert.FromBase64String(sig ?? "")))
                    throw new Exception("The download's signature is not valid - it was not signed by RALSAVEL. It was not installed.");
            }
            return bytes;
        }

        /// <summary>Downloads the non-DLL extras bundle and verifies it byte-exactly against
        /// the X-RALSAVEL-Sha256 header and its release signature. Returns the raw zip bytes.</summary>
        public static byte[] DownloadVerifiedExtras(string key, Offer offer)
        {
            var headers = new WebHeaderCollection();
            headers["X-RALSAVEL-Key"] = key;
            string respHeader, sig;
            var bytes = Download(Config.ServerUrl() + "/api/v1/release/" + offer.ReleaseId + "/extras",
                                 headers, out respHeader, out sig);
            var sha = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");
            // Unlike the DLL download, there is no fallback to offer.Sha256 here: a missing header
            // counts as a mismatch.
            if (string.IsNullOrEmpty(respHeader) || !string.Equals(sha, respHeader, StringComparison.OrdinalIgnoreCase))
                throw new Exception("The downloaded extras' SHA-256 doesn't match. They were not installed.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(Config.ReleasePublicKey());
                if (!rsa.VerifyData(bytes, "SHA256", Convert.FromBase64String(sig ?? "")))
                    throw new Exception("The extras' signature is not valid - not signed by RALSAVEL. They were not installed.");
            }
            return bytes;
        }

        /// <summary>
        /// Shared by both verified downloads. The timeouts are 60 seconds, twice those of PostJson.
        /// The whole body is buffered in memory so it can be hashed and verified as one array.
        /// </summary>
        private static byte[] Download(string url, WebHeaderCollection headers, out string sha, out string sig)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET"; req.UserAgent = "RALSAVEL Updater"; req.Timeout = 60000; req.ReadWriteTimeout = 60000;
            // Adds the caller's headers; both callers pass only the customer key.
            if (headers != null) req.Headers.Add(headers);
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                sha = resp.Headers["X-RALSAVEL-Sha256"];
                sig = resp.Headers["X-RALSAVEL-Signature"];
                using (var ms = new MemoryStream())
                using (var s = resp.GetResponseStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }

        // status 0 = transport failure (error set); otherwise the HTTP status + body.
        private static int PostJson(string url, string json, WebHeaderCollection headers, out string body, out string error)
        {
            // Both outputs are cleared first, so every return path leaves them defined.
            body = null; error = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST"; req.ContentType = "application/json; charset=utf-8"; req.Accept = "application/json";
                req.UserAgent = "RALSAVEL Updater"; req.Timeout = 30000; req.ReadWriteTimeout = 30000;
                if (headers != null) req.Headers.Add(headers);
                var data = Encoding.UTF8.GetBytes(json);
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    body = ReadBody(resp);
                    return (int)resp.StatusCode;
                }
            }
            catch (WebException we)
            {
                // A WebException that carries a response means the server answered with an error
                // status. Its body and code are returned as a normal result so the caller can
                // report them. Without a response it is a transport failure, returned as code 0
                // with the exception message.
                var resp = we.Response as HttpWebResponse;
                if (resp == null) { error = we.Message; return 0; }
                // This response comes from the exception rather than a using statement, so it is
                // disposed here.
                using (resp) { body = ReadBody(resp); return (int)resp.StatusCode; }
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            {
                // An absent response stream is read as an empty body.
                if (stream == null) return "";
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Caps server text in error messages at 200 characters; null and empty both give "".
        /// </summary>
        private static string Short(string s) { return string.IsNullOrEmpty(s) ? "" : (s.Length > 200 ? s.Substring(0, 200) : s); }

        /// <summary>
        /// A missing key gives null. A present JSON null goes through Convert.ToString and becomes
        /// an empty string.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        { object o; return d.TryGetValue(k, out o) ? Convert.ToString(o) : null; }
        private static long Long(Dictionary<string, object> d, string k)
        { object o; return (d.TryGetValue(k, out o) && o != null) ? Convert.ToInt64(o) : 0; }
        private static bool Bool(Dictionary<string, object> d, string k)
        {
            object o;
            // Accepts a JSON boolean, or the exact strings "true" or "1". "True", "yes" and
            // anything else give false.
            return d.TryGetValue(k, out o) && o != null && (o is bool ? (bool)o : Convert.ToString(o) == "true" || Convert.ToString(o) == "1");
        }
        private static List<string> Strings(Dictionary<string, object> d, string k)
        {
            var list = new List<string>();
            object o;
            if (!d.TryGetValue(k, out o) || o == null) return list;
            var enumerable = o as System.Collections.IEnumerable;
            // A string is itself an IEnumerable of chars, so it is excluded explicitly rather than
            // split into characters. Null and empty items are dropped.
            if (enumerable == null || o is string) return list;
            foreach (var item in enumerable) { var s = Convert.ToString(item); if (!string.IsNullOrEmpty(s)) list.Add(s); }
            return list;
        }
    }
}
