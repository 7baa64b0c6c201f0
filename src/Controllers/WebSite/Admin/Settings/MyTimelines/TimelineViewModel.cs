/*
 * Data for one timeline as shown to the user: its key, schema, display names, owner, version, last
 * update time and change id, plus two flags saying whether it can be deleted or merged.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class TimelineViewModel
    {
        public string Username { get; set; }
        public string TimelineKey { get; set; }
        public string SchemaName { get; set; }
        public string DisplayName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public int CurrentChangeId { get; set; }
        public string Version { get; set; }
        public string DeviceDisplayName { get; set; }
        public bool CanDelete { get; set; }
        public bool CanMerge { get; set; }
    }
}
