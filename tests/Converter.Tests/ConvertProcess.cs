using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Converter.Tests
{
    /// <summary>
    /// This test assembly run as its own process. Under Mono, Application.ExecutablePath is the
    /// process's first argument, so GetMapData finds the maps copied beside this assembly only in
    /// a process started from here (in the test host it looks beside the host). Arguments:
    /// product [folder target]; it does what the main window's Convert does and prints the map's
    /// rows as "RecordId|Sequence", or the type of the exception thrown.
    /// </summary>
    public static class ConvertProcess
    {
        public static int Main(string[] args)
        {
            try
            {
                MapData mapData = ReturnConverter.GetMapData(args[0]);
                if (args.Length > 2)
                {
                    new ReturnConverter().ConvertAllReturns(ReturnConverter.GetImporter(args[0], args[1]), mapData, args[2]);
                }
                foreach (MapData.MapRow row in mapData.Map.Rows)
                {
                    Console.WriteLine(row.RecordId + "|" + row.Sequence);
                }
            }
            catch (Exception x)
            {
                Console.WriteLine(x.GetType().Name);
            }
            return 0;
        }

        /// <summary>Runs the process and returns its output lines; a process still running after a minute (a message box) is ended and fails the test.</summary>
        public static string[] Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Converter.Tests.exe");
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
                    throw new TimeoutException("ConvertProcess did not end: " + string.Join(" ", args));
                }
                return output.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
