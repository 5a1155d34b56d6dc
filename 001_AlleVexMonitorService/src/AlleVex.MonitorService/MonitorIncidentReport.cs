/*
 * Holds one finished incident report whose properties can be set only while it is built. It
 * carries identity, confidence, classification, summary and three scores, plus the telemetry,
 * cause, event-log and crash snapshots behind them.
 */
using AlleVex.Core.Models;
using System;
using System.Collections.Generic;

namespace AlleVex.MonitorService;

public sealed class MonitorIncidentReport
{
    public DateTime CreatedAt { get; init; }
    public string IncidentId { get; init; } = "";
    public int Confidence { get; init; }
    public string PrimaryClassification { get; init; } = "";
    public string Summary { get; init; } = "";
    public int HealthScore { get; init; }
    public int StabilityScore { get; init; }
    public int SecurityScore { get; init; }
    /// <summary>
    /// The lists and the crash snapshot start as empty instances, so they are null only when an
    /// initializer sets them to null.
    /// </summary>
    public List<MonitoringTelemetrySnapshot> LatestSamples { get; init; } =
        new();
    public List<CauseAssessmentSnapshot> CauseAssessments { get; init; } =
        new();
    public List<EventLogSnapshot> WindowsEvents { get; init; } =
        new();
    public CrashInvestigationSnapshot CrashInvestigation { get; init; } =
        new();
}
