// STAND-IN for three servers that can't be had here, on one loopback port:
//   - the vendor's licence server (POST /api/v1/license/refresh) and update server
//     (/api/v1/updates, /api/v1/release/{id}, /api/v1/release/{id}/extras): a licence server,
//     so every request is refused with 403 and {"error": "..."};
//   - the host's WebApi Ping (GET /api.json/{action}/Ping): {"Version": "..."} with the file
//     version of the module DLL installed in the Customizing folder, 404 when it isn't there.
//     The action of module <Id> is "Ralsavel<Id>Info" (e.g. RalsavelWorkspaceInfo).
//
//   mono Servers.exe --port <port> --customizing <folder>
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

internal static class Program
{
    private const string ModulePrefix = "rentelin.easyjob.Customizing.RALSAVEL.";

    private static int Main(string[] args)
    {
        string port = "14331", customizing = "Customizing";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = args[i + 1];
            else if (args[i] == "--customizing") customizing = args[i + 1];
        }
        customizing = Path.GetFullPath(customizing);

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + port);
        while (true)
        {
            var context = listener.GetContext();
            try { Answer(context, customizing); }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
        }
    }

    private static void Answer(HttpListenerContext context, string customizing)
    {
        string path = context.Request.Url.AbsolutePath;
        Console.WriteLine(context.Request.HttpMethod + " " + path);
        var ping = Regex.Match(path, "^/api\\.json/Ralsavel([A-Za-z0-9]+)Info/Ping$");
        if (ping.Success)
        {
            string dll = Path.Combine(customizing, ModulePrefix + ping.Groups[1].Value + ".dll");
            if (!File.Exists(dll))
                Send(context, 404, "{\"error\": \"" + ping.Groups[1].Value + " is not installed.\"}");
            else
                Send(context, 200, "{\"Version\": \"" + FileVersionInfo.GetVersionInfo(dll).FileVersion + "\"}");
        }
        else if (path.StartsWith("/api/v1/"))
            Send(context, 403, "{\"error\": \"This licence server refuses every request: no RALSAVEL licence or release can be had here.\"}");
        else
            Send(context, 404, "{\"error\": \"Not found.\"}");
    }

    private static void Send(HttpListenerContext context, int status, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
