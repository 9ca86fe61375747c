using System;
using VetLogger;

namespace Example
{
    // A calling program: logs each line of standard input, then the error stats, and opens the log.
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int? progId = null;
            if (args.Length > 1)
            {
                progId = int.Parse(args[1]);
            }
            Log.Init(args[0], progId);
            Log.WriteToConsole = true;

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Log.Info(line);
            }

            Log.WriteErrStats();
            Console.WriteLine(Log.LogPath);
            Log.OpenLogFile();
        }
    }
}
