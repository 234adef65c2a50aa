// Stand-in for the easyjob host program: starts from its config file, creates its own tables,
// loads every module in the Customizing folder and tells the modules about start, login and close.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using rentelin.easyjob.Interfaces.Customizing;
using rentelin.easyjob.Settings.Session;
using rentelin.Framework.Data;

namespace rentelin.easyjob
{
    public static class Program
    {
        [STAThread]
        private static void Main()
        {
            var cfg = ConfigurationManager.AppSettings;
            DataService.SetConnectionString(cfg["ConnectionString"]);
            PrgSet.Firmendaten = new ActivationInfo
            {
                CustomerCode = cfg["CustomerCode"], ZipCode = cfg["ZipCode"], Name1 = cfg["CompanyName"]
            };
            int idUser = int.Parse(cfg["UserId"]);
            string userName = cfg["UserName"];
            SetUpDatabase(idUser, userName, bool.Parse(cfg["UserIsAdmin"]),
                (cfg["UserRights"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), cfg["WebApp.Url"]);

            Application.EnableVisualStyles();
            List<ApplicationEvents> modules = LoadModules(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cfg["CustomizingFolder"]));

            var main = new mdiMain();
            main.Text = "easyjob - " + userName;
            // The configured user logs in once the main window is up.
            main.Shown += delegate
            {
                foreach (ApplicationEvents module in modules)
                    module.UserLoggedIn(idUser);
            };
            // Any module may keep the window open.
            main.FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                bool cancel = false;
                foreach (ApplicationEvents module in modules)
                    module.Close(ref cancel);
                e.Cancel = cancel;
            };
            Application.Run(main);
        }

        /// <summary>Creates each public ApplicationEvents of every DLL in the folder, hands it its
        /// ApplicationControl and starts it. A DLL that fails is reported and skipped.</summary>
        private static List<ApplicationEvents> LoadModules(string folder)
        {
            var modules = new List<ApplicationEvents>();
            if (!Directory.Exists(folder))
                return modules;
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                try
                {
                    foreach (Type type in Assembly.LoadFrom(dll).GetExportedTypes())
                    {
                        if (type.IsAbstract || !typeof(ApplicationEvents).IsAssignableFrom(type))
                            continue;
                        var module = (ApplicationEvents) Activator.CreateInstance(type);
                        module.ApplicationControl = new ApplicationControl();
                        module.Start();
                        modules.Add(module);
                        Console.WriteLine("Loaded " + type.FullName + " from " + Path.GetFileName(dll) + ".");
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Module " + Path.GetFileName(dll) + " not loaded: " + ex.Message);
                }
            }
            return modules;
        }

        /// <summary>Creates the host's own tables where missing, writes the user with its admin flag
        /// and rights, and records the host's file version (Properties row Version) and WebApp.Url.</summary>
        public static void SetUpDatabase(int idUser, string displayName, bool isAdmin, string[] rights, string webAppUrl)
        {
            using (var conn = new SqlConnection(DataService.ConnectionString()))
            {
                conn.Open();
                Execute(conn,
                    "IF OBJECT_ID(N'dbo.Properties', N'U') IS NULL "
                    + "CREATE TABLE dbo.Properties (Name nvarchar(100) NOT NULL PRIMARY KEY, Value nvarchar(max) NULL); "
                    + "IF OBJECT_ID(N'dbo.[User]', N'U') IS NULL "
                    + "CREATE TABLE dbo.[User] (IdUser int NOT NULL PRIMARY KEY, DisplayName nvarchar(100) NULL, IsAdmin bit NOT NULL); "
                    + "IF OBJECT_ID(N'dbo.UserRight', N'U') IS NULL "
                    + "CREATE TABLE dbo.UserRight (IdUser int NOT NULL, RightName nvarchar(100) NOT NULL, PRIMARY KEY (IdUser, RightName));");
                Execute(conn,
                    "IF EXISTS (SELECT 1 FROM dbo.[User] WHERE IdUser = @U) "
                    + "  UPDATE dbo.[User] SET DisplayName = @N, IsAdmin = @A WHERE IdUser = @U "
                    + "ELSE "
                    + "  INSERT INTO dbo.[User] (IdUser, DisplayName, IsAdmin) VALUES (@U, @N, @A)",
                    "@U", idUser, "@N", displayName, "@A", isAdmin);
                Execute(conn, "DELETE FROM dbo.UserRight WHERE IdUser = @U", "@U", idUser);
                foreach (string right in rights ?? new string[0])
                    Execute(conn, "INSERT INTO dbo.UserRight (IdUser, RightName) VALUES (@U, @R)", "@U", idUser, "@R", right.Trim());
                var version = (AssemblyFileVersionAttribute) typeof(Program).Assembly
                    .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0];
                SetProperty(conn, "Version", version.Version);
                SetProperty(conn, "WebApp.Url", webAppUrl);
            }
        }

        private static void SetProperty(SqlConnection conn, string name, string value)
        {
            Execute(conn,
                "IF EXISTS (SELECT 1 FROM dbo.Properties WHERE Name = @P) "
                + "  UPDATE dbo.Properties SET Value = @V WHERE Name = @P "
                + "ELSE "
                + "  INSERT INTO dbo.Properties (Name, Value) VALUES (@P, @V)",
                "@P", name, "@V", value);
        }

        // `parameters` alternates names and values.
        private static void Execute(SqlConnection conn, string sql, params object[] parameters)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < parameters.Length; i += 2)
                    cmd.Parameters.AddWithValue((string) parameters[i], parameters[i + 1] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
