/*
 * Installs an update of the companion app from a zip payload embedded in this executable, with one
 * setup at a time per user session. Main extracts the payload into a new folder under local
 * application data and has a bundled Python worker verify it. It then takes the app's named mutex,
 * signalling a running instance to quit first. With the mutex held it runs the worker's upgrade
 * step, releases the mutex, launches the new release and waits for its ready event before
 * completing the upgrade. On failure it stops the new process, retakes the mutex, asks the worker
 * to roll back and relaunches the previous release.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Lifecycle
{
    /// <summary>
    /// Builds a session-local kernel object name ending in the current user's SID, so each user
    /// gets separate mutexes and events.
    /// </summary>
    public static string Name(string suffix)
    {
        return @"Local\GrimlightCompanion" + suffix + "-" + WindowsIdentity.GetCurrent().User.Value;
    }
    /// <summary>
    /// An abandoned mutex is still granted to the waiting thread, so returning true matches the
    /// real ownership.
    /// </summary>
    public static bool Acquire(Mutex mutex, int milliseconds)
    {
        try { return mutex.WaitOne(milliseconds); }
        catch (AbandonedMutexException) { return true; }
    }
    /// <summary>
    /// A zero-timeout probe first checks whether no instance holds the mutex. Otherwise the running
    /// instance is asked to quit through its named event, and false comes back at once when that
    /// event cannot be opened.
    /// </summary>
    public static bool RequestExit(Mutex appMutex, int milliseconds)
    {
        if (Acquire(appMutex, 0)) return true;
        try { using (EventWaitHandle quit = EventWaitHandle.OpenExisting(Name("-quit-update"))) quit.Set(); }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        // Waits for the signalled instance to exit and release the mutex; a timeout also returns
        // false.
        return Acquire(appMutex, milliseconds);
    }
}

class Setup
{
    /// <summary>
    /// Strips embedded quotes before wrapping, so the quoting stays balanced on the command line.
    /// </summary>
    private static string Quote(string path) { return "\"" + path.Replace("\"", "") + "\""; }
    /// <summary>
    /// Runs the packaged Python on companion.py with an action word and returns the "result" object
    /// from the JSON it prints. -I isolates Python from environment and user site settings, and -B
    /// stops bytecode writing.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> Worker(string package, string action)
    {
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(package, "runtime", "python.exe"));
        start.Arguments = "-I -B " + Quote(Path.Combine(package, "companion.py")) + " " + action;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.WorkingDirectory = package;
        using (Process process = Process.Start(start))
        {
            // Both pipes are drained asynchronously before waiting, so a full buffer cannot block
            // the child and stall WaitForExit.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(120000)) { process.Kill(); throw new IOException("The update did not finish in time."); }
            Task.WaitAll(output, error);
            var raw = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(output.Result);
            // A nonzero exit code or ok false becomes an IOException carrying the worker's message
            // when it gives one.
            if (process.ExitCode != 0 || !(bool)raw["ok"])
                throw new IOException(raw.ContainsKey("message") ? (string)raw["message"] : "Package verification failed.");
            return (System.Collections.Generic.Dictionary<string, object>)raw["result"];
        }
    }
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        bool createdNew;
        using (Mutex mutex = new Mutex(true, Lifecycle.Name("-setup"), out createdNew))
        {
            // createdNew false means another setup already owns the name.
            if (!createdNew) { MessageBox.Show("Another Companion setup is already running.", "Grimlight Companion"); return 1; }
            string packageDir = null;
            Process companion = null;
            bool appMutexHeld = false;
            // appMutexHeld records whether this thread owns the app mutex, so the catch and
            // finally blocks release it only when owned.
            using (Mutex appMutex = new Mutex(false, Lifecycle.Name("")))
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GrimlightCompanion", "setup", Guid.NewGuid().ToString("N"));
            // Walks from the target up to the drive root and refuses if any existing folder is a
            // reparse point, such as a junction or symlink.
            for (DirectoryInfo check = new DirectoryInfo(root); check != null; check = check.Parent)
                if (check.Exists && (check.Attributes & FileAttributes.ReparsePoint) != 0) throw new Exception("Linked install folders are unsupported.");
            Directory.CreateDirectory(root);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.FullName.Contains("..") || entry.FullName.Contains(":") || entry.FullName.Contains("\\") || entry.FullName.StartsWith("/")) throw new Exception("Invalid package path.");
                    string destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // The separator suffix stops a sibling folder whose name merely starts with
                    // root from passing.
                    if (!destination.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid package path.");
                    // Directory entries end in "/"; their folders are created when the files
                    // inside them are written.
                    if (entry.FullName.EndsWith("/")) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (Stream input = entry.Open(), output = File.Create(destination)) input.CopyTo(output);
                }
            packageDir = Path.Combine(root, "Grimlight Companion");
            Worker(packageDir, "verify");
            // Loops until the mutex is held. Cancel exits before any upgrade step has run.
            while (!(appMutexHeld = Lifecycle.RequestExit(appMutex, 30000)))
            {
                DialogResult choice = MessageBox.Show("A Companion window or older tray version is still running.\nChoose Quit from its tray menu, then Retry. Closing its window only hides it.\nSetup will wait instead of opening the old version.",
                    "Finish the Companion update", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information);
                if (choice != DialogResult.Retry) return 1;
            }
            // Runs only while the app mutex is held; the worker reports the new release folder.
            var result = Worker(packageDir, "upgrade");
            string releaseDir = (string)result["release"];
            string executable = Path.Combine(releaseDir, "Grimlight Companion.exe");
            // The token gives each launch its own ready event, passed to the new process after
            // --updated.
            string token = Guid.NewGuid().ToString("N");
            // Created before launch so the event already exists when the new process signals it.
            using (EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, Lifecycle.Name("-ready-" + token)))
            {
                // Released first so the new instance can take the app mutex.
                appMutex.ReleaseMutex(); appMutexHeld = false;
                ProcessStartInfo openNew = new ProcessStartInfo(executable);
                openNew.Arguments = "--updated " + token;
                openNew.UseShellExecute = false;
                openNew.WorkingDirectory = releaseDir;
                companion = Process.Start(openNew);
                // Fails after 45 seconds, or if the process has already exited even though it
                // signalled.
                if (!ready.WaitOne(45000) || companion.HasExited)
                    throw new IOException("The new Companion did not confirm startup. Your previous release and saved settings are retained.");
                // Completion runs only after the new release confirmed startup.
                Worker(packageDir, "complete-upgrade");
            }
            return 0;
        }
        catch (Exception ex)
        {
            string extra = "";
            try
            {
                if (companion != null && !companion.HasExited) { companion.Kill(); companion.WaitForExit(5000); }
                // Rollback needs the app mutex, so setup waits up to 5 seconds to retake it.
                if (!appMutexHeld) appMutexHeld = Lifecycle.Acquire(appMutex, 5000);
                // A null packageDir means extraction never finished, so there is nothing to roll
                // back.
                if (packageDir != null && appMutexHeld)
                {
                    var restored = Worker(packageDir, "rollback-upgrade");
                    // The previous release is relaunched only when the worker names one, after
                    // releasing the mutex so it can take it.
                    if (restored.ContainsKey("release"))
                    {
                        string releaseDir = (string)restored["release"];
                        appMutex.ReleaseMutex(); appMutexHeld = false;
                        ProcessStartInfo openPrevious = new ProcessStartInfo(Path.Combine(releaseDir, "Grimlight Companion.exe"));
                        openPrevious.UseShellExecute = false;
                        openPrevious.WorkingDirectory = releaseDir;
                        Process.Start(openPrevious);
                        extra = "\nYour previous Companion and settings were restored.";
                    }
                }
            }
            catch { extra = "\nRecovery needs attention. Your previous release and backup are retained."; }
            MessageBox.Show("Setup could not finish. " + ex.Message + extra, "Grimlight Companion");
            return 1;
        }
        finally { if (appMutexHeld) appMutex.ReleaseMutex(); if (companion != null) companion.Dispose(); mutex.ReleaseMutex(); }
        }
    }
}
