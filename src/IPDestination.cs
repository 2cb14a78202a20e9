namespace TunnelClient
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// This class represents IP based destinations
    /// </summary>
    public class IPDestination : AbstractDestination
    {
        private IPAddress destinationaddr;

        private int prefix;

        /// <summary>
        /// Gets/sets ip address of the destination
        /// </summary>
        public IPAddress DestinationAddr
        {
            get
            {
                return this.destinationaddr;
            }
        }

        /// <summary>
        /// Gets/sets prefix of the destination
        /// </summary>
        public int Prefix
        {
            get
            {
                return this.prefix;
            }
        }

        /// <summary>
        /// Intializes an instance of IPDestination class
        /// </summary>
        /// <param name="ipAddress">ipAddress of the destination</param>
        /// <param name="prefix">prefix of the destination</param>
        public IPDestination(IPAddress ipAddress, int prefix)
        {
            this.destinationaddr = ipAddress;
            this.prefix = prefix;
        }

        /// <summary>
        /// Intializes an instance of IPDestination class
        /// </summary>
        /// <param name="ipAddress">ipAddress of the destination</param>
        /// <param name="prefix">prefix of the destination</param>
        /// <param name="range">range of ports to be applied</param>
        public IPDestination(IPAddress ipAddress, int prefix, PortRange range) :
            base(range)
        {
            this.destinationaddr = ipAddress;
            this.prefix = prefix;
        }

        /// <summary>
        /// Intializes an instance of IPDestination class
        /// </summary>
        /// <param name="ipAddress">ipAddress of the destination</param>
        /// <param name="prefix">prefix of the destination</param>
        /// <param name="portRangeList">list of port ranges to be applied</param>
        public IPDestination(IPAddress ipAddress, int prefix, 
            List<PortRange> portRangeList) : base(portRangeList)
        {
            this.destinationaddr = ipAddress;
            this.prefix = prefix;
        }

        /// <summary>
        /// Intializes an instance of IPDestination class
        /// </summary>
        /// <param name="ipstring">ipstring</param>
        /// <param name="port">port</param>
        public IPDestination(string ipstring, ushort port) : base(port)
        {
            // An unparsable string falls back to the unspecified address: "[::]" if the string
            // starts with '[', otherwise 0.0.0.0.
            if(!IPAddress.TryParse(ipstring, out this.destinationaddr))
            {
                if (ipstring.IndexOf('[') == 0)
                {
                    ipstring = "[::]";
                }
                else
                {
                    ipstring = "0.0.0.0";
                }
                IPAddress.TryParse(ipstring, out this.destinationaddr);
            }

            // The prefix comes from the string after the fallback, so a host address gets /128 for
            // IPv6 or /32 for IPv4. A bracketed string that does not parse gets 32.
            if(this.IsIPv6Address(ipstring))
            {
                this.prefix = 128;
            }
            else
            {
                this.prefix = 32;
            }
        }

        /// <summary>
        /// checks if given destination is contained in this destination
        /// </summary>
        /// <param name="otherdest">otherdest</param>
        /// <returns>true if otherdest is contained in this, else false</returns>
        public override bool Contains(IDestination otherdest)
        {
            // Only the other destination's first port range is checked, and only its low port. The
            // other destination must have at least one range and must be an IPDestination, with a
            // prefix no shorter than this one.
            return this.Prefix <= ((IPDestination)otherdest).Prefix &&
                        this.IsSameNetwork((IPDestination)otherdest) &&
                        this.IsPortInRange(otherdest.PortRanges[0].LowPort);
        }

        /// <summary>
        /// checks if ipdest is equal to this destination
        /// </summary>
        /// <param name="ipdest">destination to compare with</param>
        /// <returns>true is equal, else false</returns>
        public override bool IsEquals(IDestination ipdest)
        {
            if(this.Prefix != ((IPDestination)ipdest).Prefix || !this.IsSameNetwork((IPDestination)ipdest))
            {
                return false;
            }

            // Port ranges are compared as sets both ways, so order does not matter but the counts
            // must match.
            if(this.PortRanges.Count != ipdest.PortRanges.Count)
            {
                return false;
            }

            //Added Range.Any() to avoid redundant loops
            foreach(PortRange pr in ipdest.PortRanges)
            {
                if((this.PortRanges.Any(x => x == pr)) == false)
                {
                    return false;
                }
            }

            //Added Range.Any() to avoid redundant loops
            foreach(PortRange pr in this.PortRanges)
            {
                if((ipdest.PortRanges.Any(x => x == pr)) == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Indicates if both are same networks
        /// </summary>
        /// <param name="addr1">addr1</param>
        /// <param name="addr2">addr2</param>
        /// <param name="addressLen1">addressLen1</param>
        /// <param name="addressLen2">addressLen2</param>
        /// <returns>true if both are same networks,else false</returns>
        private bool IsSameNetwork(byte[] addr1, byte[] addr2, int addressLen1, int addressLen2)
        {
            bool isNetwork = false;
            int highLen = 0;
            int shortLen = 0;

            if(addressLen1 > addressLen2)
            {
                shortLen = addressLen2;
                highLen = addressLen1;
            }
            else
            {
                shortLen = addressLen1;
                highLen = addressLen2;
            }

            // shortPrefix is the count of whole bytes in the shorter prefix. suffixByte masks the
            // leading bits of the partial byte after them. For example, prefixes 20 and 24 give 2
            // whole bytes and a mask of 0xF0 on byte 2.
            int shortPrefix = Math.Min(highLen, shortLen / 8);
            byte suffixByte = (byte)((highLen > shortPrefix) ?
                (0xFFu << (8 - (shortLen % 8))) : 0x00);
            int index = Math.Min(highLen, shortPrefix);

            if(!this.IsBytesEqual(addr1, addr2, shortPrefix))
            {
                return isNetwork;
            }

            // A prefix that is a multiple of 8 gives a zero mask, so only the whole bytes are
            // compared.
            if(suffixByte != 0)
            {
                isNetwork = (addr1[index] & suffixByte) == (addr2[index] & suffixByte);
                return isNetwork;
            }

            return true;
        }

        /// <summary>
        /// SameIpWithPrefix
        /// </summary>
        /// <param name="otherdest">IPDestination Class Object</param>
        /// <returns>returns true when is same network else returns false</returns>
        private bool IsSameNetwork(IPDestination otherdest)
        {
            if(otherdest.DestinationAddr.AddressFamily != this.DestinationAddr.AddressFamily)
            {
                return false;
            }

            return this.IsSameNetwork(this.DestinationAddr.GetAddressBytes(), otherdest.DestinationAddr.GetAddressBytes(),
                this.Prefix, otherdest.Prefix);
        }

        private bool IsBytesEqual(byte[]addr1, byte[] addr2, int n)
        {
            bool isbytequal = false;
            if(addr1.Length < 0 || addr1.Length < n)
            {
                return isbytequal;
            }

            if(addr2.Length < 0 || addr2.Length < n)
            {
                return isbytequal;
            }

            // The first differing byte makes the result false, and n = 0 returns true.
            isbytequal = true;
            for(int i = 0; i < n; i++)
            {
                if(addr1[i] != addr2[i])
                {
                    isbytequal = false;
                    break;
                }
                else
                {
                    isbytequal = true;
                }
            }

            return isbytequal;
        }

        /// <summary>
        /// gets the hash code
        /// </summary>
        /// <returns>hashcode</returns>
        public override int GetHashCode()
        {
            // This hash comes from address, prefix and the base, but equality goes through
            // IsEquals, so the two must be kept consistent by hand.
            return DestinationAddr.GetHashCode() + prefix.GetHashCode() + base.GetHashCode();
        }

        private bool IsIPv6Address(string ipstring)
        {
            IPAddress ip;
            if(IPAddress.TryParse(ipstring, out ip) &&
                ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets destination ip, port ranges and in string format
        /// </summary>
        /// <returns>destination string</returns>
        public override string ToString()
        {
            return destinationaddr.ToString() + "/" + prefix.ToString() + ":"+ base.ToString();
        }
    }
}
