/*
 * A loopback HTTP server and tests of the signed HTTP client. LoopbackHttp accepts connections on
 * a background thread, records each request, and writes the reply its callback chooses before
 * closing. The tests build TunnelWebClient requests, call ApiWrapper.HmacGet or run
 * TunnelAPIHandler with StorageTests.Device, then compare headers, reply words, stored ETags and
 * request counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TunnelClient.Entity;
using TunnelClient.Storage;
using TunnelClient.Storage.DBHelper;
using TunnelClient.WebApi;
using Xunit;

namespace TunnelClient.Tests
{
    /// <summary>
    /// Plays the management server for one test: plain HTTP on 127.0.0.1 (a free port), one
    /// request per connection. Keeps each request's headers; answer gives status, header lines and body.
    /// </summary>
    internal sealed class LoopbackHttp : IDisposable
    {
        /// <summary>
        /// One parsed request: the path with its query string, and headers keyed
        /// case-insensitively.
        /// </summary>
        public class Request
        {
            public string Path;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, read back into Url once started.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Returns status, header lines and body; each header line must end in \r\n because the
        /// text is placed straight before Content-Length.
        /// </summary>
        private readonly Func<Request, Tuple<int, string, string>> answer;
        /// <summary>
        /// Filled from the single server thread under a lock, in arrival order, so index 1 is the
        /// second request.
        /// </summary>
        public readonly List<Request> Requests = new List<Request>();
        public string Url { get; }

        /// <summary>
        /// Parameter order differs from the tuple: Item2 carries the headers and Item3 the body.
        /// </summary>
        public static Tuple<int, string, string> Reply(int status, string body = "", string headers = "")
        {
            return Tuple.Create(status, headers, body);
        }

        public LoopbackHttp(Func<Request, Tuple<int, string, string>> answer)
        {
            this.answer = answer;
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            // A background thread, so it does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                // Accept throws once Dispose stops the listener, which ends the loop.
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (client)
                {
                    try
                    {
                        // A stalled client times out the reads after five seconds; the IOException
                        // that follows is swallowed and the next connection is served.
                        client.ReceiveTimeout = 5000;
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // Request line GET /x HTTP/1.1 splits to /x; any query string stays in
                        // Path.
                        var request = new Request { Path = reader.ReadLine().Split(' ')[1] };
                        // Headers run to the blank line; the name is the text before the first
                        // colon, the trimmed rest the value, and a repeated name keeps its last
                        // value. A request body is never read.
                        for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                            request.Headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                        // Recorded before the reply is built, so the count includes requests whose
                        // reply failed to write.
                        lock (Requests) Requests.Add(request);
                        var reply = answer(request);
                        var body = Encoding.UTF8.GetBytes(reply.Item3);
                        // The reason phrase is always Status; Reply(304) gives HTTP/1.1 304
                        // Status, Content-Length: 0 and Connection: close. Content-Length counts
                        // UTF-8 bytes.
                        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {reply.Item1} Status\r\n{reply.Item2}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                    catch (IOException) { }
                }
            }
        }

        public void Dispose()
        {
            // Stopping makes the blocked accept throw, ending Serve.
            listener.Stop();
        }
    }

    /// <summary>
    /// Issue 4: the signed HTTP client (TunnelWebClient, TunnelHmacApiHelper behind ApiWrapper):
    /// the Authorization header of both schemes, the ETag round trip and the reply status words.
    /// </summary>
    public class WebApiTests
    {
        /// <summary>
        /// No server is started for this URL; it is only signed or parsed. Its query carries
        /// profile_context=Device and profile_uuid=U1.
        /// </summary>
        const string Url = "http://127.0.0.1:18766/DevicesGateway/Tunnel-Devices/configuration?profile_context=Device&a=b&profile_uuid=U1";

        // The worked examples of the spec: key "secret", UDID123, 03/05/2024 14:07:09.
        [Theory]
        [InlineData(false, "GET", "", "UDID123:IkzYc/h/ou49N0gCHFHTrt6LGqQ7qT8FgMtgYC3UrNg=")]
        [InlineData(true, "GET", "", "UDID123:Yd7Ysx/D/lLg7L0P9qcUGL+l+lA8y3dqjINSMaANNh8=")]
        [InlineData(true, "POST", "{\"x\":1}", "UDID123:6b0fjNrTxngtbxCPjwKtQMSu4mVSl0FsR436/16NnEk=")]
        [InlineData(false, "GET", "", "UDID123:IkzYc/h/ou49N0gCHFHTrt6LGqQ7qT8FgMtgYC3UrNg=", "de-DE")]
        [InlineData(true, "GET", "", "UDID123:Yd7Ysx/D/lLg7L0P9qcUGL+l+lA8y3dqjINSMaANNh8=", "de-DE")]
        public void AuthorizationOfBothSchemesForKnownKeyDateAndUrl(bool deviceServices, string verb, string body, string expected, string culture = null)
        {
            var saved = CultureInfo.CurrentCulture;
            // The de-DE rows expect the same signatures as their culture-neutral rows, so the
            // signed date text must not follow the current culture.
            CultureInfo.CurrentCulture = culture == null ? saved : new CultureInfo(culture);
            try
            {
                // A fixed UTC time makes the signature repeatable; deviceServices picks the
                // scheme.
                var client = new TunnelWebClient(new Uri(Url), verb, "UDID123", Encoding.UTF8.GetBytes("secret"), "application/json", Encoding.UTF8.GetBytes(body),
                    "bundle", new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc), deviceServices, string.Empty, true, !deviceServices, "\"etag1\"");
                Assert.Equal(expected, client.MWebRequest.Headers["Authorization"]);
            }
            finally
            {
                // Restored in finally so a failed assertion does not leak the culture into other
                // tests.
                CultureInfo.CurrentCulture = saved;
            }

            // An ETag asked for is sent on both schemes.
            var conditional = new TunnelWebClient(new Uri(Url), verb, "UDID123", Encoding.UTF8.GetBytes("secret"), "application/json", Encoding.UTF8.GetBytes(body),
                "bundle", DateTime.UtcNow, deviceServices, string.Empty, true, true, "\"etag1\"");
            // Here the boolean before the ETag is true for both schemes, against !deviceServices
            // above.
            Assert.Equal("\"etag1\"", conditional.MWebRequest.Headers["If-None-Match"]);
        }

        // Scheme A from the spec's formula: verb, the nine standard headers (only If-None-Match
        // set), the aw- headers but aw-auth-*, lower-case host:port/path.
        static string SchemeA(string ifNoneMatch, string date, string hostPath)
        {
            // GET, then nine header lines of which only the seventh, If-None-Match, is filled,
            // then aw-date and aw-device-uid, then host:port/path in lower case with no query
            // string.
            var text = "GET\n\n\n\n\n\n\n" + ifNoneMatch + "\n\n\naw-date:" + date + "\naw-device-uid:" + StorageTests.Udid + "\n" + hostPath.ToLowerInvariant();
            // HMAC-SHA256 keyed with the UTF-8 bytes of Key, returned as UDID:Base64.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(StorageTests.Key)))
                return StorageTests.Udid + ":" + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        [Fact]
        public void EtagIsKeptAndSentBackWithIfNoneMatch()
        {
            // Answers 304 only when If-None-Match is exactly "e1" with its quotes; any other
            // request gets Payload and that ETag.
            using (var server = new LoopbackHttp(r => r.Headers.TryGetValue("If-None-Match", out var tag) && tag == "\"e1\""
                ? LoopbackHttp.Reply(304) : LoopbackHttp.Reply(200, StorageTests.Payload, "ETag: \"e1\"\r\n")))
            using (new StorageTests.Device("mdm", server.Url))
            {
                var api = new TunnelAPIHandler(DatabaseHelper.Instance, new ApiWrapper(), LiteDbHelper.Instance);
                string response = null;
                bool fetchScep = false, tooMany = false, userProfile = false;
                Assert.True(api.FetchTunnelPayLoadAndInstall(ref response, ref fetchScep, ref tooMany, ref userProfile), response);
                // The ETag is stored under the UDID with its quotes kept.
                Assert.Equal("\"e1\"", DatabaseHelper.Instance.GetEtag(StorageTests.Udid, false));

                // A 304 still counts as success, with NotModified as the response.
                Assert.True(api.FetchTunnelPayLoadAndInstall(ref response, ref fetchScep, ref tooMany, ref userProfile));
                Assert.Equal("NotModified", response);
                var second = server.Requests[1];
                Assert.Equal("\"e1\"", second.Headers["If-None-Match"]);
                Assert.Equal(SchemeA("\"e1\"", second.Headers["aw-date"], server.Url.Substring(7) + "/DevicesGateway/Tunnel-Devices/configuration"), second.Headers["Authorization"]);
            }
        }

        // The reply words HmacHttpCall gives its callers; a 403 whose Date is more than 15 minutes
        // off is signed again once with that date.
        [Theory]
        [InlineData(200, 0, "[1]", "HttpError", 1)]
        [InlineData(304, 0, "", "NotModified", 1)]
        [InlineData(401, 0, "", "Unauthorized", 1)]
        [InlineData(404, 0, "", "NotFound", 1)]
        [InlineData(429, 0, "", "TooManyRequests", 1)]
        [InlineData(418, 0, "", "HttpError", 1)]
        [InlineData(403, 0, "", "Forbidden::", 1)]
        [InlineData(403, 60, "", "Forbidden::", 2)]
        public void ReplyStatusGivesTheWordCallersTest(int status, int skewMinutes, string body, string expected, int requests)
        {
            var serverDate = DateTime.UtcNow.AddMinutes(skewMinutes);
            // RFC 1123 format, sent as the Date header on 403 rows only.
            var date = serverDate.ToString("r", CultureInfo.InvariantCulture);
            using (var server = new LoopbackHttp(r => LoopbackHttp.Reply(status, body, status == 403 ? "Date: " + date + "\r\n" : "")))
            {
                var reply = new ApiWrapper().HmacGet(server.Url + "/DevicesGateway/devices/tunnel/discovery", StorageTests.Udid, StorageTests.Key, "bundle", string.Empty, true, true).Result;
                // Every row fails, including 200, whose body [1] maps to HttpError.
                Assert.False(reply.Success);
                // For 403 the word Forbidden:: is followed by the Date header text exactly as
                // sent.
                Assert.Equal(status == 403 ? expected + date : expected, reply.Response);
                // Zero skew gives one request; sixty minutes, beyond fifteen, gives a second
                // signed one.
                Assert.Equal(requests, server.Requests.Count);
                // The retry's aw-date is the server date in MM/dd/yyyy HH:mm:ss; both formats keep
                // whole seconds, so they compare equal.
                if (requests == 2)
                    Assert.Equal(serverDate.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture), server.Requests[1].Headers["aw-date"]);
            }
        }

        // The retry on a clock-mismatch 403 is once per request: a retry that succeeds leaves the
        // next request its own.
        [Fact]
        public void EachRequestGetsItsOwnForbiddenRetry()
        {
            var date = DateTime.UtcNow.AddMinutes(60).ToString("r", CultureInfo.InvariantCulture);
            int count = 0;
            // Odd-numbered requests get a skewed 403 and even ones 200, so each call sees a 403
            // then success.
            using (var server = new LoopbackHttp(r => ++count % 2 == 1 ? LoopbackHttp.Reply(403, "", "Date: " + date + "\r\n") : LoopbackHttp.Reply(200, "{}")))
            {
                for (int i = 0; i < 2; i++)
                    Assert.True(new ApiWrapper().HmacGet(server.Url + "/x", StorageTests.Udid, StorageTests.Key, "bundle", string.Empty, true, true).Result.Success);
                // Two calls of a 403 and a retry each make four requests.
                Assert.Equal(4, server.Requests.Count);
            }
        }

        // The endpoint fetch reports the server's answer; the plain GET sends no body.
        [Theory]
        [InlineData(200, true)]
        [InlineData(500, false)]
        public void EndpointFetchAndPlainGetGiveTheReply(int status, bool expected)
        {
            // Every path gets the same status and body {}.
            using (var server = new LoopbackHttp(r => LoopbackHttp.Reply(status, "{}")))
            using (new StorageTests.Device("stc", server.Url))
            {
                var api = new TunnelAPIHandler(DatabaseHelper.Instance, new ApiWrapper(), LiteDbHelper.Instance);
                // True on 200 and false on 500; the endpoint itself is discarded.
                Assert.Equal(expected, api.GetTunnelEndpoint(out _));
                if (expected)
                    Assert.Equal("{}", TunnelHmacApiHelper.GetRequestSynchronous(server.Url + "/x", string.Empty));
            }
        }

        // With no match and no default, the user profile is the first one not in device context.
        [Fact]
        public void UserProfileEndpointIsNeverADeviceContextOne()
        {
            // No server is started; port 1 is only stored as ServerName.
            using (new StorageTests.Device("litedb", "http://127.0.0.1:1"))
            {
                var api = new TunnelAPIHandler(DatabaseHelper.Instance, new ApiWrapper(), LiteDbHelper.Instance);
                // Both share one URL except the context: U1 in Device, U2 in User.
                var models = new List<ProfileEndpointDetailModel>
                {
                    new ProfileEndpointDetailModel { ProfileUuid = "U1", TunnelConfigurationSyncEndpointUrl = Url },
                    new ProfileEndpointDetailModel { ProfileUuid = "U2", TunnelConfigurationSyncEndpointUrl = Url.Replace("=Device", "=User") },
                };
                // U9 matches neither ProfileUuid, so the User-context URL of U2 is picked and U2
                // comes back as its uuid.
                Assert.Equal(Url.Replace("=Device", "=User"), api.ParseTEndpoints(models, true, "U9", out var uuid));
                Assert.Equal("U2", uuid);
            }
        }
    }
}
