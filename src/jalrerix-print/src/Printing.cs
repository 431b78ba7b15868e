using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace BmPrint
{
    // Sends raw printer data: to a LAN printer's raw port, or as a RAW job through the
    // Windows spooler. Each call returns null on success, else an error code for the client.
    internal static class Printing
    {
        const int ConnectTimeoutMs = 3000;

        public static string PrintLan(string ip, int port, byte[] raw, int copies)
        {
            using (TcpClient c = new TcpClient())
            {
                try
                {
                    if (!c.ConnectAsync(ip, port).Wait(ConnectTimeoutMs)) return "printer_unreachable";
                }
                catch { return "printer_unreachable"; }
                try
                {
                    NetworkStream s = c.GetStream();
                    for (int i = 0; i < copies; i++) s.Write(raw, 0, raw.Length);
                    s.Flush();
                }
                catch { return "print_failed"; }
            }
            return null;
        }

        public static string PrintWindows(string name, byte[] raw, int copies)
        {
            IntPtr h;
            if (!OpenPrinter(name, out h, IntPtr.Zero)) return "printer_open_failed";
            try
            {
                DocInfo1 doc = new DocInfo1 { DocName = "jalrerix-print", DataType = "RAW" };
                if (StartDocPrinter(h, 1, doc) == 0) return "print_failed";
                bool page = StartPagePrinter(h);
                bool ok = page;
                for (int i = 0; ok && i < copies; i++)
                {
                    int written;
                    ok = WritePrinter(h, raw, raw.Length, out written) && written == raw.Length;
                }
                if (page) ok &= EndPagePrinter(h);
                ok &= EndDocPrinter(h);
                return ok ? null : "print_failed";
            }
            finally
            {
                ClosePrinter(h);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        sealed class DocInfo1
        {
            public string DocName;
            public string OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode)]
        static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode)]
        static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo1 doc);

        [DllImport("winspool.drv")]
        static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv")]
        static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

        [DllImport("winspool.drv")]
        static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv")]
        static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv")]
        static extern bool ClosePrinter(IntPtr handle);
    }
}
