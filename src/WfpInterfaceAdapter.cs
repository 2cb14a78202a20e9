/*
 * Wraps the native entry points of WFPInterface.dll, logging and passing the native result codes
 * back unchanged. InitializeWindowsFilteringPlatform, RegisterAppFilters and UnRegisterFilters
 * each call one import.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using VPNCommon;

namespace TunnelClient
{
    public static class WfpInterfaceAdapter
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();

        [DllImport("WFPInterface.dll", EntryPoint = "InitializeWFP")]
        private static extern uint InitializeWFP();

        [DllImport("WFPInterface.dll", EntryPoint = "RegisterAllFilters")]
        private static extern uint RegisterAllFilters([In] string[] whitelistedAppLocations,
            [In] uint appCount, [In] uint pid, [In] uint localip, [In] byte[] localIPv6Bytes, bool dnsOnlyMode);

        [DllImport("WFPInterface.dll", EntryPoint = "UnregisterAllFilter")]
        private static extern void UnregisterAllFilter();

        public static uint InitializeWindowsFilteringPlatform()
        {
            Log.DebugLog("Initializing WFP");
            var result = InitializeWFP();

            Log.DebugLog("WFP Initialize returns {0}", result);

            return result;
        }

        public static uint RegisterAppFilters(string[] apps, int appCount, bool dnsOnlyMode)
        {
            Log.DebugLog("RegisterAppFilters Process ID : {0}", (uint)Process.GetCurrentProcess().Id);

            var localIp = Util.GetLocalIPIntValue();
            var localIPv6Bytes = Util.GetLocalIPv6BytesValue();

            // Besides the caller's app list, the filters receive this process's id, the local IPv4
            // address as an integer and the local IPv6 bytes. appCount is passed as given, so it
            // has to match the array.
            return RegisterAllFilters(apps, (uint)appCount, (uint)Process.GetCurrentProcess().Id, localIp, localIPv6Bytes, dnsOnlyMode);
        }

        public static void UnRegisterFilters()
        {
            UnregisterAllFilter();
        }
    }
}
