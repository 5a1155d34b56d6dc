/*
 * Defines the data shapes that a diagnostic scan fills in: HealthReport gathers every area of a
 * scan under one object, and the smaller snapshot classes hold each area's details. Stored
 * properties are init-only, so a snapshot is built in one object initializer and not changed
 * afterwards. Most list and nested-object properties start as empty instances rather than null.
 * Only a few members compute anything: a clamped progress percentage, a tri-state merge of
 * security flags and a formatted timestamp.
 */
using AlleVex.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlleVex.Core.Models;

/// <summary>
/// Root object of one scan. Each list and nested snapshot defaults to an empty instance, so any
/// section can be enumerated or dereferenced without a null check unless a builder assigns null. An
/// empty list looks the same as a section that was never collected.
/// </summary>
public sealed class HealthReport
{
    /// <summary>
    /// Local time of construction unless set; SecurityStatusSnapshot.CollectedAtUtc uses UTC
    /// instead, so convert one of them before comparing the two.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.Now;

    public int HealthScore { get; init; }
    public bool IsRunningAsAdministrator { get; init; }

    public DiagnosticScoresSnapshot Scores { get; init; } = new();

    public SystemSnapshot System { get; init; } = new();

    public List<DiskSnapshot> Disks { get; init; } = [];

    public List<PhysicalDiskSnapshot> PhysicalDisks { get; init; } = [];

    public WindowsUpdateSnapshot WindowsUpdate { get; init; } = new();

    public List<TemperatureSnapshot> Temperatures { get; init; } = [];

    public List<DriverIssueSnapshot> DriverIssues { get; init; } = [];

    public List<FileThreatSnapshot> FileThreats { get; init; } = [];
    public List<DeepPersistenceSnapshot> DeepPersistenceFindings { get; init; } = [];

    public List<MalwareArtifactSnapshot> MalwareArtifacts { get; init; } = [];

    public List<ProcessSnapshot> Processes { get; init; } = [];

    public List<StartupEntrySnapshot> StartupEntries { get; init; } = [];

    public List<ServiceSnapshot> Services { get; init; } = [];

    public List<ScheduledTaskSnapshot> ScheduledTasks { get; init; } = [];

    public List<NetworkConnectionSnapshot> NetworkConnections { get; init; } = [];
    public List<HostsEntrySnapshot> HostsEntries { get; init; } = [];

    public List<EventLogSnapshot> StabilityEvents { get; init; } = [];

    public List<BsodDumpSnapshot> BsodDumps { get; init; } = [];
    public CrashInvestigationSnapshot CrashInvestigation { get; init; } = new();
    public HardwareDiagnosticsSnapshot HardwareDiagnostics { get; init; } = new();

    public WindowsIntegritySnapshot WindowsIntegrity { get; init; } = new();

    public MonitoringSnapshot Monitoring { get; init; } = new();

    public List<SecurityWatchAlertSnapshot> SecurityWatchAlerts { get; init; } = [];

    public List<ScanModeSnapshot> ScanModes { get; init; } = [];
    public DiagnosticInsightsSnapshot DiagnosticInsights { get; init; } = new();
    public SecurityStatusSnapshot SecurityStatus { get; init; } = new();
    public List<RootCauseSnapshot> RootCauses { get; init; } = [];
    public List<HealthIssue> Issues { get; init; } = [];
}

/// <summary>
/// One hosts-file entry; RawLine keeps the original text beside the split address and host name,
/// and SuspicionReason carries the explanation when IsSuspicious is set.
/// </summary>
public sealed class HostsEntrySnapshot
{
    public string IpAddress { get; init; } = "";
    public string HostName { get; init; } = "";
    public string RawLine { get; init; } = "";
    public bool IsSuspicious { get; init; }
    public string SuspicionReason { get; init; } = "";
}

/// <summary>
/// One monitoring sample. Numeric metrics are nullable so a sample can leave a reading out instead
/// of reporting zero. CpuUsageReliable and CpuUsageReliabilityDetail qualify CpuUsagePercent, and
/// MemoryCollectionError sits beside TopProcessMemory to record a failed memory read.
/// </summary>
public sealed class MonitoringTelemetrySnapshot
{
    public DateTime Timestamp { get; init; }
    public string SessionId { get; init; } = "";
    public string Source { get; init; } = "";
    public double? CpuUsagePercent { get; init; }
    public bool? CpuUsageReliable { get; init; }
    public string CpuUsageProvider { get; init; } = "";
    public string CpuUsageReliabilityDetail { get; init; } = "";
    public double? RamUsageGb { get; init; }
    public double? AvailableRamGb { get; init; }
    public double? PagefileUsageGb { get; init; }
    public double? CommitUsedGb { get; init; }
    public double? CommitLimitGb { get; init; }
    public double? CommitAvailableGb { get; init; }
    public double? CpuTemperatureCelsius { get; init; }
    public double? CpuPackagePowerWatts { get; init; }
    public double? GpuUsagePercent { get; init; }
    public double? GpuTemperatureCelsius { get; init; }
    public double? GpuHotspotTemperatureCelsius { get; init; }
    public double? GpuMemoryUsageMb { get; init; }
    public double? GpuMemoryJunctionTemperatureCelsius { get; init; }
    public double? GpuClockMhz { get; init; }
    public double? GpuPowerUsageWatts { get; init; }
    public double? DiskReadMbps { get; init; }
    public double? DiskWriteMbps { get; init; }
    public double? DiskQueueLength { get; init; }
    public List<ProcessMemoryEvidence> TopProcessMemory { get; init; } = [];
    public string MemoryCollectionError { get; init; } = "";
    public int? ForegroundProcessId { get; init; }
    public string ForegroundProcess { get; init; } = "";
    public string ForegroundSource { get; init; } = "";
    public string TopCpuProcess { get; init; } = "";
    public string TopExternalCpuProcess { get; init; } = "";
    public string TopMemoryProcess { get; init; } = "";
    public string TopDiskProcess { get; init; } = "";
    public double? GarretoMonitoringOverheadPercent { get; init; }
    public int NewWheaEvents { get; init; }
    public int NewDisplayEvents { get; init; }
    public int NewDiskEvents { get; init; }
    public string PowerState { get; init; } = "";
    public TimeSpan SystemUptime { get; init; }
    /// <summary>
    /// Interval in milliseconds, while MonitoringSnapshot.IntervalSeconds is in seconds; a 5 s
    /// interval reads 5 there and 5000 here.
    /// </summary>
    public int SampleIntervalMilliseconds { get; init; }
}

public sealed class MonitoringSnapshot
{
    public bool IsConfigured { get; init; }
    public string StoragePath { get; init; } = "";
    /// <summary>
    /// Defaults to the shared MonitoringModeService.IntervalSeconds value, so a snapshot built
    /// without setting it reports that interval rather than zero.
    /// </summary>
    public int IntervalSeconds { get; init; } = MonitoringModeService.IntervalSeconds;
    public int MaxSamples { get; init; }
    /// <summary>
    /// LastSessionEndedCleanly and TelemetryEndedAbruptly are separate flags, not one derived from
    /// the other, so a builder sets each on its own. LastSampleBeforeShutdown is nullable and stays
    /// null when no sample is supplied.
    /// </summary>
    public bool LastSessionEndedCleanly { get; init; }
    public bool TelemetryEndedAbruptly { get; init; }
    public MonitoringTelemetrySnapshot? LastSampleBeforeShutdown { get; init; }
    public List<string> Notes { get; init; } = [];
}

public sealed class MonitoringServiceStatusSnapshot
{
    public string ServiceState { get; init; } = "";
    public string StoragePath { get; init; } = "";
    public string RingBufferPath { get; init; } = "";
    public string HeartbeatPath { get; init; } = "";
    public string CurrentSessionId { get; init; } = "";
    public string CurrentSessionSource { get; init; } = "";
    public DateTime? LastHeartbeat { get; init; }
    public bool? LastSessionCleanShutdown { get; init; }
    public string LatestIncidentReportPath { get; init; } = "";
    public DateTime? StartedAt { get; init; }
    public DateTime? EndedAt { get; init; }
    public int SamplesCollected { get; init; }
    public long BufferSizeBytes { get; init; }
    public int DroppedSamples { get; init; }
    public int? ServiceProcessId { get; init; }
    public string ServiceBinaryPath { get; init; } = "";
    public string ServiceVersion { get; init; } = "";
    public DateTime? LastSuccessfulSample { get; init; }
    public string LastError { get; init; } = "";
    public string SessionAgentStatus { get; init; } = "";
    public string TelemetryHealth { get; init; } = "";
    public string TelemetryHealthReason { get; init; } = "";
}

public sealed class MonitoringHeartbeatSnapshot
{
    public DateTime Timestamp { get; init; }
    public int ServicePid { get; init; }
    public string ServiceVersion { get; init; } = "";
    public string SessionId { get; init; } = "";
    public int SampleCount { get; init; }
    public DateTime? LastSuccessfulSample { get; init; }
    public string LastError { get; init; } = "";
    public string MonitoringPath { get; init; } = "";
    public string ServiceBinaryPath { get; init; } = "";
}

public sealed class PhysicalDiskSnapshot
{
    public string FriendlyName { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string MediaType { get; init; } = "";
    public string BusType { get; init; } = "";
    public double SizeGb { get; init; }
    public string HealthStatus { get; init; } = "";
    public string OperationalStatus { get; init; } = "";
    public bool IsWarning { get; init; }
    public string WarningReason { get; init; } = "";
}

public sealed class ProcessSnapshot
{
    public int ProcessId { get; init; }
    public string Name { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string CommandLine { get; init; } = "";
    public int ParentProcessId { get; init; }
    public string ParentProcessName { get; init; } = "";
    public DateTime? StartTime { get; init; }
    /// <summary>
    /// UserAccount and Publisher start as the literal text "Unable to verify", so a process whose
    /// owner or signer was never filled in shows that text rather than an empty string.
    /// </summary>
    public string UserAccount { get; init; } = "Unable to verify";
    public string Publisher { get; init; } = "Unable to verify";
    public string Sha256 { get; init; } = "";
    public bool PathUnavailable { get; init; }
    public bool IsUserWritablePath { get; init; }
    public bool HasNetworkConnections { get; init; }
    public bool ExecutableExists { get; init; }
    public double MemoryMb { get; init; }

    public bool IsSuspicious { get; init; }

    /// <summary>
    /// These defaults, Unknown and Informational, do not follow IsSuspicious; nothing here keeps
    /// the flag and these two values in step.
    /// </summary>
    public FindingState State { get; init; } = FindingState.Unknown;
    public FindingClassification Classification { get; init; } = FindingClassification.Informational;
    public string SuspicionReason { get; init; } = "";
}

public sealed class ScanModeSnapshot
{
    public string Name { get; init; } = "";
    public string ExpectedDuration { get; init; } = "";
    public string IncludedChecks { get; init; } = "";
    public bool Implemented { get; init; }
}

public sealed class ScanProgressSnapshot
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public int Step { get; init; }
    public int TotalSteps { get; init; }

    /// <summary>
    /// Scales Step against TotalSteps to 0–100. Math.Round uses banker's rounding by default, so
    /// step 1 of 8 (12.5) gives 12, while step 2 of 3 (66.67) gives 67. Steps past the total are
    /// clamped, so 5 of 4 reads 100, and a negative step reads 0. A TotalSteps of zero or less
    /// short-circuits to 0 instead of dividing.
    /// </summary>
    public int Percent => TotalSteps > 0
        ? Math.Clamp((int)Math.Round(Step / (double)TotalSteps * 100), 0, 100)
        : 0;
}

public sealed class SecurityFindingSnapshot
{
    public string Title { get; init; } = "";
    public FindingClassification Classification { get; init; } = FindingClassification.Informational;
    public FindingState State { get; init; } = FindingState.Unknown;
    /// <summary>
    /// The string defaults describe an unassessed finding: severity Info, emulated level None and
    /// danger Unknown. AffectsHealthScore stays false unless a builder sets it.
    /// </summary>
    public string ActualSeverity { get; init; } = "Info";
    public string EmulatedThreatLevel { get; init; } = "None";
    public string CurrentDanger { get; init; } = "Unknown";
    public bool AffectsHealthScore { get; init; }
    public string AffectedPathOrCommand { get; init; } = "";
    public string Evidence { get; init; } = "";
    public string Recommendation { get; init; } = "";
}

public sealed class SelfTestRunSnapshot
{
    public string RunId { get; init; } = "";
    public string RunPath { get; init; } = "";
    public bool IsActive { get; init; }
    public bool BackgroundProcessActive { get; init; }
    public int ArtifactCount { get; init; }
    public List<string> EmulatedBehaviors { get; init; } = [];
}

public sealed class SecurityStatusSnapshot
{
    public bool IsDefenderAvailable { get; init; }
    public bool IsFirewallAvailable { get; init; }

    public bool? DefenderServiceEnabled { get; init; }
    public bool? AntivirusEnabled { get; init; }
    public bool? AntispywareEnabled { get; init; }
    public bool? RealTimeProtectionEnabled { get; init; }
    public bool? BehaviorMonitorEnabled { get; init; }
    public bool? IoavProtectionEnabled { get; init; }
    public bool? NetworkInspectionEnabled { get; init; }
    public bool? TamperProtectionEnabled { get; init; }

    public DateTime CollectedAtUtc { get; init; } = DateTime.UtcNow;
    public DateTime? AntivirusSignatureLastUpdated { get; init; }
    public DateTime? QuickScanEndTime { get; init; }
    public DateTime? FullScanEndTime { get; init; }

    public bool? FirewallDomainEnabled { get; init; }
    public bool? FirewallPrivateEnabled { get; init; }
    public bool? FirewallPublicEnabled { get; init; }

    /// <summary>
    /// Merges only the service, antivirus, real-time and behavior-monitor flags.
    /// AntispywareEnabled, IoavProtectionEnabled, NetworkInspectionEnabled and
    /// TamperProtectionEnabled are carried but do not change this value. All four true gives true;
    /// three true and one unknown gives null.
    /// </summary>
    public bool? DefenderProtectionEnabled => CombineRequired(
        DefenderServiceEnabled,
        AntivirusEnabled,
        RealTimeProtectionEnabled,
        BehaviorMonitorEnabled);

    /// <summary>
    /// True only when the domain, private and public profiles are all reported enabled; one
    /// disabled profile makes it false even if the others are unknown.
    /// </summary>
    public bool? FirewallEnabled => CombineRequired(
        FirewallDomainEnabled,
        FirewallPrivateEnabled,
        FirewallPublicEnabled);

    /// <summary>
    /// Tri-state AND in which a definite false outranks unknowns. So (true, null, false) gives
    /// false, while (true, null, true) gives null because not every value is confirmed. Only
    /// all-true yields true. With no arguments, All is vacuously true and the result is true; both
    /// callers here pass fixed lists.
    /// </summary>
    private static bool? CombineRequired(params bool?[] values)
    {
        if (values.Any(value => value == false)) return false;
        if (!values.All(value => value == true)) return null;
        return true;
    }

    public string DefenderProvider { get; init; } = "Microsoft Defender PowerShell/CIM";
    public string FirewallProvider { get; init; } = "Windows NetSecurity";
    public string DefenderError { get; init; } = "";
    public string FirewallError { get; init; } = "";
    public string EngineVersion { get; init; } = "";
    public string ProductVersion { get; init; } = "";
    public string AntivirusSignatureVersion { get; init; } = "";
}
/// <summary>
/// One alert that can recur: FirstSeen, LastSeen and SeenCount record repetition. IsActive starts
/// true, so a new alert counts as active until a builder clears it, and LastNotified stays null
/// until set.
/// </summary>
public sealed class SecurityWatchAlertSnapshot
{
    public string AlertId { get; init; } = "";
    public DateTime FirstSeen { get; init; }
    public DateTime LastSeen { get; init; }
    public int SeenCount { get; init; }
    public int ProcessId { get; init; }
    public string ProcessName { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string CommandLine { get; init; } = "";
    public string ParentProcessName { get; init; } = "";
    public string Reason { get; init; } = "";
    public string Severity { get; init; } = "Warning";
    public bool IsActive { get; init; } = true;
    public bool UserNotified { get; init; }
    public DateTime? LastNotified { get; init; }
}

public sealed class StartupActionResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
}

public sealed class DisabledStartupActionSnapshot
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Source { get; init; } = "";
    public string ActionKind { get; init; } = "";
    public string ActionTarget { get; init; } = "";
    public string Command { get; init; } = "";
    public string OriginalState { get; init; } = "";
    public DateTime DisabledAt { get; init; }
    /// <summary>
    /// Fixed year-month-day pattern on a 24-hour clock without seconds, so 2:05 PM shows its time
    /// part as 14:05. The ':' specifier takes the current culture's time separator.
    /// </summary>
    public string DisabledAtDisplay => DisabledAt.ToString("yyyy-MM-dd HH:mm");
}

public sealed class TemperatureSnapshot
{
    public string Source { get; init; } = "";
    public string SensorName { get; init; } = "";
    /// <summary>
    /// Nullable so a sensor without a reading can still be listed. IsWarning and IsCritical are
    /// independent flags; nothing here ties one to the other.
    /// </summary>
    public double? TemperatureCelsius { get; init; }
    public bool IsWarning { get; init; }
    public bool IsCritical { get; init; }
    public string StatusText { get; init; } = "";
}

public sealed class WindowsIntegritySnapshot
{
    public List<WindowsIntegrityCheckSnapshot> Checks { get; init; } = [];
    public List<string> SafeCommandsAvailable { get; init; } = [];
    public List<string> Notes { get; init; } = [];
}

public sealed class WindowsUpdateSnapshot
{
    public bool IsAvailable { get; init; }
    /// <summary>
    /// Both timestamps are nullable, so an absent last-update or last-search time stays null
    /// instead of becoming a default DateTime. UpdateServiceStatus holds text beside the
    /// IsUpdateServiceRunning flag.
    /// </summary>
    public DateTime? LastSuccessfulUpdateTime { get; init; }
    public DateTime? LastSearchSuccessTime { get; init; }
    public bool IsUpdateServiceRunning { get; init; }
    public string Error { get; init; } = "";
    public string UpdateServiceStatus { get; init; } = "";
}
