/*
 * Tracks one finding across sightings: its state, first and last times, occurrence count and
 * acknowledgement, all changeable in place.
 */
using System;

namespace AlleVex.MonitorService;

public sealed class FindingState
{
    public string FindingId { get; set; } = "";
    public string CurrentState { get; set; } = "";
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    public int OccurrenceCount { get; set; }
    public bool Acknowledged { get; set; }
}
