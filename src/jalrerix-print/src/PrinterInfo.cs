using System.Collections.Generic;

namespace BmPrint
{
    // One printer of a scan: an installed printer ("windows") or a raw-port LAN printer ("lan").
    internal sealed class PrinterInfo
    {
        public string Id;
        public string Name;
        public string Transport;
        public string Ip;
        public int Port;

        public Dictionary<string, object> ToJson()
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["id"] = Id;
            o["name"] = Name;
            o["transport"] = Transport;
            if (Transport == "lan")
            {
                o["ip"] = Ip;
                o["port"] = Port;
            }
            return o;
        }
    }
}
