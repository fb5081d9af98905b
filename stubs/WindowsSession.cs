// Stand-in for the parts of the Windows session that Mono lacks off Windows: the account SID and
// named mutexes and events shared between processes. Each name is a file in the temporary folder;
// a mutex is an flock on it, an event its content. Compiled in only off Windows, in the global
// namespace, so that it comes before System.Threading and System.Security.Principal.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

internal static class WindowsSession
{
    [DllImport("libc")] internal static extern uint getuid();
    [DllImport("libc")] internal static extern int open(string path, int flags, int mode);
    [DllImport("libc")] internal static extern int flock(int fd, int operation);
    [DllImport("libc")] internal static extern int close(int fd);
    public static string PathOf(string name) { return Path.Combine(Path.GetTempPath(), name.Replace('\\', '_')); }
    public static bool Poll(Func<bool> done, int milliseconds)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); !done(); Thread.Sleep(50))
            if (milliseconds != Timeout.Infinite && clock.ElapsedMilliseconds >= milliseconds) return false;
        return true;
    }
}

internal class WindowsIdentity
{
    public SecurityIdentifier User { get { return new SecurityIdentifier("S-1-22-1-" + WindowsSession.getuid()); } }
    public static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
}

internal class Mutex : IDisposable
{
    private readonly int fd;
    // O_RDWR | O_CREAT | O_CLOEXEC, so started processes do not inherit the lock.
    public Mutex(bool initiallyOwned, string name)
    {
        fd = WindowsSession.open(WindowsSession.PathOf(name), 0x2 | 0x40 | 0x80000, 0x180);
        if (initiallyOwned) WaitOne(0);
    }
    public Mutex(bool initiallyOwned, string name, out bool createdNew) : this(false, name)
    {
        createdNew = WaitOne(0);
        if (createdNew && !initiallyOwned) ReleaseMutex();
    }
    // LOCK_EX | LOCK_NB; the lock goes with the descriptor, so a process that dies lets it go.
    public bool WaitOne(int milliseconds) { return WindowsSession.Poll(delegate { return WindowsSession.flock(fd, 2 | 4) == 0; }, milliseconds); }
    public void ReleaseMutex() { WindowsSession.flock(fd, 8); }
    public void Dispose() { WindowsSession.close(fd); }
}

internal class EventWaitHandle : IDisposable
{
    private readonly string path;
    private readonly bool made;
    private EventWaitHandle(string path) { this.path = path; }
    public EventWaitHandle(bool initialState, EventResetMode mode, string name) : this(WindowsSession.PathOf(name))
    {
        made = true;
        // An event that exists keeps its state, as on Windows.
        if (!File.Exists(path)) File.WriteAllText(path, initialState ? "set" : "");
    }
    public static EventWaitHandle OpenExisting(string name)
    {
        if (!File.Exists(WindowsSession.PathOf(name))) throw new WaitHandleCannotBeOpenedException();
        return new EventWaitHandle(WindowsSession.PathOf(name));
    }
    public void Set() { File.WriteAllText(path, "set"); }
    public bool WaitOne(int milliseconds) { return WindowsSession.Poll(delegate { return File.Exists(path) && new FileInfo(path).Length > 0; }, milliseconds); }
    public void Dispose() { if (made) File.Delete(path); }
}
