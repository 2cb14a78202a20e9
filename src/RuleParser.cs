/*
 * Turns destination strings into IP and domain destination objects with port ranges.
 * GetDestinationsObjectListFromConfig feeds each entry to GetDestinationObjects, which picks how
 * to split address from ports: a leading '[' takes the bracketed IPv6 path, a string without ':'
 * splits at '[' or has no ports, and otherwise a top-level ':' separates them.
 * ParseDomainIPPortStrings then tries the address as IPv4 or bracketed IPv6 with a prefix length,
 * and treats it as a domain when that fails. Ports go through GetPortRangeObjectListFromStrings
 * and GetPortRangeObject, and results are appended to the caller's two lists.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using VPNCommon;
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace TunnelClient
{
    public static class RuleParser
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();

        public static bool ValidateIPAddressString(string ipAddress)
        {
            bool ret = false;
            char dot = '.';
            string[] ipNums = ipAddress.Split(dot);
            if (4 == ipNums.Length)
            {
                short maxOctet = 255;
                foreach (string ipNum in ipNums)
                {
                    int octet = 0;
                    ipNum.Trim();
                    if (ipNum.Length > 3 || !int.TryParse(ipNum, out octet) || octet > maxOctet)
                    {
                        // Stops at the first bad part, which fails the whole address.
                        ret = false;
                        break;
                    }
                    ret = true;
                }
            }
            Log.DebugLog("ValidateIPAddressString {0} result {1}", ipAddress, ret);
            return ret;
        }

        /// <summary>
        /// Splits on "::" and joins the groups on each side. Fewer than eight groups is accepted
        /// only when "::" occurs exactly once. Each group must be hex, at most four characters, and
        /// at most 0xFFFF; the empty group a leading or trailing "::" leaves, as in "::1", passes.
        /// </summary>
        public static bool ValidateIPv6AddressString(string ipAddress)
        {
            bool ret = false;
            int substrLoc = ipAddress.IndexOf("::");

            string firstPart=string.Empty, secondPart = string.Empty;
            // With "::", the text on either side is split separately, so the groups it stands for
            // are not counted: "fe80::1" becomes ["fe80", "1"] and "::1" becomes ["", "1"].
            if (substrLoc > -1)
            {
                firstPart = ipAddress.Substring(0, substrLoc);
                secondPart = ipAddress.Substring(substrLoc + 2, ipAddress.Length - substrLoc - 2);
            }

            string[] ipNums;
            if (substrLoc > -1)
            {
                var first = firstPart.Split(':');
                var second = secondPart.Split(':');
                var groups = first.ToList();
                var secondGroups = second.ToList();
                groups.AddRange(secondGroups);
                ipNums = groups.ToArray();
            }
            else
            {
                ipNums = ipAddress.Split(':');
            }

            // "a::b::c" gives four groups but has a second "::", so it fails here, and "1:2:3"
            // with no "::" fails here too.
            if (8 > ipNums.Length)
            {
                int doubleColonIndex = ipAddress.IndexOf("::");
                // Searching from doubleColonIndex+1 also finds an overlapping ":::", which is treated as
                // a second "::".
                if (doubleColonIndex != -1 && ipAddress.IndexOf("::", doubleColonIndex+1) == -1)
                {
                    //Source 2002:0DC0:20B9:0002:0000::0000:0000/24
                    //this is normal pattern 
                }
                else
                {
                    Log.DebugLog("ValidateIPv6AddressString {0} result {1}", ipAddress, ret);
                    return ret;
                }
            }

            int maxGroupValue = 65535;
            foreach (string ipNum in ipNums)
            {
                long groupValue = 0;
                ipNum.Trim();
                // HexNumber parsing with a four-character cap bounds each group: "ffff" gives
                // 65535 and passes, "10000" fails on length, and "zz" fails the parse.
                if (ipNum.Length > 4 || (ipNum.Length > 0 && !long.TryParse(ipNum, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out groupValue)) || groupValue > maxGroupValue)
                {
                    ret = false;
                    break;
                }
                ret = true;
            }
            Log.DebugLog("ValidateIPv6AddressString {0} result {1}", ipAddress, ret);
            return ret;
        }

        /// <summary>
        /// Handles only sources that begin with '['. It cuts the address through the first ']' and
        /// takes the ports from a second '[' list, from after a ':' that follows the ']', or none
        /// at all, then hands both to ParseDomainIPPortStrings. The result only reports that the
        /// bracketed form was taken, not that a destination was added.
        /// </summary>
        public static bool GetIPv6DestinationObjects(string source, List<IDestination> outIpList, List<IDestination> outDomainList)
        {
            bool ret = false;

            int openBracket = -1;

            openBracket = source.IndexOf('[');
            if (openBracket == 0)
            {
                Log.DebugLog("IP format is of IPv6 Address");
                // "[fe80::1/64][80,443]" gives address "[fe80::1/64]" and ports "[80,443]", with
                // the brackets kept for the port parser.
                int portListStart = source.IndexOf('[', openBracket + 1);
                if (portListStart > -1)
                {
                    int closeBracket = source.IndexOf(']');
                    string address = source.Substring(openBracket, closeBracket + 1);
                    string portList = source.Substring(portListStart, source.Length - portListStart);
                    ParseDomainIPPortStrings(address, portList, outIpList, outDomainList);
                    ret = true;
                }
                else
                {
                    int closeBracket = source.IndexOf(']');
                    // Searching after the ']' skips the colons inside the address: "[fe80::1]:443"
                    // gives "[fe80::1]" and "443", and "[fe80::1]" alone gets an empty port list.
                    int portColon = source.IndexOf(':', closeBracket + 1);
                    if (portColon > -1)
                    {
                        string address = source.Substring(openBracket, closeBracket + 1);
                        string portList = source.Substring(portColon + 1, source.Length - portColon - 1);
                        ParseDomainIPPortStrings(address, portList, outIpList, outDomainList);

                        ret = true;
                    }
                    else
                    {
                        ParseDomainIPPortStrings(source, string.Empty, outIpList, outDomainList);
                        ret = true;
                    }
                }
            }
            else
            {
                Log.DebugLog("IP format is not IPv6 Address");
            }
            return ret;
        }

        /// <summary>
        /// Splits source into address and ports and feeds each piece to ParseDomainIPPortStrings,
        /// which appends to outIpList or outDomainList. Only the colon scan sets ret, so the
        /// bracketed IPv6 and colon-free paths return false even after adding destinations; an
        /// exception thrown here is logged, not rethrown.
        /// </summary>
        public static bool GetDestinationObjects(string source, List<IDestination> outIpList, List<IDestination> outDomainList)
        {
            int bracketCount = 0;
            int currentPtr = 0;
            int lastPartPtr = 0;
            bool ret = false;
            try
            {
                if (GetIPv6DestinationObjects(source, outIpList, outDomainList))
                {
                    Log.DebugLog("IPv6 Destination objects creation successful");
                }
                else if(-1 == source.IndexOf(':'))
                {
                    // Without a colon, a '[' starts the port list: "example.com[80,443]" splits
                    // into "example.com" and "[80,443]".
                    int bracket = source.IndexOf('[');
                    if (bracket > -1)
                    {
                        string[] parts = source.Split('[');
                        ParseDomainIPPortStrings(parts[0], "[" + parts[1], outIpList, outDomainList);
                    }
                    else
                    {
                        ParseDomainIPPortStrings(source, string.Empty, outIpList, outDomainList);
                    }
                }
                else do
                    {
                        switch (source[currentPtr])
                        {
                            case ':':
                                if (0 == bracketCount && currentPtr > -1 && currentPtr <= source.Length)
                                {
                                    string destination = source.Substring(lastPartPtr, currentPtr - lastPartPtr);
                                    string port = source.Substring(currentPtr + 1, source.Length - currentPtr - 1);
                                    ParseDomainIPPortStrings(destination, port, outIpList, outDomainList);
                                    ret = true;
                                    lastPartPtr = currentPtr + 1;
                                }
                                break;
                            case '[':
                                ++bracketCount;
                                break;
                            case ']':
                                --bracketCount;
                                break;
                            default:
                                break;
                        }
                        ++currentPtr;
                    }
                    while (currentPtr < source.Length);
            }
            catch (Exception exc)
            {
                Log.LogException(exc, "GetDestinationObjects");
            }
            return ret;
        }

        /// <summary>
        /// Tries deststring as an IP address first and falls back to a domain for anything that
        /// does not parse as one. An IP with no usable ports gets one default PortRange added to
        /// its ranges. A domain gets a default PortRange only for a blank list, and PortRange(0, 0)
        /// with a warning for a non-blank invalid one.
        /// </summary>
        public static void ParseDomainIPPortStrings(string deststring, string portlist, List<IDestination> outIpList, List<IDestination> outDomainList)
        {
            // An empty deststring makes the first-character check in GetIPDestObjectFromIPStrings
            // throw; the catch here logs it and nothing is added to either list.
            try
            {
                IDestination ipdest;
                if ((GetIPDestObjectFromIPStrings(deststring, out ipdest)))
                {
                    List<PortRange> portrangelist;
                    if (GetPortRangeObjectListFromStrings(portlist, out portrangelist))
                    {
                        // The parsed list replaces the PortRanges list rather than adding to it.
                        ipdest.PortRanges = portrangelist;
                        outIpList.Add(ipdest);
                    }
                    else
                    {
                        ipdest.PortRanges.Add(new PortRange());
                        outIpList.Add(ipdest);
                    }
                }
                else
                {
                    List<PortRange> portrangelist;
                    if (GetPortRangeObjectListFromStrings(portlist, out portrangelist))
                    {
                        outDomainList.Add(new DomainDestination(deststring, portrangelist));
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(portlist))
                        {
                            outDomainList.Add(new DomainDestination(deststring, new PortRange()));
                        }
                        else
                        {
                            Log.WarnLog("Port range or port specified {1} for the domain {0} is invalid, setting the port to 0", deststring, portlist);
                            outDomainList.Add(new DomainDestination(deststring, new PortRange(0, 0)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ParseDomainIPPortStrings");
            }
        }

        /// <summary>
        /// Expects the bracketed form with any prefix inside the brackets, as in "[fe80::1/64]".
        /// The prefix is the text between '/' and the last character, rounded up to a multiple of
        /// 4. A prefix that is missing, unparsable, 0 or above 128 becomes 128: "/62" becomes 64,
        /// and "/130" rounds to 132 and then becomes 128. Without '/', the address between the
        /// brackets gets 128.
        /// </summary>
        public static bool GetIPv6DestObjectFromIPStrings(string strIPString, out IDestination ipdest)
        {
            bool isSuccess = false;
            strIPString.Trim();
            string subnetMask = string.Empty;
            string str = strIPString;
            System.Int32 subnetMaskLength = 0;

            ipdest = null;

            int substrLoc = str.IndexOf("/");
            if (substrLoc > -1)
            {
                subnetMask = str.Substring(substrLoc + 1, str.Length - substrLoc - 2);
                subnetMask.Trim();
                if (!string.IsNullOrEmpty(subnetMask) && int.TryParse(subnetMask, out subnetMaskLength))
                {
                    Log.DebugLog("Prefix Length {0}", subnetMaskLength);
                }
                if ((subnetMaskLength % 4) != 0)
                {
                    //Subnet length is not a multiple of 4 then round it up to the next multiple of 4
                    Log.DebugLog("Invalid IPv6 prefix");
                    while (((subnetMaskLength % 4) != 0))
                    {
                        subnetMaskLength++;
                    }
                    Log.DebugLog("Prefix Length after correction {0}", subnetMaskLength);
                }
                if (subnetMaskLength == 0 || subnetMaskLength > 128)
                {
                    subnetMaskLength = 128;
                }

                var parsedIPaddrstr = str.Substring(1, substrLoc - 1);
                IPAddress parsedIPaddr;
                if (ValidateIPv6AddressString(parsedIPaddrstr) && IPAddress.TryParse(parsedIPaddrstr, out parsedIPaddr))
                {
                    ipdest = new IPDestination(parsedIPaddr, subnetMaskLength);
                    isSuccess = true;
                }
                else
                {
                    Log.DebugLog("invalid ip address string {0}", parsedIPaddrstr);
                }
            }
            else
            {
                subnetMaskLength = 128;
                int firstBracket = str.IndexOf("[");
                int lastBracket = str.IndexOf("]");
                // With neither bracket present the method returns false and ipdest stays null.
                if (firstBracket < 0 && lastBracket < 0)
                {
                    return isSuccess;
                }
                str = str.Substring(firstBracket + 1, lastBracket - firstBracket - 1);
                IPAddress ipaddr;
                if (ValidateIPv6AddressString(str) && IPAddress.TryParse(str, out ipaddr))
                {
                    ipdest = new IPDestination(ipaddr, subnetMaskLength);
                    isSuccess = true;
                }
                else
                {
                    Log.DebugLog("invalid ip address string {0}", str);
                }
            }
            return isSuccess;
        }

        public static bool GetIPDestObjectFromIPStrings(string strIPString, out IDestination ipdest)
        {
            bool isSuccess = false;
            strIPString.Trim();
            string subnetMask = string.Empty;
            string str = strIPString;
            System.Int32 subnetMaskLength = 0;

            ipdest = null;

            
            if (str[0].CompareTo('[') != 0)
            {
                int substrLoc = str.IndexOf("/");
                if (substrLoc > -1)
                {
                    subnetMask = str.Substring(substrLoc + 1, str.Length - substrLoc - 1);
                    subnetMask.Trim();
                    if (!string.IsNullOrEmpty(subnetMask) && int.TryParse(subnetMask, out subnetMaskLength))
                    {
                        Log.DebugLog("Prefix Length {0}", subnetMaskLength);
                    }
                    if (subnetMaskLength == 0 || subnetMaskLength > 32)
                    {
                        subnetMaskLength = 32;
                    }
                    var parsedIPaddrstr = str.Substring(0, substrLoc);
                    IPAddress parsedIPaddr;
                    // ValidateIPAddressString insists on four dotted parts because
                    // IPAddress.TryParse alone also accepts shorter forms such as "10.1", which
                    // would otherwise become an IP destination.
                    if (ValidateIPAddressString(parsedIPaddrstr) && IPAddress.TryParse(parsedIPaddrstr, out parsedIPaddr))
                    {
                        ipdest = new IPDestination(parsedIPaddr, subnetMaskLength);
                        isSuccess = true;
                        Log.DebugLog("IP is IPv4 Address");
                    }
                    else
                    {
                        Log.DebugLog("invalid ip address string {0}", parsedIPaddrstr);
                    }
                }
                else
                {
                    subnetMaskLength = 32;
                    IPAddress ipaddr;
                    if (ValidateIPAddressString(str) && IPAddress.TryParse(str, out ipaddr))
                    {
                        ipdest = new IPDestination(ipaddr, subnetMaskLength);
                        isSuccess = true;
                        Log.DebugLog("IP is IPv4 Address");
                    }
                    else
                    {
                        Log.DebugLog("invalid ip address string {0}", str);
                    }
                }
            }
            else
            {
                //Get IPv6 Destination Object
                Log.DebugLog("IP is IPv6 Address");
                if (GetIPv6DestObjectFromIPStrings(strIPString, out ipdest))
                {
                    isSuccess = true;
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Reads one port or range, or a bracketed comma-separated list of them, into
        /// portRangeList; null or empty input returns false with a null list. Within a list, bad
        /// items are logged and skipped, and success needs at least one good item: "[80, abc,
        /// 1000-2000]" yields 80-80 and 1000-2000 and returns true, while "[]" yields an empty list
        /// and false.
        /// </summary>
        public static bool GetPortRangeObjectListFromStrings(string strPortString, out List<PortRange> portRangeList)
        {
            bool isSuccess = false;
            if (string.IsNullOrEmpty(strPortString))
            {
                portRangeList = null;
                return isSuccess;
            }
            strPortString.Trim();
            string str = strPortString;

            portRangeList = new List<PortRange>();

            if (str[0].CompareTo('[') == 0 && str[str.Length - 1].CompareTo(']') == 0)
            {
                Log.DebugLog("Port string contains [");
                var portranges = str.Trim().Substring(1, str.Length - 2).Split(',');
                foreach (var port in portranges)
                {
                    var portrange = port.Trim();
                    if (portrange.Trim().IndexOf('-') > -1)
                    {
                        PortRange p;
                        if (GetPortRangeObject(portrange, out p))
                        {
                            portRangeList.Add(p);
                            isSuccess = true;
                        }
                    }
                    else
                    {
                        int singlePort = 0;
                        if (int.TryParse(portrange, out singlePort) && singlePort >= 0 && singlePort <= ushort.MaxValue)
                        {
                            // A single port is stored as a range with equal bounds, so 443 becomes
                            // 443-443.
                            var p = new PortRange((ushort)singlePort, (ushort)singlePort);
                            portRangeList.Add(p);
                            isSuccess = true;
                        }
                        else
                        {
                            Log.DebugLog("Invalid Port specified.");
                        }
                    }
                }
            }
            else
            {
                Log.DebugLog("Single Port/Range without Bracket");
                if (str.Trim().IndexOf('-') > -1)
                {
                    PortRange p;
                    if (GetPortRangeObject(str, out p))
                    {
                        portRangeList.Add(p);
                        isSuccess = true;
                    }
                }
                else
                {
                    int port = 0;
                    if (int.TryParse(str, out port) && port >= 0 && port <= ushort.MaxValue)
                    {
                        var p = new PortRange((ushort)port, (ushort)port);
                        portRangeList.Add(p);
                        isSuccess = true;
                    }
                    else
                    {
                        Log.DebugLog("Invalid Port specified.");
                    }
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Needs exactly one '-' between two integers, with min &gt;= 0, max &lt;= 65535 and max
        /// strictly greater than min: "1000-2000" passes, while "80-80", "2000-1000" and "1-2-3"
        /// fail. Exceptions are caught and logged at debug level, leaving portrange null and the
        /// result false.
        /// </summary>
        public static bool GetPortRangeObject(string portrangestr, out PortRange portrange)
        {
            bool isSuccess = false;
            portrange = null;
            try
            {
                portrangestr.Trim();
                var bounds = portrangestr.Split('-');
                if (2 == bounds.Length)
                {
                    int minport = 0;
                    int maxport = 0;
                    if (int.TryParse(bounds[0], out minport) && int.TryParse(bounds[1], out maxport) && maxport > minport && minport >= 0 && maxport <= ushort.MaxValue)
                    {
                        portrange = new PortRange((ushort)minport, (ushort)maxport);
                        isSuccess = true;
                    }
                    else
                    {
                        Log.DebugLog("Invalid Port Range specified.");
                    }
                }
                else
                {
                    Log.DebugLog("Invalid Port Range specified.");
                }
            }
            catch (Exception exc)
            {
                Log.DebugLog("Exception while parsing:{0} exception:{1}", portrangestr, exc.Message);
            }
            return isSuccess;
        }

        /// <summary>
        /// Each entry gets its own try, so an exception from one is logged with that entry and the
        /// rest are still parsed; results accumulate in the caller's lists.
        /// </summary>
        public static void GetDestinationsObjectListFromConfig(List<string> strDestList, List<IDestination> ipDestList, List<IDestination> domainDestList)
        {
            foreach (var dest in strDestList)
            {
                try
                {
                    dest.Trim();
                    Log.DebugLog("destination string config {0}", dest.Trim());
                    GetDestinationObjects(dest, ipDestList, domainDestList);
                }
                catch (Exception e)
                {
                    Log.LogException(e, "GetDestinationsObjectListFromConfig");
                    Log.ErrorLog("GetDestinationsObjectListFromConfig failed to parse {0}", dest);
                }
            }
        }

        /// <summary>
        /// The pattern is not anchored, so it matches a run of dots followed by two to six letters
        /// anywhere in the input, as long as the first dot of the match does not follow '-'.
        /// "example.com" and "a.bc.1" both match; "a-.com" and "localhost" do not.
        /// </summary>
        public static bool IsLastCharDomainPattern(string input)
        {
            string pattern = @"(?<!-)\.+[A-Za-z]{2,6}";
            return Regex.IsMatch(input, pattern);
        }

    }
}
