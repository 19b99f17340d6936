using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>
    /// Runs a test assembly beside this one as its own mono process. Under Mono,
    /// Application.ExecutablePath is the process's first argument, so GetMapData finds the maps
    /// copied beside the test assembly only in a process started from here.
    /// </summary>
    public static class TestProcess
    {
        /// <summary>Runs the exe and returns its output lines; a process still running after a minute (a message box) is ended and fails the test.</summary>
        public static string[] Run(string exeName, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException(exeName + " did not end: " + string.Join(" ", args));
                }
                return output.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
