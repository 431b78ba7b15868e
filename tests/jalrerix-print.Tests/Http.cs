using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BmPrint.Tests
{
    // Starts the real Server once (its port is fixed) and keeps the status it gave before any scan.
    public sealed class ServerFixture : IDisposable
    {
        readonly Server server = new Server();
        public readonly Dictionary<string, object> StatusBeforeScan;

        public ServerFixture()
        {
            server.Start();
            StatusBeforeScan = Http.Send("GET", "/v1/status").Json;
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }

    internal sealed class Response
    {
        public int Status;
        public string Head;
        public string Body;

        public Dictionary<string, object> Json
        {
            get { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Body); }
        }
    }

    // Raw HTTP over a TcpClient, so that a test sets Host, Origin and Content-Length itself.
    internal static class Http
    {
        public static Response Send(string method, string path, string body = null,
            string origin = "http://localhost:3000", string host = "127.0.0.1:17890",
            string contentType = "application/json", string contentLength = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(method).Append(' ').Append(path).Append(" HTTP/1.1\r\nHost: ").Append(host).Append("\r\n");
            if (origin != null) sb.Append("Origin: ").Append(origin).Append("\r\n");
            if (body != null)
            {
                sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
                sb.Append("Content-Length: ").Append(contentLength ?? Encoding.UTF8.GetByteCount(body).ToString()).Append("\r\n");
            }
            sb.Append("\r\n").Append(body);
            using (TcpClient c = new TcpClient("127.0.0.1", 17890))
            {
                byte[] request = Encoding.UTF8.GetBytes(sb.ToString());
                c.GetStream().Write(request, 0, request.Length);
                string text = new StreamReader(c.GetStream(), Encoding.UTF8).ReadToEnd();
                int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                return new Response
                {
                    Status = int.Parse(text.Substring(9, 3)),
                    Head = text.Substring(0, end),
                    Body = text.Substring(end + 4)
                };
            }
        }

        public static Response Print(string printerId, string data, int copies)
        {
            return Send("POST", "/v1/print",
                "{\"printerId\":\"" + printerId + "\",\"data\":\"" + data + "\",\"copies\":" + copies + "}");
        }
    }
}
