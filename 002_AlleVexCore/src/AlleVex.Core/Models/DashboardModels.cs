/*
 * Declares plain data carriers with init-only properties and no behaviour, so each object is fixed
 * once its initializer finishes. String properties default to empty text and list or dictionary
 * properties default to new empty collections, so readers need no null checks unless a caller
 * explicitly assigns null. Some types nest others: CrashInvestigationSnapshot gathers incidents,
 * cause assessments, reliability events and dump files, and DiagnosticInsightsSnapshot gathers
 * trend, startup, network and spike data. Only nullable dates and a few nullable numbers mark
 * values as unknown, and scores in DiagnosticScoresSnapshot start from 100 rather than 0.
 */
using System;
using System.Collections.Generic;

namespace AlleVex.Core.Models;

/// <summary>
/// Every text field defaults to empty, so a missing value reads as "" rather than null.
/// DumpFileExists is set separately from DumpPath, so a path can be recorded for a file that is
/// absent.
/// </summary>
public sealed class BsodDumpSnapshot
{
    public string Source { get; init; } = "";
    public string DumpPath { get; init; } = "";
    /// <summary>
    /// Null means no creation time was set, unlike CrashIncidentSnapshot, whose non-nullable time
    /// falls back to DateTime.MinValue.
    /// </summary>
    public DateTime? TimeCreated { get; init; }
    public bool DumpFileExists { get; init; }
    public string BugCheckCode { get; init; } = "";
    public string BugCheckName { get; init; } = "";
    public string BugCheckParameters { get; init; } = "";
    public string ProbableCategory { get; init; } = "";
    public string ProbableCause { get; init; } = "";
    public string RecommendedAction { get; init; } = "";
    public string DebuggerToolPath { get; init; } = "";
    public string DebuggerFailureReason { get; init; } = "";
    /// <summary>
    /// This flag is independent of the debugger text fields around it. Nothing here clears or fills
    /// those fields according to its value.
    /// </summary>
    public bool WasAnalyzedWithDebugger { get; init; }
    public string ProbablyCausedBy { get; init; } = "";
    public string ModuleName { get; init; } = "";
    public string ImageName { get; init; } = "";
    public string FailureBucketId { get; init; } = "";
    public string ProcessName { get; init; } = "";
    public string StackSummary { get; init; } = "";
    public string RawMessage { get; init; } = "";
    public string DebuggerOutputSummary { get; init; } = "";
}

public sealed class CauseAssessmentSnapshot
{
    public string Cause { get; init; } = "";
    public int Confidence { get; init; }
    /// <summary>
    /// Supporting and opposing evidence are kept in separate lists, so one assessment can hold
    /// both. Confidence is a bare int, and this type enforces no range on it.
    /// </summary>
    public List<string> SupportingEvidence { get; init; } = new();
    public List<string> EvidenceAgainst { get; init; } = new();
    public string Conclusion { get; init; } = "";
}

public sealed class CrashIncidentSnapshot
{
    /// <summary>
    /// This is not nullable, so an incident built without a time reports DateTime.MinValue.
    /// </summary>
    public DateTime TimeCreated { get; init; }
    public CrashIncidentType IncidentType { get; init; }
    public int Confidence { get; init; }
    public string Summary { get; init; } = "";
    public List<CrashTimelineEvent> Timeline { get; init; } = new();
    /// <summary>
    /// Observed, Correlated and Inferred hold evidence split three ways, and Timeline holds events
    /// in its own list. Nothing here keeps any of them ordered or free of duplicates.
    /// </summary>
    public List<EvidenceRecord> Observed { get; init; } = new();
    public List<EvidenceRecord> Correlated { get; init; } = new();
    public List<EvidenceRecord> Inferred { get; init; } = new();
}

public sealed class ReliabilityEventSnapshot
{
    public DateTime? TimeCreated { get; init; }
    public string SourceName { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string EventIdentifier { get; init; } = "";
    public string Summary { get; init; } = "";
}

public sealed class DumpFileSnapshot
{
    public string Path { get; init; } = "";
    public long SizeBytes { get; init; }
    public DateTime? ModifiedAt { get; init; }
    public string DumpKind { get; init; } = "";
    public string CorrelationStatus { get; init; } = "";
}

public sealed class CrashInvestigationSnapshot
{
    /// <summary>
    /// The engine name defaults to fixed text when the initializer does not set it.
    /// </summary>
    public string EngineName { get; init; } = "Crash analysis";
    /// <summary>
    /// This may be null, and nothing here requires it to be one of the entries in Incidents; the
    /// two are assigned independently.
    /// </summary>
    public CrashIncidentSnapshot? PrimaryIncident { get; init; }
    public List<CrashIncidentSnapshot> Incidents { get; init; } = new();
    public List<CauseAssessmentSnapshot> CauseAssessments { get; init; } = new();
    public List<ReliabilityEventSnapshot> ReliabilityEvents { get; init; } = new();
    public List<DumpFileSnapshot> DumpFiles { get; init; } = new();
    public List<string> ObservedFacts { get; init; } = new();
    public List<string> CorrelatedFacts { get; init; } = new();
    public List<string> InferredConclusions { get; init; } = new();
    public List<string> RecommendedNextSteps { get; init; } = new();
    public List<string> UnableToVerify { get; init; } = new();
}

public sealed class DiagnosticInsightsSnapshot
{
    /// <summary>
    /// Trend and NetworkSafety are created with their own defaults, so an empty insights object
    /// still reports the "no baseline" summary and the "Unknown" proxy text.
    /// </summary>
    public HealthTrendSnapshot Trend { get; init; } = new();
    public List<InsightTimelineItemSnapshot> Timeline { get; init; } = new();
    public List<ActionPlanItemSnapshot> ActionPlan { get; init; } = new();
    public List<StartupImpactSnapshot> StartupImpact { get; init; } = new();
    public NetworkSafetySnapshot NetworkSafety { get; init; } = new();
    public List<ResourceSpikeSnapshot> ResourceSpikes { get; init; } = new();
    public List<DiagnosticInsightCardSnapshot> DashboardCards { get; init; } = new();
}

public sealed class HealthTrendSnapshot
{
    /// <summary>
    /// A first scan can leave the nullable previous values null while CurrentScore defaults to 0.
    /// ScoreDelta is stored rather than computed, so nothing here ties it to CurrentScore minus
    /// PreviousScore. For example, 80 and 72 give 8 only if the caller sets 8.
    /// </summary>
    public bool HasPreviousScan { get; init; }
    public DateTime? PreviousScanAt { get; init; }
    public int CurrentScore { get; init; }
    public int? PreviousScore { get; init; }
    public int? ScoreDelta { get; init; }
    public int NewCriticalIssues { get; init; }
    public int NewWarningIssues { get; init; }
    public int ResolvedIssues { get; init; }
    public string Summary { get; init; } = "No previous scan baseline yet.";
}

public sealed class StartupImpactSnapshot
{
    public string Name { get; init; } = "";
    public string Source { get; init; } = "";
    public string Category { get; init; } = "";
    public string Impact { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>
    /// CanDisable and IsProtected are separate flags, and this type does not stop both being true.
    /// ActionLabel defaults to "Disable" even when no action target is set.
    /// </summary>
    public bool CanDisable { get; init; }
    public bool IsProtected { get; init; }
    public string Command { get; init; } = "";
    public string ActionKind { get; init; } = "";
    public string ActionTarget { get; init; } = "";
    public string ActionLabel { get; init; } = "Disable";
    public string ActionHint { get; init; } = "";
}

public sealed class NetworkSafetySnapshot
{
    public int SuspiciousConnectionCount { get; init; }
    public int ListeningPortCount { get; init; }
    public List<string> DnsServers { get; init; } = new();
    /// <summary>
    /// The proxy summary starts as "Unknown" rather than empty, so an unset value can be told apart
    /// from an empty one.
    /// </summary>
    public string ProxySummary { get; init; } = "Unknown";
    public int SuspiciousHostsEntries { get; init; }
    public List<string> Notes { get; init; } = new();
}

public sealed class DiagnosticScoresSnapshot
{
    /// <summary>
    /// Each category score starts at 100 unless the initializer lowers it. SelfTestDetection alone
    /// starts at 0.
    /// </summary>
    public int OverallHealth { get; init; } = 100;
    public int Stability { get; init; } = 100;
    public int Hardware { get; init; } = 100;
    public int Security { get; init; } = 100;
    public int Storage { get; init; } = 100;
    public int Drivers { get; init; } = 100;
    public int WindowsIntegrity { get; init; } = 100;
    public int SelfTestDetection { get; init; }
    public List<string> ScoreNotes { get; init; } = new();
}

public sealed class EventLogSnapshot
{
    public string LogName { get; init; } = "";
    public string ProviderName { get; init; } = "";
    public int EventId { get; init; }
    public string Level { get; init; } = "";
    /// <summary>
    /// The time is required and non-nullable, while EventRecordId is nullable, so a record can
    /// carry a time but no record id.
    /// </summary>
    public DateTime TimeCreated { get; init; }
    public string Message { get; init; } = "";
    public string AffectedAppName { get; init; } = "";
    public bool IsStabilityRisk { get; init; }
    public string RiskReason { get; init; } = "";
    public long? EventRecordId { get; init; }
    public Dictionary<string, string> EventData { get; init; } = new();
    public string RawXml { get; init; } = "";
    /// <summary>
    /// A non-empty CollectionError can sit alongside the other fields still holding their defaults.
    /// </summary>
    public string CollectionError { get; init; } = "";
}

public sealed class FileThreatSnapshot
{
    public string FilePath { get; init; } = "";
    public string FileName { get; init; } = "";
    public string DirectoryPath { get; init; } = "";
    public string Extension { get; init; } = "";
    /// <summary>
    /// Risk level and suspicion confidence are free text, not enums, so any grouping by them
    /// depends on the exact strings written.
    /// </summary>
    public string RiskLevel { get; init; } = "";
    public string PotentialImpact { get; init; } = "";
    public string SuspicionConfidence { get; init; } = "";
    public long SizeBytes { get; init; }
    public DateTime? CreatedAt { get; init; }
    public DateTime? ModifiedAt { get; init; }
    public bool ExecutionObserved { get; init; }
    public bool PersistenceDetected { get; init; }
    public bool NetworkActivityDetected { get; init; }
    public string Publisher { get; init; } = "";
    public string CompanyName { get; init; } = "";
    public string ProductName { get; init; } = "";
    public bool IsSuspicious { get; init; }
    public string Reason { get; init; } = "";
    public string Recommendation { get; init; } = "";
}

public sealed class HardwareDiagnosticsSnapshot
{
    /// <summary>
    /// The five confidence values are ints that default to 0, with no range enforced here. Each
    /// evidence list sits beside its own confidence value, and power also has a counter-evidence
    /// list.
    /// </summary>
    public int RamInstabilityConfidence { get; init; }
    public int CpuInstabilityConfidence { get; init; }
    public int GpuInstabilityConfidence { get; init; }
    public int StorageInstabilityConfidence { get; init; }
    public int PowerDeliveryConfidence { get; init; }
    public List<MemoryModuleSnapshot> MemoryModules { get; init; } = new();
    public string BiosVersion { get; init; } = "";
    public string BiosReleaseDate { get; init; } = "";
    /// <summary>
    /// When nothing sets the chipset summary, it keeps this fixed fallback sentence.
    /// </summary>
    public string ChipsetSummary { get; init; } = "Unable to verify chipset driver details from Windows APIs.";
    public List<string> RamEvidence { get; init; } = new();
    public List<string> CpuEvidence { get; init; } = new();
    public List<string> GpuEvidence { get; init; } = new();
    public List<string> StorageEvidence { get; init; } = new();
    public List<string> PowerEvidence { get; init; } = new();
    public List<string> EvidenceAgainstPower { get; init; } = new();
}
