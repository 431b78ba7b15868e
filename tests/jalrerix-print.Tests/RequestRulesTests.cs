using Xunit;

namespace BmPrint.Tests
{
    [Collection("server")]
    public class RequestRulesTests
    {
        [Fact]
        public void ForeignHostOrOriginIsForbidden()
        {
            Response host = Http.Send("GET", "/v1/status", host: "evil.example:17890");
            Assert.Equal(403, host.Status);
            Assert.Equal("forbidden_host", host.Json["error"]);
            Assert.Equal("forbidden_origin", Http.Send("GET", "/v1/status", origin: null).Json["error"]);
            Response origin = Http.Send("GET", "/v1/status", origin: "https://evil.example");
            Assert.Equal(403, origin.Status);
            Assert.Equal("forbidden_origin", origin.Json["error"]);
        }

        [Fact]
        public void PreflightEchoesTheAllowedOrigin()
        {
            Response r = Http.Send("OPTIONS", "/v1/print", origin: "https://app.example");
            Assert.Equal(204, r.Status);
            Assert.Contains("Access-Control-Allow-Origin: https://app.example\r\n", r.Head);
        }

        [Fact]
        public void WrongPathMethodTypeOrSizeIsRefused()
        {
            Assert.Equal(404, Http.Send("GET", "/v1/printers").Status);
            Assert.Equal(405, Http.Send("PUT", "/v1/status").Status);
            Assert.Equal(415, Http.Send("POST", "/v1/discover", "{}", contentType: "text/plain").Status);
            Response big = Http.Send("POST", "/v1/print", "", contentLength: (2 * 1024 * 1024 + 1).ToString());
            Assert.Equal(413, big.Status);
            Assert.Equal("body_too_large", big.Json["error"]);
        }
    }
}
