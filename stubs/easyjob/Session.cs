// Stand-in for easyjob's session settings (rentelin.easyjob.Settings.Session): the activation the
// host was registered with, in PrgSet.Firmendaten.
namespace rentelin.easyjob.Settings.Session
{
    public static class PrgSet
    {
        /// <summary>The activation; the host sets it from its config file at start.</summary>
        public static ActivationInfo Firmendaten { get; set; }
    }

    public class ActivationInfo
    {
        public string CustomerCode { get; set; }
        public string ZipCode { get; set; }
        public string Name1 { get; set; }   // the company name
    }
}
