using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

// Starts the SQL Server stand-in (build/SqlServer/SqlServer.exe) once per test process, on a free
// loopback port with a fresh database file, and ends it when the tests are done.
internal static class SqlStandIn
{
    public static string ConnectionString { get; } = Start();

    private static string Start()
    {
        // The test project records the repository's root in its assembly.
        var root = typeof(SqlStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;
        var exe = Path.Combine(root, "build", "SqlServer", "SqlServer.exe");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var db = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N") + ".db");

        var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --port " + port + " --db \"" + db + "\"")
                                    { UseShellExecute = false, RedirectStandardOutput = true });
        var ready = new ManualResetEvent(false);
        // Its output is read to the end, so a full pipe never stalls it.
        process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
            { if (e.Data != null && e.Data.StartsWith("listening on")) ready.Set(); };
        process.BeginOutputReadLine();
        EventHandler end = delegate
        {
            try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); File.Delete(db); } catch { }
        };
        // The runner may unload the tests' AppDomain without ending the process.
        AppDomain.CurrentDomain.DomainUnload += end;
        AppDomain.CurrentDomain.ProcessExit += end;
        if (!ready.WaitOne(TimeSpan.FromSeconds(30))) { end(null, null); throw new Exception("The SQL Server stand-in didn't start: " + exe); }
        return "Data Source=127.0.0.1," + port + ";Initial Catalog=easyjob;User ID=sa;Password=easyjob;Encrypt=false";
    }
}
