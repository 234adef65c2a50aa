using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

// The SQL Server stand-in, once per test process, on a free loopback port with a fresh database file.
internal static class SqlStandIn
{
    private static readonly string Db = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N") + ".db");

    public static string ConnectionString { get; } =
        "Data Source=127.0.0.1," + StandIn.Start("SqlServer", "--db \"" + Db + "\"", Db)
        + ";Initial Catalog=easyjob;User ID=sa;Password=easyjob;Encrypt=false";
}

// The vendor's servers and the host's WebApi Ping, serving the host stand-in's Customizing folder.
internal static class ServersStandIn
{
    public static string Url { get; } =
        "http://127.0.0.1:" + StandIn.Start("Servers", "--customizing \"" + Path.Combine(StandIn.Root, "build", "easyjob", "Customizing") + "\"", null);
}

internal static class StandIn
{
    // The test project records the repository's root in its assembly.
    public static readonly string Root = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;

    // A loopback port that nothing listens on.
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Starts build/<name>/<name>.exe on a free port and ends it (and deletes `file`) when the tests are done.
    public static int Start(string name, string args, string file)
    {
        var exe = Path.Combine(Root, "build", name, name + ".exe");
        var port = FreePort();

        var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --port " + port + " " + args)
                                    { UseShellExecute = false, RedirectStandardOutput = true });
        var ready = new ManualResetEvent(false);
        // Its output is read to the end, so a full pipe never stalls it.
        process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
            { if (e.Data != null && e.Data.StartsWith("listening on")) ready.Set(); };
        process.BeginOutputReadLine();
        EventHandler end = delegate
        {
            try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); if (file != null) File.Delete(file); } catch { }
        };
        // The runner may unload the tests' AppDomain without ending the process.
        AppDomain.CurrentDomain.DomainUnload += end;
        AppDomain.CurrentDomain.ProcessExit += end;
        if (!ready.WaitOne(TimeSpan.FromSeconds(30))) { end(null, null); throw new Exception("The stand-in didn't start: " + exe); }
        return port;
    }
}
