/*
 * Describes one timeline for the My Timelines settings list: its owner's username, key, schema,
 * display name, last update time, current change id, version and device, plus flags for whether
 * delete and merge may be offered.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class TimelineViewModel
{
    public string Username { get; set; } = default!;
    public string TimelineKey { get; set; } = default!;
    public string SchemaName { get; set; } = default!;
    public string DisplayName { get; set; } = default!;
    public DateTime UpdatedUtcTime { get; set; }
    public int CurrentChangeId { get; set; }
    public string Version { get; set; } = default!;
    public string? DeviceDisplayName { get; set; }
    public bool CanDelete { get; set; }
    public bool CanMerge { get; set; }
}
