using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// Each test runs the built Setup.exe as a user does, with its own HOME. The tests share the
// session's names, so they stand in one class and run one at a time.
public class SetupTests : IDisposable
{
    [DllImport("libc")] private static extern int symlink(string target, string link);
    private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<Process> setups = new List<Process>();
    private string Data { get { return Path.Combine(home, ".local", "share", "GrimlightCompanion"); } }
    private string Current { get { return File.ReadAllText(Path.Combine(Data, "current.txt")); } }

    private Process Start()
    {
        ProcessStartInfo start = new ProcessStartInfo(typeof(Lifecycle).Assembly.Location);
        start.UseShellExecute = false;
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        Process setup = Process.Start(start);
        setups.Add(setup);
        return setup;
    }
    private int Run()
    {
        Process setup = Start();
        Assert.True(setup.WaitForExit(60000));
        return setup.ExitCode;
    }
    // True once a window with this title is on the screen while the setup still runs.
    private static bool MessageShown(Process setup, string title)
    {
        for (int i = 0; i < 600 && !setup.HasExited; i++, Thread.Sleep(100))
        {
            ProcessStartInfo start = new ProcessStartInfo("xwininfo", "-root -tree");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process windows = Process.Start(start))
                if (windows.StandardOutput.ReadToEnd().Contains("\"" + title + "\"")) return true;
        }
        return false;
    }
    private static List<string> CommandLines()
    {
        List<string> lines = new List<string>();
        foreach (string process in Directory.GetDirectories("/proc"))
            try { lines.Add(File.ReadAllText(Path.Combine(process, "cmdline"))); } catch (IOException) { }
        return lines;
    }

    public void Dispose()
    {
        foreach (Process setup in setups) { if (!setup.HasExited) setup.Kill(); setup.WaitForExit(); }
        // A Companion left running is asked to quit through its quit event.
        using (Mutex app = new Mutex(false, Lifecycle.Name("")))
            if (Lifecycle.RequestExit(app, 10000)) app.ReleaseMutex();
        Directory.Delete(home, true);
    }

    [Fact]
    public void InstallsThenUpgradesOverTheRunningCompanion()
    {
        Assert.Equal(0, Run());
        string first = Current;
        Assert.Equal(0, Run());
        Assert.NotEqual(first, Current);
        Assert.DoesNotContain(CommandLines(), line => line.Contains(first));
        Assert.True(File.Exists(Path.Combine(Data, "releases", Current, "Grimlight Companion.exe")));
        Assert.False(Directory.Exists(Path.Combine(Data, "backup")));
    }

    [Fact]
    public void RefusesASecondSetup()
    {
        using (new Mutex(true, Lifecycle.Name("-setup")))
        {
            Assert.True(MessageShown(Start(), "Grimlight Companion"));
            Assert.False(Directory.Exists(Data));
        }
    }

    [Fact]
    public void RefusesALinkedInstallFolder()
    {
        string elsewhere = Directory.CreateDirectory(Path.Combine(home, "elsewhere")).FullName;
        Directory.CreateDirectory(Path.Combine(home, ".local"));
        Assert.Equal(0, symlink(elsewhere, Path.Combine(home, ".local", "share")));
        Assert.True(MessageShown(Start(), "Grimlight Companion"));
        Assert.Empty(Directory.GetFileSystemEntries(elsewhere));
    }

    [Fact]
    public void AsksTheUserToCloseACompanionThatCannotBeAskedToQuit()
    {
        using (new Mutex(true, Lifecycle.Name("")))
        {
            Assert.True(MessageShown(Start(), "Finish the Companion update"));
            // The package is unpacked and verified, but no upgrade has started.
            Assert.Equal(new[] { "setup" }, Directory.GetFileSystemEntries(Data).Select(Path.GetFileName));
        }
    }

    [Fact]
    public void RestoresAndRestartsThePreviousReleaseWhenTheUpgradeFails()
    {
        Assert.Equal(0, Run());
        string first = Current;
        // A file where the worker keeps its backup folder makes the upgrade fail after the
        // running Companion has been closed.
        File.WriteAllText(Path.Combine(Data, "backup"), "");
        Assert.True(MessageShown(Start(), "Grimlight Companion"));
        Assert.Equal(first, Current);
        // The restarted Companion is started without --updated, unlike the one that was closed.
        Assert.Contains(CommandLines(), line => line.Contains(first) && !line.Contains("--updated"));
    }
}
