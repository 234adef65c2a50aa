using System;
using rentelin.easyjob;
using rentelin.easyjob.Settings.Session;
using rentelin.Framework.Data;

// The host program as the tests need it, set up once per test process through the host
// stand-in's own code: its database (the SQL Server stand-in), its activation and its tables.
internal static class Host
{
    // The user the host's setup writes: an easyjob admin.
    public const int ManagerId = 1;
    public const string CustomerCode = "TEST-1001";
    public const string ZipCode = "10115";
    public const string Company = "Test Rentals Ltd";
    public static string WebAppUrl { get { return ServersStandIn.Url; } }

    private static readonly object Gate = new object();
    private static bool _ready;
    private static mdiMain _main;

    public static void Ensure()
    {
        lock (Gate)
        {
            if (_ready) return;
            DataService.SetConnectionString(SqlStandIn.ConnectionString);
            PrgSet.Firmendaten = new ActivationInfo { CustomerCode = CustomerCode, ZipCode = ZipCode, Name1 = Company };
            Program.SetUpDatabase(ManagerId, "Test manager", true, new string[0], WebAppUrl);
            // The licence check and the service download go to the server stand-in.
            Environment.SetEnvironmentVariable("RALSAVEL_LICENSE_URL", WebAppUrl);
            Environment.SetEnvironmentVariable("RALSAVEL_UPDATER_URL", WebAppUrl);
            _ready = true;
        }
    }

    // The host's main window, opened once on the UI thread and kept for the whole run: the host
    // has one, and MenuInjector wires its click handler to the first one it finds.
    public static mdiMain MainWindow()
    {
        Ensure();
        return Ui.Run(() =>
        {
            if (_main == null)
            {
                _main = new mdiMain();
                _main.Show();
            }
            return _main;
        });
    }
}
