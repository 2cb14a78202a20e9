using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using VPNCommon;
using Xunit;

namespace TunnelClient.Tests
{
    /// <summary>
    /// Issue 8 jobs 1-4 against the gateway stand-in; apps are announced through the driver
    /// stand-in's control port as the callout driver would report them.
    /// </summary>
    public class GatewayTests
    {
        private static readonly int Pid = Process.GetCurrentProcess().Id;

        [Fact]
        public void ConnectAppliesPushAndRefusesWrongPin()
        {
            using (var gw = new GatewayFixture(new[] { "max_packet_size 60000" }, null))
            {
                Assert.Equal("windows", gw.WaitEvent("CONFIG ").Split(',')[7]);
                // The gateway reports the request before the client has taken the push that follows it.
                Assert.True(GatewayFixture.WaitFor(() => gw.Client.MaxPacketSize == 60000), "max packet size " + gw.Client.MaxPacketSize);

                gw.Pin("wrong-pin.crt");
                gw.Restart();
                Assert.True(GatewayFixture.WaitFor(() => gw.Client.VpnDisconnectedReason == VPN_DISCONNECTED_REASON.USER_AUTHENTICATION_FAILED), gw.GatewayLog);
                Assert.Equal(VPN_STATE.DISCONNECTED, gw.Client.VpnState);
                gw.WaitEvent("CLOSED");
            }
        }

        [Fact]
        public void TcpFlowEchoesThroughGatewayAndCloseEndsItOnBothSides()
        {
            var echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            try
            {
                using (var gw = new GatewayFixture())
                {
                    int echoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
                    IFlowManager flows = ((DNSHandler)gw.Client.DnsHandler).FlowManager;
                    // More than one fragment upstream and one frame downstream.
                    string text = string.Concat(Enumerable.Range(0, 8000).Select(i => i.ToString("D8")));
                    foreach (bool appCloses in new[] { true, false })
                    {
                        using (TcpClient app = Announce(gw, echoPort, out int index))
                        using (TcpClient server = Accept(echo))
                        {
                            Assert.Equal(text, Encoding.ASCII.GetString(Echo(app, server, Encoding.ASCII.GetBytes(text))));
                            Assert.NotNull(flows.FindFlow(index, false));
                            // The side that closes first: its end reaches the other through the tunnel.
                            (appCloses ? app : server).Close();
                            Assert.Equal(0, (appCloses ? server : app).GetStream().Read(new byte[16], 0, 16));
                            app.Close();
                            Assert.True(GatewayFixture.WaitFor(() => flows.FindFlow(index, false) == null));
                        }
                    }
                    // A flow given an empty name (none known) asks the gateway for its address.
                    flows.NewFlow(VPN_PROTOCOL.TCP, "app", "app", "127.0.0.1", echoPort, "127.0.0.1", 1, 60001, "", "127.0.0.1", (uint)Pid);
                    Accept(echo).Close();
                }
            }
            finally
            {
                echo.Stop();
            }
        }

        [Fact]
        public void UdpDatagramsReachDestinationAndAnswersComeBackToTheApp()
        {
            using (var gw = new GatewayFixture())
            using (UdpClient destination = Udp(), app = Udp())
            {
                // The answers go from the UDP proxy to the inbound listener, where the driver
                // stand-in takes them and hands them to the app's own socket.
                foreach (string text in new[] { "ping", "ping again" })
                {
                    SendUdp(gw, app, Port(destination), text);
                    IPEndPoint gatewaySide = null, from = null;
                    Assert.Equal(text, Encoding.ASCII.GetString(destination.Receive(ref gatewaySide)));
                    destination.Send(Encoding.ASCII.GetBytes("re: " + text), text.Length + 4, gatewaySide);
                    Assert.Equal("re: " + text, Encoding.ASCII.GetString(app.Receive(ref from)));
                }

                // A flow given an empty name (none known) asks the gateway for its address; a
                // datagram that comes while it closes is taken without a fault.
                IFlowManager flows = ((DNSHandler)gw.Client.DnsHandler).FlowManager;
                flows.NewFlow(VPN_PROTOCOL.UDP, "app", "app", "127.0.0.1", Port(destination), "127.0.0.1", 1, 60001, "", "127.0.0.1", (uint)Pid);
                Assert.True(GatewayFixture.WaitFor(() => flows.FindFlow(60001, false)?.IsFlowConnected == true), gw.GatewayLog);
                var flow = (UDPFlow)flows.FindFlow(60001, false);
                flows.CloseFlow(flow);
                flow.EnqueueOutboundPacket(new byte[1]);
            }
        }

        [Fact]
        public void UdpFlowOpensAgainAfterAgeOut()
        {
            using (var gw = new GatewayFixture(null, null, customConfiguration: "<CustomConfiguration><UdpFlowAgeoutTime>5</UdpFlowAgeoutTime></CustomConfiguration>"))
            using (UdpClient destination = Udp(), app = Udp())
            {
                IFlowManager flows = ((DNSHandler)gw.Client.DnsHandler).FlowManager;
                // The same app endpoint and destination: once the first flow aged out, a new one.
                int closes = 0;
                foreach (string text in new[] { "first", "second" })
                {
                    int index = SendUdp(gw, app, Port(destination), text);
                    IPEndPoint from = null;
                    Assert.Equal(text, Encoding.ASCII.GetString(destination.Receive(ref from)));
                    Assert.True(GatewayFixture.WaitFor(() => flows.FindFlow(index, false) == null, 15000));
                    // Its close reaches the gateway (before the next datagram opens a flow of that index there).
                    closes++;
                    Assert.True(GatewayFixture.WaitFor(() => gw.GatewayLog.Split('\n').Count(l => l.Contains("<- FLOW_CLOSE")) >= closes), gw.GatewayLog);
                }
            }
        }

        [Fact]
        public void TunnelDnsQueryIsAnsweredByResponderBehindGateway()
        {
            using (UdpClient responder = Udp(), app = Udp())
            {
                string rules = GatewayFixture.TunnelLoopbackRules.Replace(">127.0.0.1<", ">127.0.0.1,*.corp.test<");
                using (var gw = new GatewayFixture(new[] { "dns_server_address_1 127.0.0.1" }, new[] { "127.0.0.1:53=127.0.0.1:" + Port(responder) }, rules))
                {
                    // The tunnel's flow to the pushed DNS server (the first DNS flow id) opens just after
                    // connect; a query sent before it is up is not sent on.
                    IFlowManager flows = ((DNSHandler)gw.Client.DnsHandler).FlowManager;
                    Assert.True(GatewayFixture.WaitFor(() => flows.FindFlow(50001, false)?.IsFlowConnected == true), gw.GatewayLog);
                    var query = new Request { RecursionDesired = true };
                    query.Questions.Add(new Question(Domain.FromString("intranet.corp.test"), RecordType.A));
                    // NRPT sends the tunneled names to the client's DNS listener on the loopback.
                    app.Send(query.ToArray(), query.Size, new IPEndPoint(IPAddress.Loopback, 53));

                    IPEndPoint gatewaySide = null;
                    var asked = Request.FromArray(responder.Receive(ref gatewaySide));
                    Assert.Equal("intranet.corp.test", asked.Questions[0].Name.ToString());
                    var reply = Response.FromRequest(asked);
                    reply.AnswerRecords.Add(new IPAddressResourceRecord(asked.Questions[0].Name, IPAddress.Parse("127.0.0.9"), TimeSpan.FromMinutes(1)));
                    responder.Send(reply.ToArray(), reply.Size, gatewaySide);

                    IPEndPoint from = null;
                    Response answer = Response.FromArray(app.Receive(ref from));
                    Assert.Equal(query.Id, answer.Id);
                    Assert.Equal(IPAddress.Parse("127.0.0.9"), ((IPAddressResourceRecord)answer.AnswerRecords.Single()).IPAddress);
                }
            }
        }

        [Fact]
        public void ClearBindCacheAsksForAReconnectBeforeLogon()
        {
            // An app path with a %variable%, resolved with no user logged on: the client started before logon.
            string rules = GatewayFixture.TunnelLoopbackRules.Replace("</Destination>", "</Destination><Applications><ApplicationList>" +
                "<ApplicationItem><Type>Desktop</Type><Text>%TEMP%/app</Text></ApplicationItem></ApplicationList></Applications>");
            using (var gw = new GatewayFixture(null, null, rules))
            {
                var config = Configuration.GetInstance();
                string clear = config["clear_bind_cache"];
                try
                {
                    config["clear_bind_cache"] = "true";
                    Assert.True(gw.Client.DoReconnectTunnel());
                }
                finally
                {
                    config["clear_bind_cache"] = clear;
                }
            }
        }

        [Fact]
        public void TcpWriteToAResetPeerAndCloseAfterAFailedConnectEndCleanly()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                // Every write calls back, also those the peer's reset makes fail (0 bytes).
                using (var peer = new TcpClient())
                {
                    peer.Connect(IPAddress.Loopback, port);
                    var connection = new TcpConnection(listener.AcceptTcpClient());
                    peer.LingerState = new LingerOption(true, 0);
                    peer.Close();
                    Thread.Sleep(200);
                    int calls = 0, started = 0;
                    try
                    {
                        // A write that the socket refuses at once throws here instead.
                        for (; started < 20; started++)
                            connection.WriteAsync(new byte[65536], n => Interlocked.Increment(ref calls));
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    Assert.True(GatewayFixture.WaitFor(() => calls == started, 5000), calls + " of " + started + " writes called back");
                    connection.Close();
                }
            }
            finally
            {
                listener.Stop();
            }

            // Nothing listens now: the connect fails and Quit still closes the client.
            var ssl = new SslClient();
            var failed = new ManualResetEventSlim();
            ssl.Init("127.0.0.1", port, null, null, null, failed.Set, null);
            ssl.Connect(null);
            Assert.True(failed.Wait(10000));
            ssl.Quit();
        }

        [Fact]
        public void UdpServerRefusesAnAddressItCannotBindAndGoesOnAfterAFailedCallback()
        {
            // 198.51.100.1 is no address of this machine.
            Assert.Throws<SocketException>(() => new UDPServer().Init(new IPEndPoint(IPAddress.Parse("198.51.100.1"), 0), null));

            var received = new BlockingCollection<string>();
            int calls = 0;
            var server = new UDPServer();
            server.Init(new IPEndPoint(IPAddress.Loopback, 0), (data, from) =>
            {
                received.Add(Encoding.ASCII.GetString(data));
                if (Interlocked.Increment(ref calls) == 1)
                    throw new InvalidOperationException("the first datagram's handler fails");
            });
            try
            {
                using (UdpClient app = Udp())
                    foreach (string text in new[] { "one", "two" })
                    {
                        app.Send(Encoding.ASCII.GetBytes(text), text.Length, new IPEndPoint(IPAddress.Loopback, server.GetPort()));
                        Assert.True(received.TryTake(out string got, 5000), text + " not received");
                        Assert.Equal(text, got);
                    }
            }
            finally
            {
                server.Quit();
            }
        }

        /// <summary>Plays an app: announces the connection to the driver and connects where it answers.</summary>
        private static TcpClient Announce(GatewayFixture gw, int port, out int index)
        {
            var app = new TcpClient(new IPEndPoint(IPAddress.Loopback, 0));
            string[] answer = gw.DriverCommand($"io tcp 127.0.0.1 {((IPEndPoint)app.Client.LocalEndPoint).Port} 127.0.0.1 {port} {Pid} /usr/bin/app").Split(' ');
            Assert.Equal("redirect", answer[0]);
            index = int.Parse(answer[2]);
            app.Connect(IPAddress.Loopback, int.Parse(answer[1]));
            app.GetStream().ReadTimeout = 10000;
            return app;
        }

        private static TcpClient Accept(TcpListener listener)
        {
            Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead));
            TcpClient server = listener.AcceptTcpClient();
            server.GetStream().ReadTimeout = 10000;
            return server;
        }

        /// <summary>The app sends data, the server echoes what it got, the app reads it back.</summary>
        private static byte[] Echo(TcpClient app, TcpClient server, byte[] data)
        {
            app.GetStream().Write(data, 0, data.Length);
            server.GetStream().Write(ReadAll(server, data.Length), 0, data.Length);
            return ReadAll(app, data.Length);
        }

        private static byte[] ReadAll(TcpClient client, int length)
        {
            byte[] data = new byte[length];
            for (int got = 0, n; got < length; got += n)
            {
                n = client.GetStream().Read(data, got, length - got);
                Assert.NotEqual(0, n);
            }
            return data;
        }

        /// <summary>Plays an app's datagram: announced to the driver, sent to the UDP proxy behind the WSO header.</summary>
        private static int SendUdp(GatewayFixture gw, UdpClient app, int destPort, string text)
        {
            string[] answer = gw.DriverCommand($"io udp 127.0.0.1 {Port(app)} 127.0.0.1 {destPort} {Pid} /usr/bin/app").Split(' ');
            Assert.Equal("redirect", answer[0]);
            byte[] datagram = WsoHeader(destPort, Port(app)).Concat(Encoding.ASCII.GetBytes(text)).ToArray();
            app.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, int.Parse(answer[1])));
            return int.Parse(answer[2]);
        }

        /// <summary>WsoUdpHeader between 127.0.0.1 ends: dst, dst port, src, pid, src port; ports as [hi, lo, 0, 0].</summary>
        private static byte[] WsoHeader(int dstPort, int srcPort)
        {
            return new byte[] { 127, 0, 0, 1, (byte)(dstPort >> 8), (byte)dstPort, 0, 0, 127, 0, 0, 1 }
                .Concat(BitConverter.GetBytes(Pid)).Concat(new byte[] { (byte)(srcPort >> 8), (byte)srcPort, 0, 0 }).ToArray();
        }

        private static UdpClient Udp() => new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 10000 } };

        private static int Port(UdpClient udp) => ((IPEndPoint)udp.Client.LocalEndPoint).Port;
    }
}
