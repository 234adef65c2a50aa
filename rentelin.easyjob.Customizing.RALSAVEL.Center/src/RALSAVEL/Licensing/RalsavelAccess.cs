using System;

namespace RALSAVEL.Licensing
{
    // Who may manage the add-ons: an easyjob admin, or a user holding the "Program Settings"
    // right. Read from easyjob's own [User] and UserRight tables.
    internal static class RalsavelAccess
    {
        public const string ManageRight = "Program Settings";

        // A failed lookup is logged through `log` and counts as no right.
        public static bool CanManage(int idUser, Action<string> log)
        {
            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(rentelin.Framework.Data.DataService.ConnectionString()))
                {
                    conn.Open();
                    using (var cmd = new System.Data.SqlClient.SqlCommand(
                        "SELECT CASE WHEN EXISTS (SELECT 1 FROM [User] WHERE IdUser = @U AND IsAdmin = 1) "
                        + "OR EXISTS (SELECT 1 FROM UserRight WHERE IdUser = @U AND RightName = @R) THEN 1 ELSE 0 END", conn))
                    {
                        cmd.Parameters.Add("@U", System.Data.SqlDbType.Int).Value = idUser;
                        cmd.Parameters.Add("@R", System.Data.SqlDbType.NVarChar, 100).Value = ManageRight;
                        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                    }
                }
            }
            catch (Exception ex)
            {
                if (log != null) log("The manage right of user " + idUser + " could not be read: " + ex.Message);
                return false;
            }
        }
    }
}
