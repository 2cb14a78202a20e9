using System;

namespace VPNCommon.OsVersion
{
    /// <summary>
    /// The version of the running operating system.
    /// </summary>
    public static class OSVersion
    {
        public static VersionInfo GetOSVersion()
        {
            return new VersionInfo { Version = Environment.OSVersion.Version };
        }
    }

    public class VersionInfo
    {
        public Version Version { get; set; }
    }
}
