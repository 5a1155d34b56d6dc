/*
 * Plain data shapes for scan and diagnosis results. Each class has only init-only properties, so a
 * snapshot is filled in one object initializer and its properties cannot be reassigned afterwards.
 * Every string property starts as "" instead of null. The enums give the severity, crash incident
 * and evidence kinds that these shapes share with their consumers, and RootCauseService matches
 * RootCauseSnapshot entries by Category when it replaces them.
 */
using System;
using System.Collections.Generic;

namespace AlleVex.Core.Models;

/// <summary>
/// Info, Warning and Critical take the values 0, 1 and 2 in declaration order, so a default
/// HealthSeverity is Info and numeric comparisons follow that order.
/// </summary>
public enum HealthSeverity
{
    Info,
    Warning,
    Critical
}

/// <summary>
/// With no initializer, Severity is Info and the three texts are empty.
/// </summary>
public sealed class HealthIssue
{
    public HealthSeverity Severity { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string Recommendation { get; init; } = "";
}

/// <summary>
/// Category is the key RootCauseService matches on: adding an entry first removes every entry with
/// the same Category. Confidence is free text, which that service sets to "High" or "Low".
/// </summary>
public sealed class RootCauseSnapshot
{
    public string Category { get; init; } = "";
    public string Confidence { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Evidence { get; init; } = "";
    public string RecommendedAction { get; init; } = "";
}

/// <summary>
/// When these are not set, Uptime defaults to TimeSpan.Zero and TotalRamGb to 0.
/// </summary>
public sealed class SystemSnapshot
{
    public string MachineName { get; init; } = "";
    public string UserName { get; init; } = "";
    public string OperatingSystem { get; init; } = "";
    public string CpuName { get; init; } = "";
    public string GpuName { get; init; } = "";
    public double TotalRamGb { get; init; }
    public TimeSpan Uptime { get; init; }
}

/// <summary>
/// Total, free and used sizes and the free percentage are stored separately, and nothing here keeps
/// them consistent; the code that fills the snapshot computes each one.
/// </summary>
public sealed class DiskSnapshot
{
    public string Name { get; init; } = "";
    public string VolumeLabel { get; init; } = "";
    public string DriveFormat { get; init; } = "";
    public string DriveType { get; init; } = "";
    public double TotalSizeGb { get; init; }
    public double FreeSpaceGb { get; init; }
    public double UsedSpaceGb { get; init; }
    public double FreeSpacePercent { get; init; }
    public bool IsReady { get; init; }
}

/// <summary>
/// ConfigManagerErrorCode is kept as text, so it is compared as a string and not as a number.
/// </summary>
public sealed class DriverIssueSnapshot
{
    public string Name { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Status { get; init; } = "";
    public string ConfigManagerErrorCode { get; init; } = "";
    public bool IsWarning { get; init; }
    public string WarningReason { get; init; } = "";
}

/// <summary>
/// Like the service, task and connection snapshots, this pairs an IsSuspicious flag with a text
/// reason. They are independent properties, so nothing here requires a reason when the flag is set.
/// </summary>
public sealed class StartupEntrySnapshot
{
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    public string Source { get; init; } = "";
    public bool IsSuspicious { get; init; }
    public string SuspicionReason { get; init; } = "";
}

public sealed class ServiceSnapshot
{
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string State { get; init; } = "";
    public string StartMode { get; init; } = "";
    public string FilePath { get; init; } = "";
    public bool IsSuspicious { get; init; }
    public string SuspicionReason { get; init; } = "";
}

public sealed class ScheduledTaskSnapshot
{
    public string TaskName { get; init; } = "";
    public string TaskPath { get; init; } = "";
    public string Command { get; init; } = "";
    public string Arguments { get; init; } = "";
    public bool IsSuspicious { get; init; }
    public string SuspicionReason { get; init; } = "";
}

public sealed class NetworkConnectionSnapshot
{
    public string Protocol { get; init; } = "";
    public string LocalAddress { get; init; } = "";
    public int LocalPort { get; init; }
    public string RemoteAddress { get; init; } = "";
    public int RemotePort { get; init; }
    public string State { get; init; } = "";
    public int ProcessId { get; init; }
    public string ProcessName { get; init; } = "";
    public bool IsSuspicious { get; init; }
    public string SuspicionReason { get; init; } = "";
}

/// <summary>
/// CreatedAt and ModifiedAt are nullable, so a missing timestamp is null instead of
/// DateTime.MinValue; SizeBytes is a long, so sizes beyond the int range fit.
/// </summary>
public sealed class MalwareArtifactSnapshot
{
    public string Name { get; init; } = "";
    public string ArtifactType { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string RiskLevel { get; init; } = "";
    public long SizeBytes { get; init; }
    public DateTime? CreatedAt { get; init; }
    public DateTime? ModifiedAt { get; init; }
    public bool IsSuspicious { get; init; }
    public string Reason { get; init; } = "";
    public string Recommendation { get; init; } = "";
}

public sealed class DeepPersistenceSnapshot
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string Location { get; init; } = "";
    public string Command { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string RiskLevel { get; init; } = "";
    public bool IsSuspicious { get; init; }
    public string Reason { get; init; } = "";
    public string Recommendation { get; init; } = "";
}

public sealed class MemoryModuleSnapshot
{
    public string BankLabel { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string PartNumber { get; init; } = "";
    public double CapacityGb { get; init; }
    public int SpeedMhz { get; init; }
    public int ConfiguredClockSpeedMhz { get; init; }
}

/// <summary>
/// ExitCode is nullable, so a check that did not run can carry null instead of a number;
/// WasExecuted records separately whether it ran.
/// </summary>
public sealed class WindowsIntegrityCheckSnapshot
{
    public string Command { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Recommendation { get; init; } = "";
    public bool WasExecuted { get; init; }
    public int? ExitCode { get; init; }
}

/// <summary>
/// None is the zero value, so a default CrashIncidentType is None.
/// </summary>
public enum CrashIncidentType
{
    None,
    BSOD,
    WheaHardwareEvent,
    GpuReset,
    SuddenPowerLoss,
    StorageFailure,
    ApplicationCrash,
    DotNetCrash,
    CrashCluster,
    GameCrashCluster,
    Unknown
}

/// <summary>
/// Observed is the zero value and so the default of every EvidenceKind property below.
/// </summary>
public enum EvidenceKind
{
    Observed,
    Correlated,
    Inferred,
    Context
}

/// <summary>
/// EventId is an int here, while InsightTimelineItemSnapshot keeps its EventId as a string.
/// </summary>
public sealed class CrashTimelineEvent
{
    public DateTime TimeCreated { get; init; }
    public string Phase { get; init; } = "";
    public string Source { get; init; } = "";
    public string Provider { get; init; } = "";
    public int EventId { get; init; }
    public string Summary { get; init; } = "";
    public EvidenceKind EvidenceKind { get; init; }
}

/// <summary>
/// Weight is a plain int with no range enforced here.
/// </summary>
public sealed class EvidenceRecord
{
    public EvidenceKind Kind { get; init; }
    public string Source { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public DateTime TimeCreated { get; init; }
    public int Weight { get; init; }
}

/// <summary>
/// Time is nullable, unlike the DateTime fields of the timeline and evidence classes, and Severity
/// is a string instead of HealthSeverity.
/// </summary>
public sealed class InsightTimelineItemSnapshot
{
    public DateTime? Time { get; init; }
    public string Severity { get; init; } = "";
    public string Category { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Source { get; init; } = "";
    public string EventId { get; init; } = "";
    public string Message { get; init; } = "";
    public string LikelyMeaning { get; init; } = "";
}

public sealed class ActionPlanItemSnapshot
{
    public string Bucket { get; init; } = "";
    public string Severity { get; init; } = "";
    public string Title { get; init; } = "";
    public string Reason { get; init; } = "";
    public string Action { get; init; } = "";
}

/// <summary>
/// Value is stored as text instead of a number.
/// </summary>
public sealed class ResourceSpikeSnapshot
{
    public DateTime Time { get; init; }
    public string Category { get; init; } = "";
    public string Value { get; init; } = "";
    public string ProcessName { get; init; } = "";
    public string Severity { get; init; } = "";
    public string Detail { get; init; } = "";
}

public sealed class DiagnosticInsightCardSnapshot
{
    public string Severity { get; init; } = "";
    public string Title { get; init; } = "";
    public string Status { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Action { get; init; } = "";
}

/// <summary>
/// FindingState and FindingClassification each declare one member, which is also the zero value and
/// so the default of each.
/// </summary>
public enum FindingState
{
    Unknown
}

public enum FindingClassification
{
    Informational
}
