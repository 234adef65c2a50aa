// Stand-in for another RALSAVEL module, Workspace (rentelin.easyjob.Customizing.RALSAVEL.Workspace):
// its RalsavelPluginInfo, through which the Center lists the module and shows and stores its
// settings, as a web page (schema, values, actions) or as the module's own panel. The settings
// are kept in the host's database, table cuspemuWorkspaceSetting (Name, Value).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using rentelin.Framework.Data;

namespace rentelin.easyjob.Customizing.RALSAVEL.Workspace
{
    public class RalsavelPluginInfo
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public string DisplayName { get { return "Workspace"; } }
        public string Group { get { return "Resources & staffing"; } }
        // The stand-in checks no licence itself.
        public string LicenseMode { get { return "none"; } }

        public string GetSettingsSchema()
        {
            return "{\"fields\":["
                 + "{\"key\":\"Folder\",\"label\":\"Workspace folder\",\"type\":\"text\"},"
                 + "{\"key\":\"SyncMinutes\",\"label\":\"Sync every (minutes)\",\"type\":\"number\"},"
                 + "{\"key\":\"AutoSync\",\"label\":\"Sync automatically\",\"type\":\"bool\"}],"
                 + "\"actions\":[{\"id\":\"check\",\"label\":\"Check settings\"}]}";
        }

        public string GetSettingsValues()
        {
            Values v = Load();
            return Json.Serialize(new Dictionary<string, object>
                { { "Folder", v.Folder }, { "SyncMinutes", v.SyncMinutes }, { "AutoSync", v.AutoSync } });
        }

        /// <summary>Stores complete settings; incomplete ones are refused with the problem.</summary>
        public string SaveSettingsValues(string valuesJson)
        {
            Values v = Values.FromJson(valuesJson);
            string problem = v.Problem();
            if (problem != null)
                return Error(problem);
            Store(v);
            return "";
        }

        public string RunSettingsAction(string action, string valuesJson, string item)
        {
            if (action != "check")
                return Error("Workspace has no action '" + action + "'.");
            string problem = Values.FromJson(valuesJson).Problem();
            return problem != null ? Error(problem)
                : Json.Serialize(new Dictionary<string, object> { { "message", "The settings are complete." } });
        }

        // The panel opens with the stored values.
        public UserControl CreateSettingsPanel()
        {
            var panel = new SettingsPanel();
            panel.ShowValues(Load());
            return panel;
        }

        public void ReloadSettings(UserControl panel)
        {
            ((SettingsPanel) panel).ShowValues(Load());
        }

        public string SaveSettings(UserControl panel)
        {
            Values v = ((SettingsPanel) panel).Read();
            string problem = v.Problem();
            if (problem != null)
                return problem;
            Store(v);
            return null;
        }

        private static string Error(string message)
        {
            return Json.Serialize(new Dictionary<string, object> { { "error", message } });
        }

        private static Values Load()
        {
            var v = new Values();
            using (var conn = Open())
            using (var cmd = new SqlCommand("SELECT Name, Value FROM dbo.cuspemuWorkspaceSetting", conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string value = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    switch (reader.GetString(0))
                    {
                        case "Folder": v.Folder = value; break;
                        case "SyncMinutes": v.SyncMinutes = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "AutoSync": v.AutoSync = value == "1"; break;
                    }
                }
            }
            return v;
        }

        private static void Store(Values v)
        {
            using (var conn = Open())
            {
                Store(conn, "Folder", v.Folder);
                Store(conn, "SyncMinutes", v.SyncMinutes.ToString(CultureInfo.InvariantCulture));
                Store(conn, "AutoSync", v.AutoSync ? "1" : "0");
            }
        }

        private static void Store(SqlConnection conn, string name, string value)
        {
            using (var cmd = new SqlCommand(
                "IF EXISTS (SELECT 1 FROM dbo.cuspemuWorkspaceSetting WHERE Name = @N) "
                + "  UPDATE dbo.cuspemuWorkspaceSetting SET Value = @V WHERE Name = @N "
                + "ELSE "
                + "  INSERT INTO dbo.cuspemuWorkspaceSetting (Name, Value) VALUES (@N, @V)", conn))
            {
                cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 100).Value = name;
                cmd.Parameters.Add("@V", System.Data.SqlDbType.NVarChar, -1).Value = value;
                cmd.ExecuteNonQuery();
            }
        }

        // An open connection to the host's database, with the settings table in place.
        private static SqlConnection Open()
        {
            var conn = new SqlConnection(DataService.ConnectionString());
            conn.Open();
            using (var cmd = new SqlCommand(
                "IF OBJECT_ID(N'dbo.cuspemuWorkspaceSetting', N'U') IS NULL "
                + "CREATE TABLE dbo.cuspemuWorkspaceSetting (Name nvarchar(100) NOT NULL PRIMARY KEY, Value nvarchar(max) NULL)", conn))
                cmd.ExecuteNonQuery();
            return conn;
        }

        internal sealed class Values
        {
            public string Folder = "";
            public int SyncMinutes = 15;
            public bool AutoSync;

            public static Values FromJson(string json)
            {
                var d = Json.DeserializeObject(json) as Dictionary<string, object> ?? new Dictionary<string, object>();
                var v = new Values();
                object x;
                if (d.TryGetValue("Folder", out x)) v.Folder = Convert.ToString(x, CultureInfo.InvariantCulture) ?? "";
                if (d.TryGetValue("SyncMinutes", out x)) v.SyncMinutes = x == null ? 0 : Convert.ToInt32(x, CultureInfo.InvariantCulture);
                if (d.TryGetValue("AutoSync", out x)) v.AutoSync = x != null && Convert.ToBoolean(x, CultureInfo.InvariantCulture);
                return v;
            }

            /// <summary>What keeps the settings from being complete, or null.</summary>
            public string Problem()
            {
                if (Folder.Trim().Length == 0)
                    return "The workspace folder is missing.";
                if (!Directory.Exists(Folder.Trim()))
                    return "The workspace folder " + Folder.Trim() + " does not exist.";
                if (AutoSync && SyncMinutes <= 0)
                    return "Automatic sync needs an interval of at least one minute.";
                return null;
            }
        }

        private sealed class SettingsPanel : UserControl
        {
            private readonly TextBox _folder = new TextBox { Location = new Point(170, 8), Width = 290 };
            private readonly NumericUpDown _minutes = new NumericUpDown { Location = new Point(170, 40), Width = 80, Maximum = 1440 };
            private readonly CheckBox _autoSync = new CheckBox { Location = new Point(170, 72), AutoSize = true, Text = "Sync automatically" };

            public SettingsPanel()
            {
                Size = new Size(480, 104);
                Controls.Add(new Label { Location = new Point(0, 11), AutoSize = true, Text = "Workspace folder" });
                Controls.Add(new Label { Location = new Point(0, 43), AutoSize = true, Text = "Sync every (minutes)" });
                Controls.Add(_folder);
                Controls.Add(_minutes);
                Controls.Add(_autoSync);
            }

            public void ShowValues(Values v)
            {
                _folder.Text = v.Folder;
                _minutes.Value = Math.Max(0, Math.Min(1440, v.SyncMinutes));
                _autoSync.Checked = v.AutoSync;
            }

            public Values Read()
            {
                return new Values { Folder = _folder.Text, SyncMinutes = (int) _minutes.Value, AutoSync = _autoSync.Checked };
            }
        }
    }
}
