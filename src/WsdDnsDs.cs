/*
 * Keeps a DNS answer cache keyed by host name, split into an IPv4 table and an IPv6 table, and
 * formats a fixed UDP header for logging. Each host maps to a list of entries. The
 * ConcurrentDictionary guards each table, and each list is locked while read or changed.
 * FindOrRemove lookups prune expired entries from the host's list before choosing; FindNonExpired
 * lookups only check the chosen entry's age. In both, the tunnel mode and two configuration flags
 * decide whether an internal or external entry is returned. FindDomain goes the other way, from an
 * address back to its host.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using VPNCommon;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace TunnelClient
{        
    /// <summary>
    /// Holds a flow's addresses, ports and process id; ports are stored as uint but only their low
    /// 16 bits reach ToString.
    /// </summary>
    public struct WsoUdpHeader
    {
        private uint dstAddress;
        private uint dstPort;
        private uint srcAddress;
        private uint processId;
        private uint srcPort;
        public uint ProcessId { get => processId; set => processId = value; }
        public uint SrcAddress { get => srcAddress; set => srcAddress = value; }
        public uint DstAddress { get => dstAddress; set => dstAddress = value; }
        public uint DestPort { get => dstPort; set => dstPort = value; }
        public uint SrcPort { get => srcPort; set => srcPort = value; }        

        /// <summary>
        /// Lays out the five fields as 4-byte values in the order destination address, destination
        /// port, source address, process id, source port. Each is written in the machine's byte
        /// order by BitConverter.GetBytes, and the ports first pass through Util.ReverseBytes as
        /// 16-bit values. The 20 bytes come back as hyphen-separated hex pairs, 59 characters long
        /// (20 pairs and 19 hyphens).
        /// </summary>
        public override string ToString()
        {
            int index = 0;
            byte[] wsoheader = new byte[20];
            // The (UInt16) cast drops high bits; e.g. a port value of 70000 becomes 4464 before
            // reversal.
            List<UInt32> headerItems = new List<UInt32> { DstAddress, Util.ReverseBytes((UInt16)DestPort), SrcAddress, ProcessId,
                    Util.ReverseBytes((UInt16)SrcPort) };

            headerItems.ForEach(delegate (UInt32 item)
            {
                Array.Copy(BitConverter.GetBytes(item), 0, wsoheader, index, sizeof(UInt32));
                index += 4;
            });
            return BitConverter.ToString(wsoheader);
        }
    }

    /// <summary>
    /// Each instance holds its own two tables, and the per-host lists double as lock objects, so
    /// every read or write of a list's contents happens inside a lock on that list.
    /// </summary>
    public class WsoDnsNameCache
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();
        private ConcurrentDictionary<string, List<DnsNameCacheEntry>> hostCacheTable = new ConcurrentDictionary<string, List<DnsNameCacheEntry>>();
        private ConcurrentDictionary<string, List<DnsNameCacheEntry>> ipv6hostCacheTable = new ConcurrentDictionary<string, List<DnsNameCacheEntry>>();
        public WsoDnsNameCache()
        {
        }

        /// <summary>
        /// Empties both tables when the instance is finalized.
        /// </summary>
        ~WsoDnsNameCache()
        {
            hostCacheTable.Clear();
            ipv6hostCacheTable.Clear();
        }

        /// <summary>
        /// Adds DNS results, choosing the IPv4 or IPv6 table by the family of each entry's first
        /// address. An entry whose host already has an entry with the same IsInternal flag only
        /// contributes new addresses to it; otherwise it is appended to the host's list. When the
        /// host is not in the table yet, the whole incoming list becomes that host's list and the
        /// method returns, so later items in listentry are not processed one by one.
        /// </summary>
        public void AddCacheEntry(List<DnsNameCacheEntry> listentry)
        {
            foreach (var entry in listentry)
            {
                var existingEntries = new List<DnsNameCacheEntry>();
                Log.DebugLog("AddCacheEntry :: {0}", entry.Host);

                if (entry.Addresses[0].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    if (hostCacheTable.TryGetValue(entry.Host, out existingEntries))
                    {
                        // Locked because lookups on other threads may prune or read the same list.
                        lock (existingEntries)
                        {
                            bool bMerged = false;
                            foreach (DnsNameCacheEntry cacheEntry in existingEntries)
                            {
                                // Only the first entry with the matching flag takes the merge;
                                // e.g. an existing external entry and a new external answer for
                                // the same host become one entry holding the union of their
                                // addresses.
                                if (cacheEntry.IsInternal == entry.IsInternal)
                                {
                                    Log.DebugLog("MergeCacheEntries {0} to existing {1}", entry.ToString(), cacheEntry.ToString());
                                    bMerged = true;
                                    MergeCacheEntries(cacheEntry, entry);
                                    break;
                                }
                            }
                            if (!bMerged)
                            {
                                Log.DebugLog("AddCacheEntry {0}", entry.ToString());
                                existingEntries.Add(entry);
                            }
                        }
                        // Output appears only when dns_dump_cache is true, as DumpCacheTable
                        // checks that itself.
                        DumpCacheTable();
                    }
                    else
                    {
                        Log.DebugLog("AddCacheEntry {0}", entry.ToString());
                        // TryAdd does nothing if another thread added the host meanwhile; the
                        // stored list is the caller's own list object, not a copy.
                        hostCacheTable.TryAdd(entry.Host, listentry);
                        DumpCacheTable();
                        return;
                    }
                }
                else
                {
                    Log.DebugLog("ipv6hostCacheTable::AddCacheEntry :: {0}", entry.Host);
                    // Same merge rules as the IPv4 branch, without the table dump.
                    if (ipv6hostCacheTable.TryGetValue(entry.Host, out existingEntries))
                    {
                        lock (existingEntries)
                        {
                            bool bMerged = false;
                            foreach (DnsNameCacheEntry cacheEntry in existingEntries)
                            {
                                Log.DebugLog("ipv6hostCacheTable::MergeCacheEntries {0} to existing {1}", entry.ToString(), cacheEntry.ToString());
                                if (cacheEntry.IsInternal == entry.IsInternal)
                                {
                                    bMerged = true;
                                    MergeCacheEntries(cacheEntry, entry);
                                    break;
                                }
                            }
                            if (!bMerged)
                            {
                                existingEntries.Add(entry);
                            }
                        }
                    }
                    else
                    {
                        Log.DebugLog("ipv6hostCacheTable::AddCacheEntry {0}", listentry[0].ToString());
                        ipv6hostCacheTable.TryAdd(entry.Host, listentry);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up an IPv4 host, first deleting expired entries from its list; if none remain, the
        /// host is dropped from the table and null returned. Otherwise INTERNAL mode goes to
        /// GetPreferredInternalEntry and any other mode to GetPreferredExternalEntry, whose result
        /// may still be null.
        /// </summary>
        public DnsNameCacheEntry? FindOrRemoveACacheEntry(string host, TUNNEL_MODE tunnelMode)
        {
            DnsNameCacheEntry? retCacheEntry = null;
            List<DnsNameCacheEntry>? cacheListEntry = null;
            Log.DebugLog("FindOrRemoveACacheEntry:: host {0}", host);
            if (hostCacheTable.TryGetValue(host, out cacheListEntry))
            {
                lock (cacheListEntry)
                {
                    RemoveExpiredCache(cacheListEntry);
                    if (cacheListEntry.Count == 0)
                    {
                        // An emptied list is removed so the host counts as uncached on the next
                        // lookup.
                        hostCacheTable.TryRemove(host, out _);
                        return retCacheEntry;
                    }
                    if (tunnelMode == TUNNEL_MODE.INTERNAL)
                    {
                        retCacheEntry = GetPreferredInternalEntry(cacheListEntry);
                    }
                    else
                    {
                        retCacheEntry = GetPreferredExternalEntry(cacheListEntry);
                    }
                }
            }
            else
            {
                Log.DebugLog("FindOrRemoveACacheEntry:: No cache entry for host {0}", host);
                DumpCacheTable();
            }
            return retCacheEntry;
        }

        /// <summary>
        /// Unlike FindOrRemoveACacheEntry, leaves the list untouched: it picks the preferred entry,
        /// then returns null if that entry alone is expired, even when another entry in the list is
        /// still fresh.
        /// </summary>
        public DnsNameCacheEntry? FindNonExpiredCacheEntry(string host, TUNNEL_MODE tunnelMode)
        {
            DnsNameCacheEntry? retCacheEntry = null;
            List<DnsNameCacheEntry>? cacheListEntry = null;
            Log.DebugLog("FindNonExpiredCacheEntry:: host {0}", host);
            if (hostCacheTable.TryGetValue(host, out cacheListEntry))
            {
                lock (cacheListEntry)
                {
                    if (cacheListEntry.Count == 0)
                    {
                        return retCacheEntry;
                    }
                    if (tunnelMode == TUNNEL_MODE.INTERNAL)
                    {
                        retCacheEntry = GetPreferredInternalEntry(cacheListEntry);
                    }
                    else
                    {
                        retCacheEntry = GetPreferredExternalEntry(cacheListEntry);
                    }
                }
            }

            if (retCacheEntry == null)
            {
                return retCacheEntry;
            }

            // Age is measured from EntryTime in local time; e.g. with a 60 s TimeToLive, an age of
            // 60.5 s gives null while exactly 60 s still returns the entry, because the test is
            // strictly greater.
            TimeSpan sessionTimeOut = DateTime.Now - retCacheEntry.EntryTime;

            Log.DebugLog("For host {0} Time elasped {1} timetolive {2}", host, sessionTimeOut.TotalSeconds, retCacheEntry.TimeToLive.TotalSeconds);
            //setting to null since it is expired.            
            if (sessionTimeOut.TotalSeconds > retCacheEntry.TimeToLive.TotalSeconds)
            {
                Log.DebugLog("Got expired cache entry for host {0}", host);
                retCacheEntry = null;
            }

            return retCacheEntry;
        }

        // This Method gets the preferred (Internal, External) DNS address based on which is available.
        // It Also depends what is being requested whether it is Terminated tunnel preference or Split tunnel preference.
        // If External connection is available we will return external IP always irrespective of tunnel preference.
        // If Internal connection is available we will return internal IP always irrespective of tunnel preference.
        public DnsNameCacheEntry? GetPreferredExternalEntry(List<DnsNameCacheEntry> cacheListEntry)
        {
            Configuration config = Configuration.GetInstance();
            
            // bool.Parse throws FormatException for any value other than true or false, so both
            // configuration keys must hold one of them.
            bool bExternalPreferenceEnabled = bool.Parse(config["dns_preference_external"].ToLower());

            //Give preference to External even for Terminated tunnel.
            if (bool.Parse(config["dns_preference_internal"].ToLower()))
            {
                DnsNameCacheEntry? retinternalEntry = cacheListEntry.Where(i => i.IsInternal == true).FirstOrDefault();
                Log.DebugLog("GetPreferredExternalEntry:: PreferInternalDns is true getting Internal cache entry {0}", retinternalEntry == null ? "Empty" : retinternalEntry.ToString());
                return retinternalEntry;
            }

            DnsNameCacheEntry? retexternalEntry = cacheListEntry.Where(i => i.IsInternal == false).FirstOrDefault();
            if (retexternalEntry == null)
            {
                retexternalEntry = cacheListEntry.Where(i => i.IsInternal == true).FirstOrDefault();
                // Callers in this class pass only non-empty lists, so an internal entry exists
                // whenever no external one does.
                Log.DebugLog("GetPreferredExternalEntry:: Internal cache entry {0}", retexternalEntry.ToString());

                //return null if cache entry doesnt have external ip. to quit the DNS query.
                if (bExternalPreferenceEnabled)
                {
                    retexternalEntry = null;
                }
            }
            return retexternalEntry;
        }

        /// <summary>
        /// Mirror of GetPreferredExternalEntry for internal mode: with dns_preference_external
        /// true, the first external entry or null is returned; otherwise the first internal entry
        /// or null, with no fallback to an external one.
        /// </summary>
        public DnsNameCacheEntry? GetPreferredInternalEntry(List<DnsNameCacheEntry> cacheListEntry)
        {
            Configuration config = Configuration.GetInstance();

            //Give preference to Internal even for Split tunnel.
            if (bool.Parse(config["dns_preference_external"].ToLower()))
            {
                DnsNameCacheEntry? retexternalEntry = cacheListEntry.Where(i => i.IsInternal == false).FirstOrDefault();
                Log.DebugLog("GetPreferredInternalEntry:: PreferExternalDns is true getting External cache entry {0}", retexternalEntry == null ? "Empty" : retexternalEntry.ToString());
                return retexternalEntry;
            }

            DnsNameCacheEntry? retinternalEntry = cacheListEntry.Where(i => i.IsInternal == true).FirstOrDefault();
            if (retinternalEntry != null)
            {
                Log.DebugLog("GetPreferredInternalEntry:: Internal cache entry {0}", retinternalEntry.ToString());
            }

            return retinternalEntry;
        }

        /// <summary>
        /// Removes in place every entry whose age exceeds its TimeToLive; callers hold the list's
        /// lock while it runs.
        /// </summary>
        public void RemoveExpiredCache(List<DnsNameCacheEntry> cacheListEntry)
        {
            for (int ix = 0; ix < cacheListEntry.Count; ix++)
            {
                var cacheEntry = cacheListEntry[ix];
                TimeSpan sessionTimeOut = DateTime.Now - cacheEntry.EntryTime;
                Log.DebugLog("Time elasped {0} timetolive {1}", sessionTimeOut.TotalSeconds, cacheEntry.TimeToLive.TotalSeconds);

                if (sessionTimeOut.TotalSeconds > cacheEntry.TimeToLive.TotalSeconds)
                {
                    Log.DebugLog("Removing cache entry cacheentry {0} Time elasped {1} ", cacheEntry.ToString(), sessionTimeOut.TotalSeconds);
                    cacheListEntry.RemoveAt(ix);
                    // Steps back after RemoveAt so the element shifted into this index is checked;
                    // e.g. [A expired, B] removes A at 0, ix becomes -1 then 0, and B is tested
                    // next.
                    ix--;
                    cacheEntry = null;
                }
            }
            return;
        }

        /// <summary>
        /// Logs each cached entry of both tables only when dns_dump_cache is true, locking each
        /// list while it is written out.
        /// </summary>
        public void DumpCacheTable()
        {
            Configuration config = Configuration.GetInstance();
            if (!bool.Parse(config["dns_dump_cache"].ToLower()))
            {
                return;
            }
            {
                Log.DebugLog("DumpCacheTable");
                foreach (var kvp in hostCacheTable)
                {
                    var cacheListEntry = kvp.Value;
                    lock (cacheListEntry)
                    {
                        foreach (var cacheEntry in cacheListEntry)
                        {
                            Log.DebugLog("{0}", cacheEntry.ToString());
                        }
                    }
                }

                foreach (var kvp in ipv6hostCacheTable)
                {
                    var cacheListEntry = kvp.Value;
                    lock (cacheListEntry)
                    {
                        foreach (var cacheEntry in cacheListEntry)
                        {
                            Log.DebugLog("{0}", cacheEntry.ToString());
                        }
                    }
                }
                Log.DebugLog("DumpCacheTable Exit");
            }
        }

        /// <summary>
        /// Maps an address string back to a cached host name by comparing it with the string form
        /// of each cached address in the table for its family. ToUpper makes IPv6 hex digits match
        /// in either case, but the text must otherwise match IPAddress.ToString, e.g. "::1" matches
        /// while "0:0:0:0:0:0:0:1" does not. Unparseable text, or a family other than IPv4 or IPv6,
        /// returns false.
        /// </summary>
        public bool FindDomain(string ipAddress, out string domain)
        {
            bool found = false;
            domain = string.Empty;

            IPAddress address = null;
            Log.DebugLog("FindDomain {0}", ipAddress);
            if (!IPAddress.TryParse(ipAddress, out address))
            {
                Log.ErrorLog("FindDomain {0} invalid ip address", ipAddress);
                return found;
            }

            IEnumerator<KeyValuePair<string, List<DnsNameCacheEntry>>>? itor = null;
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                itor = hostCacheTable.GetEnumerator();
            }
            else if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                itor = ipv6hostCacheTable.GetEnumerator();
            }
            else
            {
                return found;
            }
            // Enumerating a ConcurrentDictionary does not throw if the table changes meanwhile;
            // the break leaves only the address loop, so when several entries hold the address,
            // the host of the last match enumerated is returned.
            while (itor.MoveNext())
            {
                var cacheListEntry = itor.Current.Value;
                lock (cacheListEntry)
                {
                    foreach (var cacheEntry in cacheListEntry)
                    {
                        foreach (var cachedAddress in cacheEntry.Addresses)
                        {
                            if (cachedAddress.ToString().ToUpper().CompareTo(ipAddress.ToUpper()) == 0)
                            {
                                Log.DebugLog("{0} Match", cacheEntry.Host, cacheEntry.ToString());
                                domain = cacheEntry.Host;
                                found = true;
                                break;
                            }
                        }
                    }
                }
            }
            Log.DebugLog("FindDomain found {0} Exit", found);
            return found;
        }

        /// <summary>
        /// IPv6 counterpart of FindOrRemoveACacheEntry, pruning and removing in ipv6hostCacheTable.
        /// </summary>
        public DnsNameCacheEntry? FindOrRemoveAAAACacheEntry(string host, TUNNEL_MODE tunnelMode)
        {
            DnsNameCacheEntry? retCacheEntry = null;
            List<DnsNameCacheEntry>? cacheListEntry = null;
            Log.DebugLog("FindOrRemoveACacheEntry:: host {0}", host);
            if (ipv6hostCacheTable.TryGetValue(host, out cacheListEntry))
            {
                lock (cacheListEntry)
                {
                    RemoveExpiredCache(cacheListEntry);
                    if (cacheListEntry.Count == 0)
                    {
                        ipv6hostCacheTable.TryRemove(host, out _);
                        return retCacheEntry;
                    }
                    if (tunnelMode == TUNNEL_MODE.INTERNAL)
                    {
                        retCacheEntry = GetPreferredInternalEntry(cacheListEntry);
                    }
                    else
                    {
                        retCacheEntry = GetPreferredExternalEntry(cacheListEntry);
                    }
                }
            }
            else
            {
                Log.DebugLog("FindOrRemoveACacheEntry:: No cache entry for host {0}", host);
                DumpCacheTable();
            }
            return retCacheEntry;
        }
        /// <summary>
        /// IPv6 counterpart of FindNonExpiredCacheEntry, with the same strictly-greater age test on
        /// the chosen entry only.
        /// </summary>
        public DnsNameCacheEntry? FindNonExpiredAAAACacheEntry(string host, TUNNEL_MODE tunnelMode)
        {
            DnsNameCacheEntry? retCacheEntry = null;
            List<DnsNameCacheEntry>? cacheListEntry = null;
            Log.DebugLog("FindNonExpiredAAAACacheEntry:: host {0}", host);
            if (ipv6hostCacheTable.TryGetValue(host, out cacheListEntry))
            {
                lock (cacheListEntry)
                {
                    if (cacheListEntry.Count == 0)
                    {
                        return retCacheEntry;
                    }
                    if (tunnelMode == TUNNEL_MODE.INTERNAL)
                    {
                        retCacheEntry = GetPreferredInternalEntry(cacheListEntry);
                    }
                    else
                    {
                        retCacheEntry = GetPreferredExternalEntry(cacheListEntry);
                    }
                }
            }

            if(retCacheEntry == null)
            {
                return retCacheEntry;
            }

            TimeSpan sessionTimeOut = DateTime.Now - retCacheEntry.EntryTime;

            Log.DebugLog("For host {0} Time elasped {1} timetolive {2}", host, sessionTimeOut.TotalSeconds, retCacheEntry.TimeToLive.TotalSeconds);

            //setting to null since it is expired.            
            if (sessionTimeOut.TotalSeconds > retCacheEntry.TimeToLive.TotalSeconds)
            {
                Log.DebugLog("Got expired cache entry for host {0}", host);
                retCacheEntry = null;
            }

            return retCacheEntry;
        }

        /// <summary>
        /// Drops an IPv6 host's whole list; the name is trimmed first and blank names are ignored.
        /// </summary>
        public void RemoveAAAACache(string host)
        {
            host = host.Trim();
            if (string.IsNullOrEmpty(host))
            {
                return;
            }
            ipv6hostCacheTable.TryRemove(host, out _);
        }

        /// <summary>
        /// Empties both tables; lists a concurrent lookup already holds stay usable by that caller,
        /// since they are separate objects.
        /// </summary>
        public void Clear()
        {
            hostCacheTable.Clear();
            ipv6hostCacheTable.Clear();
        }

        /// <summary>
        /// IPv4 counterpart of RemoveAAAACache, with the same trimming and blank-name check.
        /// </summary>
        private void Remove(string host)
        {
            host = host.Trim();
            if (string.IsNullOrEmpty(host))
            {
                return;
            }
            hostCacheTable.TryRemove(host, out _);
        }

        private void MergeCacheEntries(DnsNameCacheEntry cacheEntry, DnsNameCacheEntry entry)
        {
            foreach (var addr in entry.Addresses)
            {
                if (cacheEntry.Addresses.Find(x => x.Equals(addr)) == null)
                {
                    cacheEntry.Addresses.Add(addr);
                }
            }
        }
    }
}
