using System.Collections.Generic;
using System.Net;
using Xunit;

namespace TunnelClient.Tests
{
    /// <summary>
    /// TunnelClient's IO callback as the driver stand-in reaches it (io command on its control
    /// port), with the traffic rules of a profile in the registry.
    /// </summary>
    public class DriverTests
    {
        [Fact]
        public void IoCallbackAnswersPerTrafficRules()
        {
            using (var run = new AgentRun(AgentRun.Rules("BLOCK", "PerApp", "BYPASS *.bypass.test", "BLOCK *.blocked.test", "TUNNEL *")))
            {
                IAppConnectionHandler proxies = run.Agent.TunnelClient.AppConnectionHandler;
                // The addresses the DNS handler has seen answered for these names.
                run.Agent.TunnelClient.DnsHandler.DnsCacheTable.AddCacheEntry(new List<DnsNameCacheEntry> {
                    new DnsNameCacheEntry("www.bypass.test", new[] { IPAddress.Parse("127.0.0.2") }, false) });
                run.Agent.TunnelClient.DnsHandler.DnsCacheTable.AddCacheEntry(new List<DnsNameCacheEntry> {
                    new DnsNameCacheEntry("www.blocked.test", new[] { IPAddress.Parse("127.0.0.3") }, false) });

                string[] tunneled = run.Io("tcp", "127.0.0.4", 40001);
                Assert.Equal(new[] { "redirect", proxies.RedirectTcpPort.ToString() }, tunneled.Take2());
                Assert.Equal(new[] { "bypass", "0" }, run.Io("tcp", "127.0.0.2", 40002).Take2());
                Assert.Equal(new[] { "block", proxies.BlockTcpPort.ToString() }, run.Io("tcp", "127.0.0.3", 40003).Take2());
                // An app without rules gets the default action.
                Assert.Equal(new[] { "block", proxies.BlockTcpPort.ToString() }, run.Io("tcp", "127.0.0.4", 40004, "/opt/apps/other").Take2());

                // The stand-in offers the lowest index; the flow-index check skips the one in use.
                string[] second = run.Io("tcp", "127.0.0.4", 40005);
                Assert.Equal("redirect", second[0]);
                Assert.NotEqual(tunneled[2], second[2]);
            }
        }

        [Fact]
        public void LockdownBlocksWhileTunnelDown()
        {
            using (var run = new AgentRun(AgentRun.Rules("TUNNEL", "FullDevice", "TUNNEL *"), "tunnel_lockdown true"))
            {
                Assert.True(run.Agent.TunnelClient.ClientStarted);
                Assert.Equal(new[] { "block", run.Agent.TunnelClient.AppConnectionHandler.BlockTcpPort.ToString() },
                    run.Io("tcp", "127.0.0.4", 40001).Take2());
            }
        }
    }

    static class Answer
    {
        public static string[] Take2(this string[] answer) => new[] { answer[0], answer[1] };
    }
}
