/*
 * Tests for three shared helpers: a keyed string encryptor, an HTTP API client and a toolbox of
 * utilities. The API tests point a client at an in-process loopback server on a free port, make
 * calls, then inspect the raw request heads it recorded. The encryptor is also used to open the
 * tokens the client sends, so client and test must agree on the key and the separator layout.
 */
using Dll.Shared.norraRix.MobileApps.Helpers;
using Dll.Shared.norraRix.MobileApps.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace norraRix.Tests
{
    public class EncriptionHelperTests
    {
        [Fact]
        public void RoundTripKeepsTextWhoseLengthIsNotAMultipleOf16_AndAnotherKeyDoesNotDecrypt()
        {
            var helper = new EncriptionHelper();
            // The text is not a multiple of 16 characters long, and its timestamp, separator and
            // connection string follow the token layout the API tests open.
            string text = "20261213120000<#SPLIT-STREAM#>Data Source=x;Initial Catalog=y";

            string encrypted = helper.XE(text, "22020");

            Assert.Equal(text, helper.XD(encrypted, "22020"));
            // The overloads that take no key must round-trip with each other.
            Assert.Equal(text, helper.XD(helper.XE(text)));
            // Decrypting with a different key string must not give back the original text.
            Assert.NotEqual(text, helper.XD(encrypted, "02020"));
        }
    }

    public class ApiHelperTests
    {
        /// <summary>
        /// One-request-at-a-time HTTP listener on loopback: records each request's head and answers with the given body.
        /// </summary>
        private sealed class LoopbackServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS choose a free port, and Url reads the bound port back, so Url is
            /// only valid after Start in the constructor.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly List<string> Requests = new List<string>();
            public string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";

            public LoopbackServer(int status, string body)
            {
                listener.Start();
                // Background accept loop that serves one connection after another and runs until
                // Dispose stops the listener.
                Task.Run(async () =>
                {
                    while (true)
                    {
                        using var client = await listener.AcceptTcpClientAsync();
                        var stream = client.GetStream();
                        var buffer = new byte[16384];
                        var head = new StringBuilder();
                        // Reads until the blank line that ends the head, or until the peer closes.
                        // The body is never read on purpose, but bytes that arrive in the same
                        // read end up in the recorded text.
                        while (!head.ToString().Contains("\r\n\r\n"))
                        {
                            int read = await stream.ReadAsync(buffer);
                            if (read == 0) break;
                            head.Append(Encoding.UTF8.GetString(buffer, 0, read));
                        }
                        // Tests read the list from their own thread while this loop adds to it.
                        lock (Requests) Requests.Add(head.ToString());
                        var bytes = Encoding.UTF8.GetBytes(body);
                        // Content-Length together with Connection: close lets the client find the
                        // end of the body, and the using disposes the client before the next
                        // accept.
                        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
                        await stream.WriteAsync(bytes);
                    }
                });
            }

            /// <summary>
            /// Returns the trimmed value of the first line that starts with name plus a colon,
            /// matched case-insensitively, or null if none. The colon keeps CDP from matching a
            /// header such as CDPX.
            /// </summary>
            public static string Header(string request, string name)
            {
                foreach (var line in request.Split("\r\n"))
                {
                    if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) return line.Substring(name.Length + 1).Trim();
                }
                return null;
            }

            /// <summary>
            /// Stopping the listener makes the pending accept fail, which ends the background loop.
            /// </summary>
            public void Dispose() => listener.Stop();
        }

        /// <summary>
        /// Plain calls put apiEndpoint in front of their relative path, and the generic call goes
        /// to apiEndpoint plus functionEndpoint.
        /// </summary>
        private static ApiHelper GetApiHelper(string url) => new ApiHelper(new ApiConfig
        {
            apiServer = url,
            apiEndpoint = "/api",
            functionEndpoint = "/Healthcheck",
            timeOutInSeconds = 5,
            tokenTimeOutInMinutes = 5,
            PData = ProductData.norraRixLicensesHub
        });

        [Fact]
        public async Task PlainCallFormsUrlFromEndpointAndSendsProductAndCallerHeaders()
        {
            using var server = new LoopbackServer(200, "{\"ok\":1}");

            // The header with the empty value is expected to be left out of the request.
            var result = await GetApiHelper(server.Url).GetAsync("sDataLogin?CDP=7", new Dictionary<string, string> { { "CDP", "7" }, { "Empty", "" } });

            Assert.Equal(HttpStatusCode.OK, result.Key);
            // The body comes back reformatted, with a space after the colon that the server did
            // not send.
            Assert.Contains("\"ok\": 1", result.Value);
            string request = Assert.Single(server.Requests);
            Assert.StartsWith("GET /api/sDataLogin?CDP=7 HTTP/1.1", request);
            Assert.Equal("2020", LoopbackServer.Header(request, "Product_Id"));
            Assert.Equal("norraRix", LoopbackServer.Header(request, "Origin"));
            Assert.Equal("7", LoopbackServer.Header(request, "CDP"));
            Assert.Null(LoopbackServer.Header(request, "Empty"));
            Assert.Null(LoopbackServer.Header(request, "Access_Token"));
        }

        [Fact]
        public async Task ConcurrentCallsEachSendOnlyTheirOwnHeaders()
        {
            using var server = new LoopbackServer(200, "{}");
            var api = GetApiHelper(server.Url);

            // Calls from several threads at once; a header set by one call may reach another only in a few of them.
            for (int round = 0; round < 5; round++)
            {
                // Each round starts 1000 tasks in parallel, five rounds in all. Each task sends
                // its index both in the query string and in the CDP header.
                await Task.WhenAll(Enumerable.Range(0, 1000).Select(i => Task.Run(() => api.GetAsync($"sDato?CDP={i}", new Dictionary<string, string> { { "CDP", $"{i}" } }))));
            }

            Assert.Equal(5000, server.Requests.Count);
            // The request line is split at spaces to get the path, and the text after CDP= is
            // taken from it. For example, "/api/sDato?CDP=42" must come with a CDP header of 42.
            Assert.All(server.Requests, request => Assert.Equal(request.Split(' ')[1].Split("CDP=")[1], LoopbackServer.Header(request, "CDP")));
        }

        [Fact]
        public async Task GenericCallSendsTokensThatTheServerDecryptsAndConvertsTheTable()
        {
            using var server = new LoopbackServer(200, "[{\"CDPersona\":7,\"DSNombre\":\"Ana\"}]");

            var result = await GetApiHelper(server.Url).GetGenericAsync("Data Source=db", TdcApi.AppMovements, "EXEC SP_X");

            var table = Assert.IsType<DataTable>(result);
            Assert.Equal("Ana", table.Rows[0]["DSNombre"]);
            string request = Assert.Single(server.Requests);
            Assert.StartsWith("GET /api/Healthcheck HTTP/1.1", request);
            Assert.Equal("0", LoopbackServer.Header(request, "TDC"));
            string access = LoopbackServer.Header(request, "Access_Token");
            var encripter = new EncriptionHelper();
            // The access token opens with this key into a timestamp and the connection string,
            // joined by the separator.
            string[] accessParts = encripter.XD(access, "02020").Split("<#SPLIT-STREAM#>");
            Assert.Equal("Data Source=db", accessParts[1]);
            // The expiry is stamped in UTC and must lie in the future.
            Assert.True(DateTime.ParseExact(accessParts[0], "yyyyMMddHHmmss", null) > DateTime.UtcNow);
            // The refresh token is encrypted with the access token string itself as its key and
            // starts with the query.
            Assert.StartsWith("EXEC SP_X<#SPLIT-STREAM#>", encripter.XD(LoopbackServer.Header(request, "Refresh_Token"), access));
        }

        [Fact]
        public async Task NonJsonErrorBodyIsRetriedThreeTimesThenThrown()
        {
            using var server = new LoopbackServer(500, "Internal error");

            await Assert.ThrowsAnyAsync<Exception>(() => GetApiHelper(server.Url).PostAsync("sValidacion", null, new { Doc = "x" }));

            // One first attempt plus three retries gives four requests.
            Assert.Equal(4, server.Requests.Count);
            Assert.All(server.Requests, request => Assert.StartsWith("POST /api/sValidacion HTTP/1.1", request));
        }
    }

    public class ToolboxTests
    {
        /// <summary>
        /// The tests below expect this instance, built with an arbitrary key string, to return
        /// fallbacks from licence-gated members while the other members work.
        /// </summary>
        private readonly TB.Tools tools = new TB.Tools("any key");

        [Fact]
        public void MembersBehindTheLicenceCheckGiveTheirFallback()
        {
            // Both inputs would normally convert to true, so a false result shows the fallback.
            Assert.False(tools.ConvertToBoolean(true));
            Assert.False(tools.ConvertToBoolean("1"));
        }

        [Fact]
        public void HexStringRoundTripWorksWithoutLicence()
        {
            // The accented character checks that multi-byte UTF-8 survives the round trip.
            string hex = tools.ToHexString("{\"Access_Token\":\"á\"}");

            Assert.Matches("^[0-9A-Fa-f]+$", hex);
            Assert.Equal("{\"Access_Token\":\"á\"}", tools.FromHexString(hex));
        }

        /// <summary>
        /// Each case fails on its first broken rule: empty, shorter than eight characters,
        /// containing a space, then missing a symbol. Abcdefg1 is rated "Muy Buena" yet still
        /// invalid.
        /// </summary>
        [Theory]
        [InlineData("", false, "Vacia")]
        [InlineData("Ab1$", false, "Muy Corta")]
        [InlineData("Abcd 1234$", false, "Con Espacios")]
        [InlineData("Abcdefg1", false, "Muy Buena")]
        [InlineData("Abcdefg1$", true, null)]
        public void ValidarClaveRequiresEightCharsWithUpperLowerDigitAndSymbol(string clave, bool valid, string reason)
        {
            Assert.Equal(valid, tools.ValidarClave(clave, out string strength));
            if (reason != null) Assert.Equal(reason, strength);
        }

        [Fact]
        public void IsValidEmailFormatWorksWithoutLicence()
        {
            Assert.True(tools.IsValidEmailFormat("ana.perez@empresa.com.ar"));
            Assert.False(tools.IsValidEmailFormat("ana.perez@"));
        }
    }
}
