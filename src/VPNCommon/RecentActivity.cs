using System.Collections.Generic;

namespace VPNCommon
{
    /// <summary>
    /// The recent connections shown to the user, oldest first. The list itself is the lock object
    /// of its writers.
    /// </summary>
    public class RecentActivity
    {
        public List<RecentActivityItem> RecentActivityList { get; } = new List<RecentActivityItem>();
    }

    /// <summary>
    /// Time is "HH:mm:ss", Tunnel the action taken and Destination the domain.
    /// </summary>
    public class RecentActivityItem
    {
        public string Time { get; set; }
        public string Application { get; set; }
        public string Tunnel { get; set; }
        public string Destination { get; set; }
    }
}
