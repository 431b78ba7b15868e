using System;
using System.Threading;

namespace BmPrint
{
    internal static class Program
    {
        static void Main()
        {
            Server server = new Server();
            server.Start();
            ManualResetEvent quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            quit.WaitOne();
            server.Stop();
        }
    }
}
