using System;
using System.Threading;
using global::RALSAVEL.Licensing;

namespace rentelin.easyjob.Customizing.RALSAVEL.Center
{
    /// <summary>
    /// One online check per day per customer, over easyjob's own activation.
    ///
    /// The day is claimed first (RalsavelLicense.ClaimDailyCheck); when it was already
    /// claimed, no further check runs. The outcome is recorded and written to the log.
    /// </summary>
    internal static class LicenseAutoCheck
    {
        private static bool _started;

        public static void Start()
        {
            // This runs at most once per process, even across several logins. The flag is set
            // before the activation read, so a failed read is not retried.
            if (_started)
                return;
            _started = true;

            string customerCode, zipCode;
            try
            {
                string serial;
                RalsavelLicense.ReadActivation(out customerCode, out zipCode, out serial);
            }
            catch (Exception ex)
            {
                Shared.Log("License check: easyjob's activation could not be read: " + ex.Message);
                return;
            }

            // Built before the worker starts, so the worker only has to send it.
            string client = "RALSAVEL Center "
                + PluginCatalog.FileVersion(typeof(LicenseAutoCheck).Assembly);

            // The customer code, zip code and client string are captured before the thread starts,
            // and the worker only reads them.
            Thread worker = new Thread(delegate()
            {
                try
                {
                    // Not at login itself: the check waits a minute first.
                    Thread.Sleep(60000);
                    // A false result means this day was already claimed, so at most one check runs
                    // per day.
                    if (!RalsavelLicense.ClaimDailyCheck())
                        return;

                    LicenseCheckOutcome outcome = RalsavelLicense.CheckOnline(
                        customerCode, zipCode, client, "RALSAVEL Center (daily license check)");
                    RalsavelLicense.RecordCheck(outcome);
                    Shared.Log("Daily license check: " + outcome.Message);
                }
                catch (Exception ex)
                {
                    Shared.Log("Daily license check failed: " + ex.Message);
                }
            });
            // As a background thread it does not keep the process alive during the one-minute
            // wait.
            worker.IsBackground = true;
            worker.Priority = ThreadPriority.BelowNormal;
            worker.Name = "RALSAVEL license check";
            worker.Start();
        }
    }
}
