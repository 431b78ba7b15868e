using System;

namespace BmPrint
{
    // One timestamped line per call on standard output. Console.Out is synchronized,
    // so request threads that log at once each get a whole line.
    internal static class Log
    {
        public static void Write(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
        }
    }
}
