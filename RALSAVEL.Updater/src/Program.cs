using System;
using System.ServiceProcess;
using System.Threading;

namespace RALSAVEL.Updater
{
    internal static class Program
    {
        private static void Main()
        {
            // Windows says whether a user started the exe. Mono always says no, but mono-service
            // runs Main in an AppDomain of its own, while a console start runs it in the default
            // one.
            var interactive = Type.GetType("Mono.Runtime") != null
                ? AppDomain.CurrentDomain.IsDefaultAppDomain() : Environment.UserInteractive;
            if (!interactive) { ServiceBase.Run(new UpdaterService()); return; }

            // In the console the loop runs until the process ends (Ctrl+C).
            Log.Write(Config.ServiceName + " runs in the console - Ctrl+C ends it.");
            Worker.Run(Config.ConnectionString(), Config.CustomizingFolder(), new ManualResetEvent(false));
        }
    }

    internal sealed class UpdaterService : ServiceBase
    {
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _thread;

        public UpdaterService() { ServiceName = Config.ServiceName; }

        protected override void OnStart(string[] args)
        {
            // OnStart must return promptly, so the loop runs on a thread of its own.
            _thread = new Thread(delegate() { Worker.Run(Config.ConnectionString(), Config.CustomizingFolder(), _stop); })
                      { IsBackground = true, Name = "Updater loop" };
            _thread.Start();
        }

        protected override void OnStop()
        {
            _stop.Set();
            // A cycle busy with a download gets a while to finish before the service ends.
            _thread.Join(TimeSpan.FromSeconds(60));
        }
    }
}
