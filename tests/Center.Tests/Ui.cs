using System;
using System.Threading;
using System.Windows.Forms;

// One WinForms thread for the whole test run, as the host program has one: every form and
// control of a test is made and used on it.
internal static class Ui
{
    private static readonly Control Pump = Start();

    private static Control Start()
    {
        Control pump = null;
        var ready = new ManualResetEvent(false);
        var thread = new Thread(() =>
        {
            pump = new Control();
            pump.CreateControl();
            ready.Set();
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.WaitOne();
        return pump;
    }

    public static void Run(Action action)
    {
        Pump.Invoke(action);
    }

    public static T Run<T>(Func<T> func)
    {
        return (T) Pump.Invoke(func);
    }

    // Polls `condition` on the UI thread until it holds; false when the time runs out.
    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            if (Run(condition)) return true;
            Thread.Sleep(100);
        }
        return false;
    }
}
