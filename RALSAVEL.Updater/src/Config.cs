using System;
using System.Configuration;
using System.IO;

namespace RALSAVEL.Updater
{
    /// <summary>
    /// Holds fixed names and the locations derived from them. The service, backup and log folders
    /// all sit under the common application data RALSAVEL folder.
    /// </summary>
    internal static class Config
    {
        public const string ServiceName = "RALSAVEL Updater";
        public const string AssemblyPrefix = "rentelin.easyjob.Customizing.RALSAVEL.";

        // Public release-signing key (RSA). Every download's signature is verified against it.
        // The RALSAVEL_UPDATER_RELEASE_KEY machine env var, when set, takes precedence.
        private const string ReleasePublicKeyBuiltIn =
            "<RSAKeyValue><Modulus>2dnxpnCOyF4+PvysZn4t3WVb63SUPsWl/20Uf+GS7a7xO3Q9oTMm+/Qu82zARQcLf3TsGgOUgdEFtr1HsjMAaICebHqmcgd6nYKC8uIVQ3OaF8FptJekVjraYp51T9BOSA6N6YhHtSLmGnKdimP6c/c6+kE0EM1sFNFeL+cwI4T2WRGenXnY6nmIP25DjIlTR99NowoVxJ+UtPQgIgBuXesZS9fm/NoKC7shSHXvrmYou6NGxfpOaGXqgCkgU1+zwB7gRzHhMbCwdxMvQcz4h5njwfXZALJ4PrS0KoVTTjCCJEL4vNoZCNyZIUhcUFnBUpzBkX3rt3+dgmB8omnd4Og6J+Q0FebN5Cs3xmEOlR5m78Prw5YnnDpUbgIIm3Khhc+mwqdqZismSs6FrtJT/zfxMs61dvJiJl2fd/KoM3tEdgmw0ZIznrdKvPf3Ylifa7ooAv03zeY/avP81F9hWN3B9czhxRXdoeqwzEVDO9JKtrMfTFTHVEh13nVntTEL</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static string ReleasePublicKey()
        {
            // A non-empty machine environment variable replaces the built-in key, so every later
            // signature check verifies against whatever key that variable holds.
            var env = Environment.GetEnvironmentVariable("RALSAVEL_UPDATER_RELEASE_KEY");
            if (!string.IsNullOrEmpty(env)) return env;
            return ReleasePublicKeyBuiltIn;
        }

        public static string ServerUrl()
        {
            var env = Environment.GetEnvironmentVariable("RALSAVEL_UPDATER_URL");   // test override
            // The trailing slash is trimmed because callers append paths that start with
            // "/api/...".
            if (!string.IsNullOrEmpty(env)) return env.TrimEnd('/');
            return "https://license.vendor.example";
        }

        public static string BackupRoot()
        {
            // Under a folder easyjob doesn't scan as a plugin (plain DLLs only) nor as an ES service.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "RALSAVEL\\Backup");
        }

        /// <summary>Where service-kind plugins are installed: one subfolder per plugin.</summary>
        public static string ServiceRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "RALSAVEL");
        }

        /// <summary>The host's database, from the exe's config file (RALSAVEL.Updater.exe.config).</summary>
        public static string ConnectionString()
        {
            return ConfigurationManager.AppSettings["ConnectionString"];
        }

        /// <summary>The host's Customizing folder, from the exe's config file. A relative path is
        /// taken from the exe's own folder, not the working folder (a service starts elsewhere).</summary>
        public static string CustomizingFolder()
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location),
                                                 ConfigurationManager.AppSettings["CustomizingFolder"]));
        }
    }

    internal static class Log
    {
        private static readonly object Gate = new object();
        private static string _dir;

        public static void Write(string message)
        {
            try
            {
                // The folder is resolved and created on first use, and the path is kept only
                // once the folder exists, so a second thread never writes into a missing folder.
                // Creating a folder that already exists does nothing.
                if (_dir == null)
                {
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                           "RALSAVEL\\Updater\\logs");
                    Directory.CreateDirectory(dir);
                    _dir = dir;
                }
                // The lock only keeps appends from different threads apart. The file name rolls
                // over each day from the local date, for example RALSAVEL_Updater_2024-03-01.log.
                lock (Gate)
                    File.AppendAllText(Path.Combine(_dir, "RALSAVEL_Updater_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                                       DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
            }
            catch { /* logging must never take the service down */ }
            // The console line is written even when the file write failed, so the message still
            // shows when the service runs interactively.
            Console.WriteLine(message);
        }
    }
}
