/*
 * Helpers shared by the Center. Per-user folders under roaming and local application data are
 * created on demand. The log appends timestamped lines and never throws. The host main window is
 * found by its type name, and the icon comes from an embedded resource. Dates are formatted
 * culture-independently.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace rentelin.easyjob.Customizing.RALSAVEL.Center
{
    /// <summary>Small helpers used by the whole Center: folders, log, JSON, main form, icon.</summary>
    internal static class Shared
    {
        /// <summary>
        /// PluginCatalog strips this prefix to get module ids, e.g.
        /// "rentelin.easyjob.Customizing.RALSAVEL.LateChangeCharge" becomes "LateChangeCharge".
        /// </summary>
        public const string AssemblyPrefix = "rentelin.easyjob.Customizing.RALSAVEL.";
        private const string FolderName = "RALSAVEL_Center";

        public static string RoamingDir()
        {
            // Checked on every call; if creating the folder fails, the path is still returned.
            return EnsureDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName));
        }

        public static string LocalDir()
        {
            return EnsureDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName));
        }

        public static string LogPath()
        {
            return Path.Combine(RoamingDir(), "RALSAVEL_Center.log");
        }

        public static void Log(string message)
        {
            try
            {
                // Each call opens, appends and closes the file; any IO error is swallowed, so
                // logging never throws into its caller.
                File.AppendAllText(LogPath(),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
            }
            catch { }
        }

        public static JavaScriptSerializer Json()
        {
            // Lifts the serializer's default length limit so large JSON payloads do not throw.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>easyjob's main window, or null while it is not open.</summary>
        public static Form FindMainForm()
        {
            foreach (Form form in Application.OpenForms)
            {
                // Matched by runtime type name; the first match wins, and the result is null until
                // the host window is open.
                if (form.GetType().Name == "mdiMain")
                    return form;
            }
            return null;
        }

        public static Icon AppIcon(int size)
        {
            try
            {
                // A missing resource yields null without a log entry; the Icon constructor picks
                // the closest size stored in the file.
                using (Stream stream = typeof(Shared).Assembly.GetManifestResourceStream("ralsavel.ico"))
                    return stream == null ? null : new Icon(stream, size, size);
            }
            catch (Exception ex)
            {
                Log("The RALSAVEL icon could not be loaded: " + ex.Message);
                return null;
            }
        }

        public static string Day(DateTime d)
        {
            // Invariant culture keeps the yyyy-MM-dd form whatever the user's regional settings
            // are.
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static string EnsureDir(string dir)
        {
            try
            {
                // Failures are ignored here, so callers get the path even when the folder could
                // not be created.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
            }
            catch { }
            return dir;
        }
    }
}
