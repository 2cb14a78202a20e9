using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using VPNCommon;
using Xunit;

namespace TunnelClient.Tests
{
    /// <summary>
    /// The tunnel agent (Program) started in-process with its settings on loopback, the traffic
    /// rules as a profile in the registry and the driver stand-in on a free control port. A dial
    /// goes to a closed loopback port. Dispose stops the agent and puts settings and profile back.
    /// </summary>
    sealed class AgentRun : IDisposable
    {
        public const string App = "/opt/apps/tunneled";
        const string TunnelKey = VPNCommon.Util.C_TUNNEL_REG_KEY;

        public readonly Program Agent = new Program();
        public readonly int ControlPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly Dictionary<string, object> savedProfile = new Dictionary<string, object>();

        public AgentRun(TrafficRules rules, params string[] settings)
        {
            Set("driver_control_port", ControlPort.ToString());
            Set("tunnel_server_address", "127.0.0.1");
            Set("port", FreePort(SocketType.Stream, ProtocolType.Tcp).ToString());
            Set("on_demand", "1");
            // The notifier restarts the client after a refused dial at its next poll: not within a test.
            Set("net_info_poll_time", "60");
            foreach (string setting in settings)
                Set(setting.Split(' ')[0], setting.Split(' ')[1]);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TunnelKey))
            {
                foreach (object part in new object[] { rules, new TunnelConfiguration(), new CustomConfiguration() })
                {
                    string name = part is TrafficRules ? "DeviceTrafficRules" : part.GetType().Name;
                    savedProfile[name] = key.GetValue(name);
                    Profile(part);
                }
            }
            Agent.Start();
        }

        /// <summary>
        /// The body runs with the agent's gateway port open (a listener that accepts nothing) and the
        /// notifier polling each second, so a network change starts the client again at once.
        /// </summary>
        public static void WithReachableGateway(TrafficRules rules, Action<AgentRun> body)
        {
            var gateway = new TcpListener(IPAddress.Loopback, 0);
            gateway.Start();
            try
            {
                using (var run = new AgentRun(rules, "net_info_poll_time 1", "port " + ((IPEndPoint)gateway.LocalEndpoint).Port))
                    body(run);
            }
            finally
            {
                gateway.Stop();
            }
        }

        /// <summary>A part of the profile written to the registry as the configuration install writes it.</summary>
        public void Profile(object part)
        {
            var xml = new StringWriter();
            new XmlSerializer(part.GetType()).Serialize(xml, part);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TunnelKey))
                key.SetValue(part is TrafficRules ? "DeviceTrafficRules" : part.GetType().Name, xml.ToString());
        }

        public static TrafficRules Rules(string defaultAction, string mode, params string[] rules)
        {
            // Each rule: "action destination", for App.
            return new TrafficRules
            {
                DefaultAction = defaultAction,
                TunnelMode = mode,
                TrafficRuleList = rules.Select((rule, i) => new TrafficRule
                {
                    SequenceNumber = (i + 1).ToString(),
                    TrafficAction = rule.Split(' ')[0],
                    Destination = rule.Split(' ')[1],
                    Applications = new Applications { ApplicationList = { new ApplicationItem { Type = "Desktop", Text = App, FriendlyName = "tunneled" } } }
                }).ToList()
            };
        }

        /// <summary>
        /// A new TCP or UDP connection of this process announced to the driver stand-in; its answer
        /// split (action, port, index), or null when none comes within the timeout.
        /// </summary>
        public string[] Io(string protocol, string destIp, int srcPort, string path = App, int timeout = 10000)
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = timeout;
                byte[] command = Encoding.ASCII.GetBytes(string.Format("io {0} 127.0.0.1 {1} {2} 443 {3} {4}",
                    protocol, srcPort, destIp, Process.GetCurrentProcess().Id, path));
                udp.Send(command, command.Length, new IPEndPoint(IPAddress.Loopback, ControlPort));
                IPEndPoint from = null;
                try
                {
                    return Encoding.ASCII.GetString(udp.Receive(ref from)).Split(' ');
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        public void Dispose()
        {
            Agent.Stop();
            foreach (var setting in saved)
                Configuration.GetInstance()[setting.Key] = setting.Value;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TunnelKey))
            {
                foreach (var value in savedProfile)
                {
                    if (value.Value == null)
                        key.DeleteValue(value.Key, false);
                    else
                        key.SetValue(value.Key, value.Value);
                }
            }
        }

        void Set(string key, string value)
        {
            if (!saved.ContainsKey(key))
                saved[key] = Configuration.GetInstance()[key];
            Configuration.GetInstance()[key] = value;
        }

        public static int FreePort(SocketType type, ProtocolType protocol)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, type, protocol))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void StartJoinsThePartsAndStopLeavesNoneRunning()
        {
            List<Thread> threads;
            int tcpPort, udpPort, controlPort;
            using (var run = new AgentRun(AgentRun.Rules("BYPASS", "PerApp", "TUNNEL *")))
            {
                TunnelClient client = run.Agent.TunnelClient;
                Assert.True(client.ClientStarted);

                // The driver stand-in sends a tunneled app to the client's local proxies.
                int appPort = AgentRun.FreePort(SocketType.Stream, ProtocolType.Tcp);
                string[] tcp = run.Io("tcp", "127.0.0.4", appPort), udp = run.Io("udp", "127.0.0.4", 40002);
                Assert.Equal(new[] { "redirect", client.AppConnectionHandler.RedirectTcpPort.ToString() }, tcp.Take2());
                Assert.Equal(new[] { "redirect", client.AppConnectionHandler.LocalTunnelUdpPort.ToString() }, udp.Take2());
                tcpPort = int.Parse(tcp[1]);
                udpPort = int.Parse(udp[1]);
                controlPort = run.ControlPort;
                // The app, from the port the driver saw, waits for a tunnel that cannot come up (the
                // dial is refused); when its flow gives up, its connection is closed.
                using (var app = new TcpClient(new IPEndPoint(IPAddress.Loopback, appPort)))
                {
                    app.Connect(IPAddress.Loopback, tcpPort);
                    app.ReceiveTimeout = 45000;
                    Assert.Equal(0, app.GetStream().Read(new byte[1], 0, 1));
                }

                // The provider moves on from NONE only when a fetch reaches its poll thread.
                TunnelConfigProviderImpl provider = run.Agent.TunnelConfigProvider;
                provider.ConfigState = TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_NONE;
                run.Agent.ConfigurationManager.StartConfigFetch();
                Assert.True(SpinWait.SpinUntil(() => provider.ConfigState != TUNNEL_CONFIG_STATE.TUNNEL_CONFIG_STATE_NONE, 5000));

                threads = new List<Thread>();
                var seen = new HashSet<object>(new SameObject());
                foreach (object part in new object[] { run.Agent.ConfigurationManager, client, provider, run.Agent.NetworkChangeNotifier,
                    run.Agent.DranerioClientHandler, run.Agent.EnrollmentProvider })
                    CollectThreads(part, seen, threads);
                Assert.Contains(threads, thread => thread.IsAlive);
            }

            Assert.All(threads, thread => Assert.True(thread.Join(5000)));
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, tcpPort));
            foreach (int port in new[] { udpPort, controlPort })
            {
                using (var probe = new UdpClient())
                {
                    probe.Connect(IPAddress.Loopback, port);
                    probe.Client.ReceiveTimeout = 1000;
                    probe.Send(new byte[1], 1);
                    IPEndPoint from = null;
                    Assert.Equal(SocketError.ConnectionRefused, Assert.Throws<SocketException>(() => probe.Receive(ref from)).SocketErrorCode);
                }
            }
        }

        [Fact]
        public void DriverResetRestartsTheClientThroughTheNotifier()
        {
            // The notifier starts the client again only once the gateway is reachable.
            AgentRun.WithReachableGateway(AgentRun.Rules("BYPASS", "PerApp", "BLOCK *"), run =>
            {
                IAppConnectionHandler proxies = run.Agent.TunnelClient.AppConnectionHandler;
                int oldPort = proxies.BlockTcpPort;
                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    udp.Client.ReceiveTimeout = 5000;
                    udp.Send(Encoding.ASCII.GetBytes("reset"), 5, new IPEndPoint(IPAddress.Loopback, run.ControlPort));
                    IPEndPoint from = null;
                    Assert.Equal("ok", Encoding.ASCII.GetString(udp.Receive(ref from)));
                }

                // The notifier stops the client and its start callback brings it up on new ports.
                string[] answer = null;
                Assert.True(SpinWait.SpinUntil(() => proxies.BlockTcpPort != oldPort
                    && (answer = run.Io("tcp", "127.0.0.4", 40001, timeout: 500)) != null, 15000));
                Assert.Equal(new[] { "block", proxies.BlockTcpPort.ToString() }, answer.Take2());
            });
        }

        [Fact]
        public void ProfileAppliedWhileRunningRestartsTheClient()
        {
            AgentRun.WithReachableGateway(AgentRun.Rules("BYPASS", "PerApp", "TUNNEL *"), run =>
            {
                // A new tunneled domain reaches the NRPT rules only through the client's start.
                run.Profile(new TunnelConfiguration { TunnelDomainResolution = "new.example.test" });
                run.Agent.ConfigurationManager.UpdateConfigurationFromRegistryOnRegistryChanged(false);
                Assert.True(SpinWait.SpinUntil(() => ConfigurationTests.NrptRules().Contains("new.example.test=127.0.0.1"), 15000));
            });
        }

        [Fact]
        public void NetworkChangeOnATrustedNetworkLeavesTheClientStopped()
        {
            AgentRun.WithReachableGateway(AgentRun.Rules("BYPASS", "PerApp", "TUNNEL *"), run =>
            {
                // The gateway's own port answers the profile's trusted network probe.
                run.Profile(new CustomConfiguration { TrustedNetworkProbeUrl = "127.0.0.1:" + Configuration.GetInstance()["port"] });
                run.Agent.ConfigurationManager.UpdateConfigurationFromRegistryOnRegistryChanged(false);
                TunnelClient client = run.Agent.TunnelClient;
                run.Agent.NetworkChangeNotifier.ForceNetworkChangeEvent();
                Assert.True(SpinWait.SpinUntil(() => !client.ClientStarted && client.VpnDisconnectedReason == VPN_DISCONNECTED_REASON.VPN_TRUSTED_NETWORK, 10000));
                Thread.Sleep(1500);
                Assert.False(client.ClientStarted);
            });
        }

        /// <summary>
        /// The threads held by the program's own objects (namespaces TunnelClient and VPNCommon).
        /// </summary>
        static void CollectThreads(object value, HashSet<object> seen, List<Thread> threads)
        {
            if (value is Thread thread)
            {
                threads.Add(thread);
                return;
            }
            if (value is IEnumerable items && !(value is string))
            {
                foreach (object item in items.Cast<object>().ToList())
                    if (item != null && Own(item.GetType()) && seen.Add(item))
                        CollectThreads(item, seen, threads);
            }
            if (value == null || !Own(value.GetType()))
                return;
            for (Type type = value.GetType(); type != null; type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object fieldValue = field.GetValue(value);
                    if (fieldValue != null && !field.FieldType.IsPrimitive && seen.Add(fieldValue))
                        CollectThreads(fieldValue, seen, threads);
                }
        }

        static bool Own(Type type)
        {
            return type.Namespace != null && (type.Namespace.StartsWith("TunnelClient") || type.Namespace.StartsWith("VPNCommon"));
        }

        sealed class SameObject : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
