/*
 * Plain settable record describing an app by uid, friendly name, type and subject name.
 */
using System;

namespace TunnelClient
{
    public class AppInfo
    {
        public string Uid { get; set; }
        public string FriendlyName { get; set; }
        public string Type { get; set; }
        public string SubjectName { get; set; }
    }
}
