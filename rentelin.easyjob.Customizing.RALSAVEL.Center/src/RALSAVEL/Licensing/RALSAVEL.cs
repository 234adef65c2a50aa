using System;
using System.Collections.Generic;

namespace RALSAVEL.Licensing
{
    /// <summary>A plugin the license has been written for.</summary>
    internal sealed class PluginGrant
    {
        /// <summary>The plugin id.</summary>
        public string Id;

        /// <summary>
        /// Free text with no rules enforced here.
        /// </summary>
        public string Type;

        /// <summary>Start of the validity window.</summary>
        public DateTime? ValidFrom;

        /// <summary>End of the validity window.</summary>
        public DateTime? ValidUntil;

        /// <summary>Last day updates are covered.</summary>
        public DateTime? UpdatesUntil;
    }

    /// <summary>Content of a license file.</summary>
    internal sealed class LicensePayload
    {
        public int Version;
        public string LicenseId;
        public string Customer;
        public string CustomerCode;
        public string ZipCode;
        public string Brand;
        public DateTime Issued;
        public int GraceDays;
        public DateTime? RenewBy;
        /// <summary>
        /// Starts empty rather than null, so Find can loop over it without a check.
        /// </summary>
        public List<PluginGrant> Plugins = new List<PluginGrant>();

        /// <summary>The grant for a plugin, or null if this license does not cover it.</summary>
        public PluginGrant Find(string pluginId)
        {
            foreach (PluginGrant g in Plugins)
            {
                // Ids match without regard to case, and the first matching grant wins when ids
                // repeat.
                if (String.Equals(g.Id, pluginId, StringComparison.OrdinalIgnoreCase))
                {
                    return g;
                }
            }
            // Null also comes back when Plugins is empty.
            return null;
        }
    }

    /// <summary>Outcome of one license check.</summary>
    internal sealed class LicenseResult
    {
        public LicenseStatus Status;
        public LicenseProblem Problem;
        public int DaysLeft;
        public string Message;
        public PluginGrant Grant;
        public LicensePayload Payload;
        /// <summary>
        /// Kept apart from Status, so a license can still be valid while its update coverage has
        /// run out.
        /// </summary>
        public bool UpdatesExpired;
    }

    /// <summary>How a plugin may run under its license.</summary>
    internal enum LicenseStatus
    {
        Valid,
        Warning,
        Disabled
    }

    /// <summary>
    /// Why a license is not simply valid. The names are stored (cuspemuLicenseState.Problem) and
    /// sent to the page, so they stay as written.
    /// </summary>
    internal enum LicenseProblem
    {
        None,
        NoKey,
        BadFormat,
        BadSignature,
        WrongCustomer,
        PluginNotLicensed,
        Revoked,
        Expired,
        Error
    }

    /// <summary>Outcome of one online check against RALSAVEL's license server.</summary>
    internal sealed class LicenseCheckOutcome
    {
        /// <summary>The server answered, whatever the answer said.</summary>
        public bool Reached;
        /// <summary>A new key was stored.</summary>
        public bool Updated;
        public string Message;
    }
}
