// Stand-in for easyjob's data layer (rentelin.Framework.Data.DataService): the connection string
// of the host's database, and one-value queries on it.
using System.Data.SqlClient;

namespace rentelin.Framework.Data
{
    public static class DataService
    {
        private static string _connectionString;

        public static string ConnectionString()
        {
            return _connectionString;
        }

        /// <summary>Set by the host at start from its config file (and by tests).</summary>
        public static void SetConnectionString(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>The first column of the first row, or null when there is no row.</summary>
        public static object ExecuteScalar(string sql)
        {
            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }
    }
}
