/*
 * Records one DNS cache entry: a host, its addresses, whether it is marked internal, and its entry
 * time and time to live. No constructor sets EntryTime or TimeToLive, so callers have to.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace TunnelClient
{
    /// <summary>
    /// Encapsulates an entry in the DNS name cache
    /// </summary>
    public class DnsNameCacheEntry
    {
        /// <summary>
        /// Copies the address array into a new list, so later changes to the array do not affect
        /// the entry; a null array throws.
        /// </summary>
        public DnsNameCacheEntry(string host, IPAddress[] addr, bool isInternal)
        {
            this.Host = host;
            this.Addresses = new List<IPAddress>(addr);
            this.IsInternal = isInternal;
        }

        /// <summary>
        /// Leaves Host null and the address list empty.
        /// </summary>
        public DnsNameCacheEntry(bool isInternal)
        {
            this.Addresses = new List<IPAddress>();
            this.IsInternal = isInternal;
        }
        
         public DnsNameCacheEntry()
        {
            this.Addresses = new List<IPAddress>();
        }

        public List<IPAddress> Addresses { get; set; }
        public bool IsInternal { get; set; }
        public TimeSpan TimeToLive { get; set; }
        public DateTime EntryTime { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// The address count, narrowed to Int16.
        /// </summary>
        public Int16 NumAddr
        {
            get { return (short)this.Addresses.Count; }
        }

        /// <summary>
        /// Formats as Host:, IPAddresses: with each address after a space, EntryTime:, TimetoLive:,
        /// then Internal or External.
        /// </summary>
        public override string ToString()
        {
            string str = "Host:"+Host+" IPAddresses:";
            foreach (IPAddress a in this.Addresses)
            {
                str += " " + a.ToString();
            }

            string origin = " External";
            if (this.IsInternal)
            {
                origin = " Internal";
            }
            str += " EntryTime:" +this.EntryTime.ToString()+" TimetoLive:"+ this.TimeToLive.ToString() + origin;
            return str;
        }
    }
}
