/*
 * Holds the state of one query to an outside DNS server, including its UDP client and a timer
 * whose Elapsed handler ends the wait for a reply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using TunnelClient;

namespace TunnelClient
{
    public class ExternalDNSStruct
    {
        public IPEndPoint DnsServer { get; set; }
        public UdpClient DnsUdpClient { get; set; }
        public DNSInfo DnsInfoObj { get; set; }
        public bool MessageReceived { get; set; }
        public System.Timers.Timer DnsTimer { get; set; }

        public void TimerElapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // If no reply has been flagged when the timer fires, the UDP client is closed;
                // either way the timer is stopped and disposed so it does not fire again.
                if (!MessageReceived)
                {
                    DnsUdpClient.Close();
                    DnsUdpClient.Dispose();
                }
            }
            catch (Exception)
            {
                // do nothing;
            }
            finally
            {
                if (DnsTimer != null)
                {
                    DnsTimer.Stop();
                    DnsTimer.Dispose();
                }
            }
        }
    }
}
