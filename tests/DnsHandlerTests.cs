/*
 * Tests the DNS handler of a running TunnelClient over real UDP sockets. The class fixture writes
 * a full-device profile to the registry and starts the client once for all tests. DnsResponder
 * acts as a system DNS server on its own loopback address, and each test sends an A query to the
 * handler's port-53 listener. For tunneled names, the reply is handed in through a DNSFlow; for
 * all other names, the responders are swapped into the handler's SystemDnsServers under its write
 * lock. Query ids come from one shared counter, so every reply can be matched to its own request.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using Microsoft.Win32;
using VPNCommon;
using Xunit;

namespace TunnelClient.Tests
{
    /// <summary>
    /// A TunnelClient started as the program starts it (NRPT mode, so its DNSHandler serves
    /// 127.0.0.1:53 and [::1]:53), with a full-device profile: *.corp.test tunneled, the rest
    /// bypassed. The tunnel is marked connected without a gateway, so no query dials.
    /// </summary>
    public sealed class DnsHandlerFixture : IDisposable
    {
        private const string ProfileKey = VPNCommon.Util.C_TUNNEL_REG_KEY;
        /// <summary>
        /// Only these two values are saved and restored; the profile applied to the client is built
        /// from them.
        /// </summary>
        private static readonly string[] ProfileValues = { "DeviceTrafficRules", "TunnelConfiguration" };
        private readonly object[] savedProfile;

        public TunnelClient Client { get; }

        public DnsHandlerFixture()
        {
            TrafficRules rules = new TrafficRules { DefaultAction = "BYPASS", TunnelMode = "FullDevice" };
            rules.TrafficRuleList.Add(new TrafficRule { SequenceNumber = "1", TrafficAction = "TUNNEL", Destination = "*.corp.test" });
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProfileKey))
            {
                // Values are saved before being overwritten. No kind is saved, so the restore
                // relies on SetValue choosing the kind from each saved object's .NET type.
                savedProfile = ProfileValues.Select(name => key.GetValue(name)).ToArray();
                key.SetValue(ProfileValues[0], Xml(rules));
                key.SetValue(ProfileValues[1], Xml(new TunnelConfiguration { TunnelDomainResolution = "corp.test" }));
            }

            ConfigurationManager configurationManager = new ConfigurationManager();
            Client = new TunnelClient();
            // Applies the profile written above to the client just constructed; StartClient then
            // brings up the DNS listeners.
            configurationManager.UpdateConfigurationFromRegistryOnRegistryChanged(true);
            Client.StartClient();
            // Marked connected with no gateway, so a tunneled query stays pending until a test
            // hands in its answer.
            Client.SetVpnState(VPN_STATE.CONNECTED);
        }

        /// <summary>
        /// The VPN state goes back to disconnected before the client stops, and the registry is
        /// restored only after the client is disposed.
        /// </summary>
        public void Dispose()
        {
            Client.SetVpnState(VPN_STATE.DISCONNECTED);
            Client.StopClient(true);
            Client.Dispose();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProfileKey))
            {
                for (int i = 0; i < ProfileValues.Length; i++)
                {
                    if (savedProfile[i] == null)
                        key.DeleteValue(ProfileValues[i], false);
                    else
                        key.SetValue(ProfileValues[i], savedProfile[i]);
                }
            }
        }

        private static string Xml<T>(T value)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, value);
            return writer.ToString();
        }
    }

    /// <summary>
    /// A system DNS server on loopback port 53: answers each query through the given function
    /// (null answer: stays silent) and records the names asked.
    /// </summary>
    public sealed class DnsResponder : IDisposable
    {
        private readonly UdpClient udp;
        private readonly Thread thread;

        public IPAddress Address { get; }
        public ConcurrentQueue<string> Asked { get; } = new ConcurrentQueue<string>();

        public DnsResponder(string address, Func<Request, Response> answer)
        {
            Address = IPAddress.Parse(address);
            udp = new UdpClient(new IPEndPoint(Address, 53));
            thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        Request request = Request.FromArray(udp.Receive(ref from));
                        // Only the first question's name is recorded, before any answer is sent,
                        // so a silent responder still shows what it was asked.
                        Asked.Enqueue(request.Questions[0].Name.ToString());
                        // A null function and a null response both mean no reply, which the
                        // timeout test needs.
                        Response response = answer?.Invoke(request);
                        if (response != null)
                            udp.Send(response.ToArray(), response.Size, from);
                    }
                }
                catch (Exception) { /* closed */ }
            }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Builds one A record for the first question, with a default TTL of 60 seconds.
        /// </summary>
        public static Response Answer(Request request, string ip, int ttl = 60)
        {
            Response response = Response.FromRequest(request);
            response.AnswerRecords.Add(new IPAddressResourceRecord(request.Questions[0].Name, IPAddress.Parse(ip), TimeSpan.FromSeconds(ttl)));
            return response;
        }

        public void Dispose()
        {
            // Closing the socket makes the blocked Receive throw, which ends the loop; the join
            // then waits at most two seconds.
            udp.Close();
            thread.Join(2000);
        }
    }

    public class DnsHandlerTests : IClassFixture<DnsHandlerFixture>
    {
        /// <summary>
        /// Shared by all tests and raised with Interlocked.Increment, so the first id is 0x1501 and
        /// no two queries share an id.
        /// </summary>
        private static int nextId = 0x1500;
        private readonly IDNSHandler handler;

        public DnsHandlerTests(DnsHandlerFixture fixture)
        {
            handler = fixture.Client.DnsHandler;
        }

        /// <summary>Sends a query to the handler's listener and waits (bounded) for the answer.</summary>
        private static Response Ask(string listener, string name, int id, Action whileWaiting = null)
        {
            Request request = new Request { Id = id, RecursionDesired = true };
            request.Questions.Add(new Question(Domain.FromString(name), RecordType.A));
            // Binding the client to the listener's own address picks the matching family, so a
            // "::1" listener is queried over IPv6.
            using (UdpClient app = new UdpClient(new IPEndPoint(IPAddress.Parse(listener), 0)))
            {
                // After four seconds with no reply, Receive throws a SocketException and Ask
                // returns null.
                app.Client.ReceiveTimeout = 4000;
                app.Send(request.ToArray(), request.Size, new IPEndPoint(IPAddress.Parse(listener), 53));
                // Runs after the query is sent and before Receive, so the internal answer can be
                // supplied while the handler holds the query.
                whileWaiting?.Invoke();
                try
                {
                    IPEndPoint from = null;
                    return Response.FromArray(app.Receive(ref from));
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        private void UseSystemDns(params DnsResponder[] responders)
        {
            // Replaces the whole server list under the handler's write lock, so the handler never
            // sees a half-built list.
            handler.SystemDnsRwLock.EnterWriteLock();
            handler.SystemDnsServers.Clear();
            foreach (DnsResponder responder in responders)
                handler.SystemDnsServers.Add(responder.Address);
            handler.SystemDnsRwLock.ExitWriteLock();
        }

        /// <summary>The gateway's answer for a pending query, handed in as a DNS flow does.</summary>
        private void AnswerInternally(int id, string name, string ip)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Waits up to three seconds for the query id to be registered as pending, then goes on
            // either way.
            while (!handler.DnsRequests.ContainsKey(id) && watch.ElapsedMilliseconds < 3000)
                Thread.Sleep(20);
            // The rebuilt request carries only the id and name; the pending entry is found by that
            // id.
            Request request = new Request { Id = id };
            request.Questions.Add(new Question(Domain.FromString(name), RecordType.A));
            new DNSFlow().SendResponseToApp(DnsResponder.Answer(request, ip).ToArray());
        }

        private static void AssertAnswer(Response response, int id, string ip)
        {
            Assert.NotNull(response);
            Assert.Equal(id, response.Id);
            // Single() also requires exactly one answer record.
            Assert.Equal(ip, ((IPAddressResourceRecord)response.AnswerRecords.Single()).IPAddress.ToString());
        }

        [Theory]
        [InlineData("127.0.0.1", "www.public.test", "127.0.15.20")]
        [InlineData("::1", "www6.public.test", "127.0.15.21")]
        public void BypassedDomainIsAnsweredBySystemDnsAndMapsBack(string listener, string name, string ip)
        {
            using (DnsResponder system = new DnsResponder("127.0.15.53", request => DnsResponder.Answer(request, ip)))
            {
                UseSystemDns(system);
                int id = Interlocked.Increment(ref nextId);

                AssertAnswer(Ask(listener, name, id), id, ip);
                Assert.Contains(name, system.Asked);
                // GetDomain must map the answered address back to the queried name for both
                // listener families.
                Assert.Equal(name, handler.GetDomain(ip));
            }
        }

        [Fact]
        public void TunneledDomainTakesInternalPathAndMapsBack()
        {
            // The system responder answers with a different address, so any system reply would
            // fail the assertion. The empty Asked queue also proves it was never queried.
            using (DnsResponder system = new DnsResponder("127.0.15.53", request => DnsResponder.Answer(request, "127.0.15.99")))
            {
                UseSystemDns(system);
                int id = Interlocked.Increment(ref nextId);

                Response response = Ask("127.0.0.1", "app.corp.test", id, () => AnswerInternally(id, "app.corp.test", "127.0.15.30"));

                AssertAnswer(response, id, "127.0.15.30");
                Assert.Empty(system.Asked);
                Assert.Equal("app.corp.test", handler.GetDomain("127.0.15.30"));
            }
        }

        [Theory]
        [InlineData("excl.corp.test")]
        [InlineData("login.idp.corp.test")]
        public void ExcludedFqdnAndSamlDomainGoToSystemDns(string name)
        {
            Configuration config = Configuration.GetInstance();
            string excluded = config["exclude_fqdn_list"];
            // The space after the comma checks that list entries are trimmed. Both names also
            // match the *.corp.test tunnel rule, so only the exclusion sends them to system DNS.
            config["exclude_fqdn_list"] = "other.test, excl.corp.test";
            // The set is changed on the shared handler, so the finally block removes the glob
            // again for later tests.
            handler.SamlDomains.Add("*.idp.corp.test");
            try
            {
                using (DnsResponder system = new DnsResponder("127.0.15.53", request => DnsResponder.Answer(request, "127.0.15.40")))
                {
                    UseSystemDns(system);
                    int id = Interlocked.Increment(ref nextId);

                    AssertAnswer(Ask("127.0.0.1", name, id), id, "127.0.15.40");
                    Assert.Contains(name, system.Asked);
                }
            }
            finally
            {
                config["exclude_fqdn_list"] = excluded;
                handler.SamlDomains.Remove("*.idp.corp.test");
            }
        }

        [Fact]
        public void CachedAnswerServesNextQueryWithItsId()
        {
            Configuration config = Configuration.GetInstance();
            string useCache = config["use_dns_cache"];
            try
            {
                int id = Interlocked.Increment(ref nextId);
                // The first query goes through the tunneled path, with caching still at its saved
                // setting.
                AssertAnswer(Ask("127.0.0.1", "cache.corp.test", id, () => AnswerInternally(id, "cache.corp.test", "127.0.15.50")), id, "127.0.15.50");

                config["use_dns_cache"] = "true";
                int next = Interlocked.Increment(ref nextId);
                // Nothing answers this query from outside, so only the cache can reply within
                // Ask's four seconds.
                Response cached = Ask("127.0.0.1", "cache.corp.test", next);

                AssertAnswer(cached, next, "127.0.15.50");
                // The cached answer keeps the new query's id, but its TTL is sent as zero.
                Assert.Equal(TimeSpan.Zero, cached.AnswerRecords[0].TimeToLive);
            }
            finally
            {
                config["use_dns_cache"] = useCache;
            }
        }

        private static Response Failed(Request request)
        {
            Response response = Response.FromRequest(request);
            // NameError is the DNS NXDOMAIN reply code.
            response.ResponseCode = ResponseCode.NameError;
            return response;
        }

        [Fact]
        public void ErrorHeldForSilentServerIsSentAtTimeout()
        {
            // One server fails at once and the other never answers. The handler must hold the
            // early error until its I/O timeout, then send it.
            using (DnsResponder failing = new DnsResponder("127.0.15.53", request => Failed(request)))
            using (DnsResponder silent = new DnsResponder("127.0.15.54", null))
            {
                UseSystemDns(failing, silent);
                int id = Interlocked.Increment(ref nextId);
                Stopwatch watch = Stopwatch.StartNew();

                Response response = Ask("127.0.0.1", "nx.public.test", id);

                Assert.NotNull(response);
                Assert.Equal(id, response.Id);
                Assert.Equal(ResponseCode.NameError, response.ResponseCode);
                // Only a lower bound of 900 ms is checked; the exact timeout comes from the
                // dns_io_timeout setting.
                Assert.True(watch.ElapsedMilliseconds >= 900, "answered before dns_io_timeout: " + watch.ElapsedMilliseconds);
                Assert.Contains("nx.public.test", silent.Asked);
            }
        }
    }
}
