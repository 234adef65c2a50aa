using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace rentelin.easyjob.Customizing.RALSAVEL.Center
{
    /// <summary>One installed RALSAVEL module, as the Center knows it.</summary>
    internal sealed class InstalledPlugin
    {
        /// <summary>
        /// The id comes from the DLL name after the prefix, unless the info class reports its own
        /// Id.
        /// </summary>
        public string Id;          // "LateChangeCharge"
        public string DisplayName; // "Late change charge"
        public string Group;       // "Resources & staffing"
        public string Version;     // "1.5.0.2"
        /// <summary>
        /// This instance is created once in Discover and reused for every later reflective call.
        /// </summary>
        public object Info;        // the plugin's RalsavelPluginInfo instance, or null
    }

    /// <summary>
    /// Finds RALSAVEL plugins by what they are, not by a list kept up to date in two places.
    ///
    /// A module is any loaded assembly named rentelin.easyjob.Customizing.RALSAVEL.* that is not
    /// one of the known helper assemblies. Adding the next module later draws into the
    /// Center with no change here.
    /// </summary>
    internal static class PluginCatalog
    {
        // assemblies that match the prefix but are not plugins
        private static readonly string[] NotPlugins = { "Center", "LicenseProbe", "ResourcesProbe" };

        // for modules without RalsavelPluginInfo or without a Group there
        private static readonly Dictionary<string, string> KnownGroups =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "FortnoxExport",         "Economy" },
                { "NEPInvoiceExport",      "Economy" },
                { "ResourceRequestOrder",  "Resources & staffing" },
                { "LateChangeCharge",      "Resources & staffing" },
                { "FreelancePOHandler",    "Resources & staffing" },
                { "FreelancerRatesExport", "Resources & staffing" },
                { "OBUUserRightsSync",     "Resources & staffing" },
                { "OBUTimeline",           "Resources & staffing" },
                { "OBURoomStock",          "Resources & staffing" },
                { "ResourcePlanBoard",     "Resources & staffing" },
                { "VisualLinking",         "Resources & staffing" },
                { "CompanyLookup",         "Addresses & sales" },
                { "SalesPipelineRules",    "Addresses & sales" },
                { "SalesPipelineLinks",    "Addresses & sales" },
                { "FreelancerAttachments", "Attachments" },
            };

        // display names for modules whose id does not split into the right name
        private static readonly Dictionary<string, string> KnownNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "ResourcePlanBoard", "Master Plan Board" },
            };

        /// <summary>The Center entry itself, for the "what is installed" list.</summary>
        public static InstalledPlugin Self()
        {
            return new InstalledPlugin
            {
                Id = "Center",
                DisplayName = global::RALSAVEL.Licensing.RalsavelBrand.Apply("RALSAVEL Center"),
                Group = global::RALSAVEL.Licensing.RalsavelBrand.Apply("RALSAVEL Center"),
                Version = FileVersion(typeof(PluginCatalog).Assembly),
            };
        }

        /// <summary>A readable name for a plugin id that was not found.</summary>
        public static string PrettyName(string id)
        {
            string s;
            // Ids not listed in KnownNames fall back to splitting at case boundaries.
            return KnownNames.TryGetValue(id, out s) ? s : SplitWords(id);
        }

        /// <summary>The display group of a plugin id.</summary>
        public static string GroupOf(string id)
        {
            string g;
            return KnownGroups.TryGetValue(id, out g) ? g : "Other";
        }

        /// <summary>
        /// Every RALSAVEL module loaded into this process, with its identity, sorted by display name.
        ///
        /// The id comes from the DLL name unless the module's info class reports one of its own.
        /// </summary>
        public static List<InstalledPlugin> Discover()
        {
            List<InstalledPlugin> found = new List<InstalledPlugin>();
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                // Assemblies whose name cannot be read are skipped instead of aborting discovery.
                try { name = asm.GetName().Name; }
                catch { continue; }
                if (!name.StartsWith(Shared.AssemblyPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                InstalledPlugin p = new InstalledPlugin();
                p.Id = name.Substring(Shared.AssemblyPrefix.Length);
                // Exclusion uses the DLL-derived id, so an info class cannot bring an excluded
                // helper back.
                if (Array.IndexOf(NotPlugins, p.Id) >= 0)
                    continue;
                p.Version = FileVersion(asm);

                // load the info class HERE and keep it, so version / identity / permissions
                // come from the same instance
                try
                {
                    // The info class is looked up by its full name, the assembly name plus
                    // ".RalsavelPluginInfo". Without it, Info stays null and defaults apply.
                    Type infoType = asm.GetType(name + ".RalsavelPluginInfo", false);
                    if (infoType != null)
                        p.Info = Activator.CreateInstance(infoType);
                }
                catch (Exception ex)
                { Shared.Log("RalsavelPluginInfo of " + p.Id + " could not be created: " + ex.Message); }

                string id = ReadString(p.Info, "Id");
                // An empty Id from the info class is ignored, keeping the DLL-derived id.
                if (!string.IsNullOrEmpty(id))
                    p.Id = id;
                p.DisplayName = ReadString(p.Info, "DisplayName") ?? PrettyName(p.Id);
                // The group lookup uses the final id, so a reported Id also selects the
                // KnownGroups entry.
                p.Group = ReadString(p.Info, "Group") ?? GroupOf(p.Id);

                found.Add(p);
            }

            // Names are sorted in the current culture ignoring case, so order can differ between
            // user locales.
            found.Sort(delegate(InstalledPlugin a, InstalledPlugin b)
            { return String.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase); });
            return found;
        }

        /// <summary>The licence mode a module reports about itself.</summary>
        public static string LicenseMode(InstalledPlugin p)
        {
            // Modules without an info class count as "Not yet". Any mode other than "warn-only" or
            // "none", including no mode at all, counts as "On".
            if (p.Info == null)
                return "Not yet";
            string mode = ReadString(p.Info, "LicenseMode");
            if (string.Equals(mode, "warn-only", StringComparison.OrdinalIgnoreCase))
                return "Warn only";
            if (string.Equals(mode, "none", StringComparison.OrdinalIgnoreCase))
                return "Not yet";
            return "On";
        }

        public static bool HasWebSettings(InstalledPlugin p)
        {
            // Only the method's presence is checked; its signature is not.
            return p.Info != null
                && p.Info.GetType().GetMethod("GetSettingsSchema", BindingFlags.Public | BindingFlags.Instance) != null;
        }

        /// <summary>
        /// Calls a string method of the plugin's info class by name.
        /// Throws when the method is absent, which is how "does not offer this" shows up.
        /// </summary>
        public static string CallText(InstalledPlugin p, string method, params object[] args)
        {
            // A null Info returns null, whereas a missing method throws; callers can tell "no
            // info" from "not offered".
            if (p.Info == null)
                return null;
            MethodInfo m = p.Info.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
            if (m == null)
                throw new InvalidOperationException(p.DisplayName + " does not support " + method + ".");
            try { return m.Invoke(p.Info, args) as string; }
            catch (TargetInvocationException ex)
            { throw ex.InnerException != null ? ex.InnerException : ex; }
        }

        /// <summary>
        /// Whether the module offers a settings page - a web schema, or a settings panel
        /// that can be built.
        /// </summary>
        public static bool HasSettings(InstalledPlugin p)
        {
            if (p.Info == null)
                return false;
            if (HasWebSettings(p)) return true;
            try
            {
                // A panel is built and disposed only to see whether one exists, so this can be
                // costly and has the panel's side effects.
                using (UserControl panel = CreateSettingsPanel(p))
                    return panel != null;
            }
            catch (Exception ex)
            { Shared.Log("CreateSettingsPanel failed for " + p.Id + ": " + ex.Message); return false; }
        }

        /// <summary>A control with the plugin's settings, or null when it offers none.</summary>
        public static UserControl CreateSettingsPanel(InstalledPlugin p)
        {
            return Invoke(p.Info, "CreateSettingsPanel", null) as UserControl;
        }

        /// <summary>Shows the current values in the panel.</summary>
        public static void ReloadSettings(InstalledPlugin p, UserControl panel)
        {
            Invoke(p.Info, "ReloadSettings", panel);
        }

        /// <summary>Saves the panel's values; returns the plugin's message, if any.</summary>
        public static string SaveSettings(InstalledPlugin p, UserControl panel)
        {
            return Invoke(p.Info, "SaveSettings", panel) as string;
        }

        // ----------------------------------------------------------------

        public static string FileVersion(Assembly asm)
        {
            try
            {
                // AssemblyFileVersion is preferred over the assembly version; "?" is returned when
                // neither can be read.
                object[] attrs = asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                if (attrs.Length > 0)
                    return ((AssemblyFileVersionAttribute)attrs[0]).Version;
                return asm.GetName().Version.ToString();
            }
            catch { return "?"; }
        }

        private static object Invoke(object target, string method, UserControl argument)
        {
            if (target == null)
                return null;
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
            // Unlike CallText, a missing method yields null, so optional settings hooks may be
            // absent.
            if (m == null)
                return null;
            // A method with no argument is called with an empty array, so it must take no
            // parameters.
            try { return m.Invoke(target, argument == null ? new object[0] : new object[] { argument }); }
            catch (TargetInvocationException ex)
            { throw ex.InnerException != null ? ex.InnerException : ex; }
        }

        private static string ReadString(object target, string property)
        {
            if (target == null)
                return null;
            try
            {
                PropertyInfo pi = target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance);
                // A property that is absent, not a string, or throwing all read as null, and the
                // caller then uses its fallback.
                return pi == null ? null : pi.GetValue(target, null) as string;
            }
            catch { return null; }
        }

        // When the plugin's info class gives no DisplayName, the raw id ("ResourcePlanBoard")
        // gets spaces inserted at its case boundaries.
        private static string SplitWords(string id)
        {
            // "ResourcePlanBoard" becomes "Resource Plan Board". The second alternative keeps
            // acronyms together, so "NEPInvoiceExport" becomes "NEP Invoice Export".
            return System.Text.RegularExpressions.Regex.Replace(
                id, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }
    }
}
