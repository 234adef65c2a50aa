// Stand-in for easyjob's Customizing interface (rentelin.easyjob.Interfaces.Customizing): what a
// module implements so that the host program creates it and tells it what happens.
namespace rentelin.easyjob.Interfaces.Customizing
{
    /// <summary>A module's entry point. The host creates every public implementation it finds in
    /// the Customizing folder.</summary>
    public interface ApplicationEvents
    {
        ApplicationControl ApplicationControl { get; set; }
        void Start();
        void UserLoggedIn(int IdUser);
        void MenuClick(string Name, object Menu);
        void Close(ref bool Cancel);
    }

    /// <summary>The host's handle given to each module. The Center calls none of its members.</summary>
    public class ApplicationControl
    {
    }
}
