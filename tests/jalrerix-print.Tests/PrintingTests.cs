using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BmPrint.Tests
{
    // Needs the stand-ins of stubs/prepare; each writes what it prints into JALRERIX_SPOOL_DIR.
    [Collection("server")]
    public class PrintingTests
    {
        [Theory]
        [InlineData("lan:127.0.0.5:9100", "lan-127.0.0.5")]
        [InlineData("win:Label_Printer", "Label_Printer")]
        public void PrintLandsEveryCopyInThePrinter(string printerId, string file)
        {
            Http.Send("POST", "/v1/discover", "{}");
            string path = Path.Combine(Environment.GetEnvironmentVariable("JALRERIX_SPOOL_DIR"), file);
            long before = File.Exists(path) ? new FileInfo(path).Length : 0;
            byte[] label = Encoding.ASCII.GetBytes("^XA^FD" + Guid.NewGuid() + "^FS^XZ\n");

            Assert.Equal(true, Http.Print(printerId, Convert.ToBase64String(label), 2).Json["ok"]);

            byte[] expected = label.Concat(label).ToArray();
            // socat writes to its file a moment after the connection closes.
            for (int i = 0; i < 50 && (!File.Exists(path) || new FileInfo(path).Length < before + expected.Length); i++)
                Thread.Sleep(100);
            Assert.Equal(expected, File.ReadAllBytes(path).Skip((int)before).ToArray());
        }

        [Fact]
        public void BadPrintRequestsGetTheirErrorCodes()
        {
            Http.Send("POST", "/v1/discover", "{}");
            Assert.Equal("bad_json", Http.Send("POST", "/v1/print", "not json").Json["error"]);
            Assert.Equal("bad_request",
                Http.Send("POST", "/v1/print", "{\"printerId\":\"win:Label_Printer\"}").Json["error"]);
            Assert.Equal("bad_copies", Http.Print("win:Label_Printer", "SGk=", 6).Json["error"]);
            Assert.Equal("bad_data", Http.Print("win:Label_Printer", "not base64!", 1).Json["error"]);
            Assert.Equal("unknown_printer", Http.Print("lan:127.0.0.9:9100", "SGk=", 1).Json["error"]);
            Assert.Equal("unknown_printer", Http.Print("win:No_Such_Printer", "SGk=", 1).Json["error"]);
            Assert.Equal("unknown_printer", Http.Print("usb:Label_Printer", "SGk=", 1).Json["error"]);
        }

        [Fact]
        public void LanPrinterGoneSinceTheScanIsUnreachable()
        {
            TcpListener printer = new TcpListener(IPAddress.Parse("127.0.0.7"), 9100);
            printer.Start();
            Http.Send("POST", "/v1/discover", "{}");
            printer.Stop();
            Assert.Equal("printer_unreachable", Http.Print("lan:127.0.0.7:9100", "SGk=", 1).Json["error"]);
        }
    }
}
