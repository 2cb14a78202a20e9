/*
 * Holds the port ranges shared by destination types and answers port questions over them, leaving
 * address matching to subclasses through the abstract Contains and IsEquals. A destination matches
 * a port when any of its ranges contains it. PortRangeContains checks that every range of another
 * destination is contained, per PortRange.Contains, by at least one range here. The hash code and
 * ToString are built only from the port ranges, in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VPNCommon;

namespace TunnelClient
{
    /// <summary>
    /// Base class for configured destination  
    /// </summary>

    public abstract class AbstractDestination : IDestination
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();

        /// <summary>
        /// Starts empty, so a destination built with the parameterless constructor matches no port
        /// until ranges are added.
        /// </summary>
        private List<PortRange> portRanges = new List<PortRange>();

        public List<PortRange> PortRanges
        {
            get { return portRanges; }
            set { portRanges = value; }
        }

        public AbstractDestination()
        {
        }

        public AbstractDestination(PortRange portrange)
        {
            portRanges.Add(portrange);
        }

        /// <summary>
        /// Keeps the caller's list itself rather than a copy, so later changes to that list show up
        /// in this destination.
        /// </summary>
        public AbstractDestination(List<PortRange> portrangeList)
        {
            portRanges = portrangeList;
        }

        /// <summary>
        /// A single port becomes a range whose start and end are both that port, e.g. 443 becomes
        /// (443,443).
        /// </summary>
        public AbstractDestination(ushort port)
        {
            portRanges.Add(new PortRange(port,port));
        }

        /// <summary>
        /// Folds each range's hash in order as hash*31 + item, letting the multiplication wrap on
        /// overflow; for two ranges hashing to 1 and 2 the result is (0*31+1)*31+2 = 33, so the
        /// same ranges in another order usually hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0;
            unchecked // Overflow is fine, just wrap
            {
                foreach (var i in this.portRanges)
                {
                    hashCode = (hashCode * 31) + i.GetHashCode(); // 31 is the seed
                }
                return hashCode;
            }
        }

        /// <summary>
        /// Stops at the first range that contains the port; with no ranges it returns false.
        /// </summary>
        public bool IsPortInRange(int port)
        {
            bool ispresent=false;
            foreach (var i in this.portRanges)
            {
                if(i.Contains(port))
                {
                    ispresent = true;
                    break;
                }
            }
            return ispresent;
            
        }

        private bool Contains(PortRange prtRange)
        {
            return portRanges.Any(value => value.Contains(prtRange));
        }

        /// <summary>
        /// Returns true when the other destination has no ranges, because All over an empty list is
        /// true.
        /// </summary>
        public bool PortRangeContains(IDestination otherdest)
        {
            return otherdest.PortRanges.All(value => this.Contains(value));
        }

        public abstract bool Contains(IDestination otherdest);

        public abstract bool IsEquals(IDestination otherdest);
        

        /// <summary>
        /// Joins the ranges with commas and no spaces; an empty list gives an empty string.
        /// </summary>
        public override string ToString()
        {
            string portRangesString = string.Empty;
            foreach (var v in this.portRanges)
            {
                if (string.IsNullOrEmpty(portRangesString))
                {
                    portRangesString = v.ToString();
                }
                else
                {
                    portRangesString = portRangesString + "," + v.ToString();
                }
            }

            return portRangesString;
        }
    }
}
