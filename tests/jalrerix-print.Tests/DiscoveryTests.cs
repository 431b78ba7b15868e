using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BmPrint.Tests
{
    // Needs the stand-ins of stubs/prepare: the CUPS queue Label_Printer and socat on
    // 127.0.0.5:9100 and 127.0.0.6:9100, with the scan pointed at 127.0.0.
    [Collection("server")]
    public class DiscoveryTests
    {
        readonly ServerFixture fixture;

        public DiscoveryTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void DiscoverFindsInstalledAndLanPrintersAndStatusKeepsThem()
        {
            Assert.Empty((object[])fixture.StatusBeforeScan["printers"]);
            Assert.Null(fixture.StatusBeforeScan["scannedAt"]);

            Response found = Http.Send("POST", "/v1/discover", "{}");
            Dictionary<string, object>[] printers =
                ((object[])found.Json["printers"]).Cast<Dictionary<string, object>>().ToArray();
            Assert.Equal("windows", printers.Single(p => (string)p["id"] == "win:Label_Printer")["transport"]);
            foreach (string ip in new[] { "127.0.0.5", "127.0.0.6" })
            {
                Dictionary<string, object> lan = printers.Single(p => (string)p["id"] == "lan:" + ip + ":9100");
                Assert.Equal("lan", lan["transport"]);
                Assert.Equal(ip, lan["ip"]);
                Assert.Equal(9100, lan["port"]);
            }
            Assert.NotNull(found.Json["scannedAt"]);
            Assert.Equal(found.Body, Http.Send("GET", "/v1/status").Body);
        }
    }
}
