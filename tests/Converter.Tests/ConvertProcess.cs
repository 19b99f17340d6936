using System;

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

        /// <summary>Runs this assembly as its own process and returns its output lines.</summary>
        public static string[] Run(params string[] args)
        {
            return global::Tests.TestProcess.Run("Converter.Tests.exe", args);
        }
    }
}
