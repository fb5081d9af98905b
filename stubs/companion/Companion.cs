// Stand-in for the Companion program (Grimlight Companion.exe): it holds the app mutex while it
// runs, confirms an update's start through the ready event and quits when the quit event is set.
using System.Threading;

class Companion
{
    private static int Main(string[] args)
    {
        using (Mutex app = new Mutex(false, Lifecycle.Name("")))
        {
            if (!Lifecycle.Acquire(app, 0)) return 1;
            using (EventWaitHandle quit = new EventWaitHandle(false, EventResetMode.ManualReset, Lifecycle.Name("-quit-update")))
            {
                if (args.Length == 2 && args[0] == "--updated")
                    using (EventWaitHandle ready = EventWaitHandle.OpenExisting(Lifecycle.Name("-ready-" + args[1]))) ready.Set();
                quit.WaitOne(Timeout.Infinite);
            }
            app.ReleaseMutex();
            return 0;
        }
    }
}
