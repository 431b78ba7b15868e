/*
 * Runs a loopback-only HTTP/1.1 server that lets allowed browser origins read printer status,
 * start a printer scan and send base64-encoded raw print jobs. Start binds the listener and runs a
 * background accept thread, which hands each connection to the thread pool. On that pool thread,
 * Handle reads the request head, checks Host and then Origin, routes by method and path, reads any
 * body, and writes one response before closing the connection. Status, discover and print all go
 * through Scanner's shared printer list, and Printing does the actual sending.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BmPrint
{
    // Raw-socket loopback HTTP server. Hand-rolled rather than HttpListener because the
    // http.sys URL ACL needs elevation (or a per-user `netsh http add urlacl`, which is
    // undone by machine restarts). A bare TcpListener on 127.0.0.1 needs no privileges.
    internal sealed class Server
    {
        public const string Version = "1.0.0";
        /// <summary>
        /// HostAllowed compares the Host header against this exact port, so changing it also
        /// changes which authorities are accepted.
        /// </summary>
        const int Port = 17890;
        const int MaxBody = 2 * 1024 * 1024;
        /// <summary>
        /// ReadHead stops with null once this many bytes are buffered without the blank line that
        /// ends the headers, which leads to a 400.
        /// </summary>
        const int MaxHead = 16 * 1024;

        static readonly Regex LocalOrigin =
            new Regex(@"^http://localhost:\d+$");
        const string ProdOrigin = "https://app.example";

        /// <summary>
        /// Created once and shared by every handler thread.
        /// </summary>
        static readonly JavaScriptSerializer Json = MakeJson();

        TcpListener listener;
        Thread acceptThread;
        /// <summary>
        /// Volatile so the accept thread sees the flag that Stop sets from another thread.
        /// </summary>
        volatile bool stopping;

        public void Start()
        {
            // Binding to loopback keeps the socket unreachable from other machines.
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start(32);
            acceptThread = new Thread(AcceptLoop);
            // Background, so this thread does not keep the process alive.
            acceptThread.IsBackground = true;
            acceptThread.Start();
            Log.Write("listening on 127.0.0.1:" + Port);
        }

        public void Stop()
        {
            // The flag is set before stopping the listener so that the exception AcceptTcpClient
            // then throws ends the loop instead of being retried.
            stopping = true;
            try { listener.Stop(); } catch { }
        }

        void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch { if (stopping) break; continue; }
                // The pool thread takes ownership of the client; Handle closes it in its finally
                // block.
                ThreadPool.QueueUserWorkItem(o => Handle((TcpClient)o), c);
            }
        }

        sealed class Head
        {
            public string Method;
            public string Path;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
            /// <summary>
            /// Bytes read past the header terminator, which are the start of the body.
            /// </summary>
            public byte[] Leftover;
        }

        /// <summary>
        /// Returns the index of the first CR of CRLFCRLF; i + 3 &lt; len keeps all four bytes
        /// inside the filled part. Each call rescans from the start.
        /// </summary>
        static int IndexOfHeaderEnd(byte[] b, int len)
        {
            for (int i = 0; i + 3 < len; i++)
                if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10) return i;
            return -1;
        }

        static Head ReadHead(NetworkStream s)
        {
            // The extra 4096 bytes let a read that starts just under MaxHead still get room; for
            // example, at len 16000 up to 4480 bytes more can arrive.
            byte[] buf = new byte[MaxHead + 4096];
            int len = 0, end = -1;
            while (end < 0)
            {
                if (len >= MaxHead) return null;
                int n = s.Read(buf, len, buf.Length - len);
                // The peer closed before the headers ended.
                if (n <= 0) return null;
                len += n;
                end = IndexOfHeaderEnd(buf, len);
            }
            // Latin-1 maps each byte to one char, so any header byte decodes without loss.
            Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
            string head = latin1.GetString(buf, 0, end);
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // "POST /v1/print?x=1 HTTP/1.1" splits into three parts; fewer parts give null.
            string[] rl = lines[0].Split(' ');
            if (rl.Length < 3) return null;
            Head h = new Head();
            h.Method = rl[0].ToUpperInvariant();
            string p = rl[1];
            // The query string is dropped, so "/v1/status?x=1" routes as "/v1/status".
            int q = p.IndexOf('?');
            if (q >= 0) p = p.Substring(0, q);
            h.Path = p;
            // Names are lowercased; for a duplicate header the last one wins, and lines with no
            // colon or a leading colon are skipped.
            for (int i = 1; i < lines.Length; i++)
            {
                int c = lines[i].IndexOf(':');
                if (c > 0)
                    h.Headers[lines[i].Substring(0, c).Trim().ToLowerInvariant()] =
                        lines[i].Substring(c + 1).Trim();
            }
            int bodyStart = end + 4;
            h.Leftover = new byte[len - bodyStart];
            Array.Copy(buf, bodyStart, h.Leftover, 0, h.Leftover.Length);
            return h;
        }

        static string Header(Head h, string name)
        {
            string v;
            // Callers must pass lowercase names because ReadHead lowercases the keys.
            return h.Headers.TryGetValue(name, out v) ? v : null;
        }

        static bool OriginAllowed(string origin)
        {
            // A request with no Origin is rejected, so non-browser clients must send one too.
            if (origin == null) return false;
            return origin == ProdOrigin || LocalOrigin.IsMatch(origin);
        }

        static bool HostAllowed(string host)
        {
            if (host == null) return false;
            host = host.ToLowerInvariant();
            // The port is required: "localhost" alone or "[::1]:17890" is refused.
            return host == "127.0.0.1:" + Port || host == "localhost:" + Port;
        }

        void Handle(TcpClient client)
        {
            try
            {
                // A stalled read or write throws after 5 seconds, which ends the request through
                // the catches below.
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 5000;
                NetworkStream stream = client.GetStream();
                Head head;
                // If the head read fails, the connection closes with no response.
                try { head = ReadHead(stream); }
                catch { return; }
                if (head == null) { Send(stream, 400, "Bad Request", null, Err("bad_request")); return; }

                // DNS-rebinding guard: the Host header must be our loopback authority.
                if (!HostAllowed(Header(head, "host")))
                {
                    // Rejections before the origin check carry no CORS headers, so a browser page
                    // cannot read them.
                    Log.Write("403 host " + Header(head, "host") + " " + head.Method + " " + head.Path);
                    Send(stream, 403, "Forbidden", null, Err("forbidden_host"));
                    return;
                }
                string origin = Header(head, "origin");
                if (!OriginAllowed(origin))
                {
                    Log.Write("403 origin " + origin + " " + head.Method + " " + head.Path);
                    Send(stream, 403, "Forbidden", null, Err("forbidden_origin"));
                    return;
                }

                // A preflight to any path gets 204 with CORS headers echoing the checked origin.
                if (head.Method == "OPTIONS") { Send(stream, 204, "No Content", origin, null); return; }
                if (head.Method == "GET")
                {
                    // Status only reads the last snapshot and does not scan.
                    if (head.Path == "/v1/status") Send(stream, 200, "OK", origin, StatusJson());
                    else Send(stream, 404, "Not Found", origin, Err("not_found"));
                    return;
                }
                if (head.Method != "POST")
                {
                    Send(stream, 405, "Method Not Allowed", origin, Err("method_not_allowed"));
                    return;
                }

                // Simple-request CORS is the CSRF boundary: JSON only, so a foreign page
                // cannot forge this with a form post.
                string ct = Header(head, "content-type");
                // "application/json; charset=utf-8" reduces to "application/json"; a missing
                // header becomes "" and gets 415.
                string media = ct == null ? "" : ct.Split(';')[0].Trim().ToLowerInvariant();
                if (media != "application/json")
                {
                    Log.Write("415 content-type " + ct + " " + head.Path);
                    Send(stream, 415, "Unsupported Media Type", origin, Err("unsupported_media_type"));
                    return;
                }

                // A missing Content-Length means an empty body; an unparsable one, including an
                // overflow, becomes -1 and gets 413.
                int contentLen = 0;
                string cl = Header(head, "content-length");
                if (cl != null && !int.TryParse(cl, out contentLen)) contentLen = -1;
                if (contentLen < 0 || contentLen > MaxBody)
                {
                    Send(stream, 413, "Payload Too Large", origin, Err("body_too_large"));
                    // Reading the rest of the upload before closing avoids closing with unread
                    // input, which on TCP can reset the connection before the client sees the 413.
                    Drain(stream, 16 * 1024 * 1024);
                    return;
                }
                byte[] body = new byte[contentLen];
                // Already-buffered bytes are used first; with Content-Length 500 and 200 leftover,
                // 200 are copied and 300 more are read.
                int got = Math.Min(contentLen, head.Leftover.Length);
                Array.Copy(head.Leftover, 0, body, 0, got);
                try
                {
                    while (got < contentLen)
                    {
                        int n = stream.Read(body, got, contentLen - got);
                        if (n <= 0) break;
                        got += n;
                    }
                }
                catch { }
                // A read error, timeout or early EOF leaves got short.
                if (got < contentLen)
                {
                    Send(stream, 400, "Bad Request", origin, Err("bad_request"));
                    return;
                }

                if (head.Path == "/v1/discover")
                {
                    // The scan runs inside this request, and the response then reports the fresh
                    // result.
                    Scanner.Scan();
                    Send(stream, 200, "OK", origin, StatusJson());
                }
                else if (head.Path == "/v1/print")
                {
                    // A print failure still returns HTTP 200, with ok false and the error code in
                    // the JSON.
                    Send(stream, 200, "OK", origin, PrintJson(Encoding.UTF8.GetString(body)));
                }
                else
                {
                    Send(stream, 404, "Not Found", origin, Err("not_found"));
                }
            }
            catch (Exception e)
            {
                // A handler exception is only logged; the client may get no response.
                Log.Write("handler error: " + e.Message);
            }
            finally
            {
                try { client.Close(); } catch { }
            }
        }

        static string Err(string code)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["ok"] = false;
            o["error"] = code;
            return Json.Serialize(o);
        }

        static string StatusJson()
        {
            DateTime at;
            List<PrinterInfo> list = Scanner.Snapshot(out at);
            List<object> printers = new List<object>();
            foreach (PrinterInfo p in list) printers.Add(p.ToJson());
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["app"] = "jalrerix-print";
            o["version"] = Version;
            o["printers"] = printers;
            // DateTime.MinValue means no scan has run yet. The format writes the stored value with
            // a literal Z and does not convert it.
            o["scannedAt"] = at == DateTime.MinValue
                ? null
                : at.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            return Json.Serialize(o);
        }

        // LAN ids are resolved against the last scan and Windows ids against the installed
        // printers: an unknown id (including a prefix typo) returns unknown_printer.
        static string PrintJson(string body)
        {
            Dictionary<string, object> o;
            // A JSON array or scalar is not a dictionary, so "as" yields null and the request gets
            // bad_json.
            try { o = Json.DeserializeObject(body) as Dictionary<string, object>; }
            catch { return Err("bad_json"); }
            if (o == null) return Err("bad_json");
            object oId, oData, oCopies;
            o.TryGetValue("printerId", out oId);
            o.TryGetValue("data", out oData);
            o.TryGetValue("copies", out oCopies);
            // Non-string values such as numbers become null here and give bad_request.
            string printerId = oId as string;
            string data = oData as string;
            if (string.IsNullOrEmpty(printerId) || string.IsNullOrEmpty(data))
                return Err("bad_request");
            int copies = 1;
            if (oCopies != null)
            {
                // Convert.ToInt32 rounds a JSON 2.5 to 2 and accepts the string "3"; text like "x"
                // gives bad_copies.
                try { copies = Convert.ToInt32(oCopies); } catch { return Err("bad_copies"); }
            }
            if (copies < 1 || copies > 5) return Err("bad_copies");
            byte[] raw;
            try { raw = Convert.FromBase64String(data); } catch { return Err("bad_data"); }
            // Valid base64 that decodes to nothing is rejected as well.
            if (raw.Length == 0) return Err("bad_data");

            string error;
            if (printerId.StartsWith("lan:", StringComparison.Ordinal))
            {
                PrinterInfo p = Scanner.Find(printerId);
                // The transport check makes sure the cached entry is really a LAN printer.
                if (p == null || p.Transport != "lan") return Err("unknown_printer");
                error = Printing.PrintLan(p.Ip, p.Port, raw, copies);
            }
            else if (printerId.StartsWith("win:", StringComparison.Ordinal))
            {
                // "win:Office" gives "Office", which must equal an installed printer name exactly,
                // case included.
                string name = printerId.Substring(4);
                bool found = false;
                foreach (string n in PrinterSettings.InstalledPrinters)
                    if (n == name) { found = true; break; }
                if (!found) return Err("unknown_printer");
                error = Printing.PrintWindows(name, raw, copies);
            }
            else return Err("unknown_printer");

            // Printing returns null on success; otherwise its string is passed to the client as
            // the error code.
            if (error != null)
            {
                Log.Write("print failed " + printerId + ": " + error);
                return Err(error);
            }
            Log.Write("printed " + raw.Length + " bytes x" + copies + " to " + printerId);
            Dictionary<string, object> ok = new Dictionary<string, object>();
            ok["ok"] = true;
            return Json.Serialize(ok);
        }

        /// <summary>
        /// Discards input until EOF, a read timeout of 1 second, an exception, or limit bytes;
        /// every failure is swallowed.
        /// </summary>
        static void Drain(NetworkStream s, int limit)
        {
            try
            {
                s.ReadTimeout = 1000;
                byte[] b = new byte[64 * 1024];
                int total = 0;
                while (total < limit)
                {
                    int n = s.Read(b, 0, b.Length);
                    if (n <= 0) break;
                    total += n;
                }
            }
            catch { }
        }

        static void Send(NetworkStream s, int status, string reason,
                         string allowedOrigin, string json)
        {
            // A null json, as for a preflight, sends Content-Length 0 and no Content-Type.
            byte[] body = json == null ? new byte[0] : Encoding.UTF8.GetBytes(json);
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            // CORS headers are added only for an origin that passed OriginAllowed. Vary: Origin is
            // set because the echoed value depends on the request.
            if (allowedOrigin != null)
            {
                sb.Append("Access-Control-Allow-Origin: ").Append(allowedOrigin).Append("\r\n");
                sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                sb.Append("Access-Control-Allow-Headers: content-type\r\n");
                // Lets browsers that check private-network access allow a page to reach this
                // loopback server.
                sb.Append("Access-Control-Allow-Private-Network: true\r\n");
                sb.Append("Access-Control-Max-Age: 600\r\n");
                sb.Append("Vary: Origin\r\n");
            }
            if (json != null) sb.Append("Content-Type: application/json; charset=utf-8\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            // Matches Handle, which closes the socket after this single response.
            sb.Append("Connection: close\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            try
            {
                // Write failures are ignored, since the connection is closed right after.
                s.Write(head, 0, head.Length);
                if (body.Length > 0) s.Write(body, 0, body.Length);
                s.Flush();
            }
            catch { }
        }

        static JavaScriptSerializer MakeJson()
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Raised to 4,194,304 characters, above the 2 MiB body cap, so any accepted body
            // passes the serializer's length limit.
            js.MaxJsonLength = 4 * 1024 * 1024;
            return js;
        }
    }
}
