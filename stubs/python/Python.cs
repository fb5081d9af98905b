// Stand-in for the Companion package's Python runtime (runtime/python.exe): it runs this machine's
// python3 with the same arguments, passes its output through and returns its exit code.
using System.Diagnostics;

class Python
{
    private static int Main(string[] args)
    {
        // Each argument is quoted again so paths with spaces stay whole.
        ProcessStartInfo start = new ProcessStartInfo("python3", "\"" + string.Join("\" \"", args) + "\"");
        start.UseShellExecute = false;
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
