/*
 * Plain data carriers for hardware validation: evidence records, cause assessments, telemetry
 * snapshots, safety trigger records, a baseline inventory, the state of an active run, and worker
 * request and state messages. None of these types has behavior. String properties default to empty
 * and collections to new empty instances, so readers such as the report builder can use them
 * without null checks. Most properties are init-only and are fixed when the object is built.
 * HardwareCauseAssessment and ValidationActiveState expose setters so their verdict or progress
 * can be revised afterwards.
 */
namespace AlleVex.Core.HardwareValidation;

/// <summary>
/// A single observation tied to a component, test, session and configuration. The report builder
/// groups entries by Kind and sorts them by Timestamp. ObservedValue and ExpectedValue are strings,
/// so numeric and textual readings share one field, and Unit is kept separately.
/// </summary>
public sealed class HardwareEvidence
{
    public string EvidenceId { get; init; } = "";
    public DateTime Timestamp { get; init; }
    public HardwareComponent Component { get; init; }
    public string Source { get; init; } = "";
    public string TestId { get; init; } = "";
    public HardwareEvidenceKind Kind { get; init; }
    public HardwareEvidenceSeverity Severity { get; init; }
    public double Reliability { get; init; }
    public int Reproducibility { get; init; }
    public string ObservedValue { get; init; } = "";
    public string ExpectedValue { get; init; } = "";
    public string Unit { get; init; } = "";
    public TimeSpan? CorrelationWindow { get; init; }
    public string SessionId { get; init; } = "";
    public string ConfigurationId { get; init; } = "";
    public string Description { get; init; } = "";
    public string Channel { get; init; } = "";
    /// <summary>
    /// These are nullable, so evidence that has no event record can leave them unset. Nothing here
    /// requires them to be filled together with Channel, EventData or RawXml.
    /// </summary>
    public long? EventRecordId { get; init; }
    public int? EventId { get; init; }
    public Dictionary<string, string> EventData { get; init; } = new();
    public string RawXml { get; init; } = "";
}

/// <summary>
/// Cause is fixed at construction, but Confidence, Classification and Conclusion have setters, and
/// the Supporting and Against lists can be appended to in place. The report prints Confidence with
/// the "0" format, so 72.4 appears as 72%.
/// </summary>
public sealed class HardwareCauseAssessment
{
    public HardwarePotentialCause Cause { get; init; }
    public double Confidence { get; set; }
    public string Classification { get; set; } = "";
    public List<string> Supporting { get; init; } = [];
    public List<string> Against { get; init; } = [];
    public string Conclusion { get; set; } = "";
}

/// <summary>
/// Nearly every measurement is nullable, so null means "not measured" rather than zero, and names
/// of readings that could not be taken can be listed in UnavailableMeasurements.
/// </summary>
public sealed class HardwareTelemetrySnapshot
{
    public DateTime Timestamp { get; init; }
    public double? CpuUsagePercent { get; init; }
    public double? CpuTemperatureC { get; init; }
    public double? CpuPackagePowerW { get; init; }
    public double? GpuUsagePercent { get; init; }
    public double? GpuTemperatureC { get; init; }
    public double? GpuHotspotC { get; init; }
    public double? GpuMemoryJunctionC { get; init; }
    public double? GpuBoardPowerW { get; init; }
    public double? NvmeTemperatureC { get; init; }
    public double? CpuClockMhz { get; init; }
    public double? GpuClockMhz { get; init; }
    public double? MinimumFanRpm { get; init; }
    public bool? ThermalThrottling { get; init; }
    public bool? PowerThrottling { get; init; }
    public double? SystemRamUsedGb { get; init; }
    public double? SystemRamAvailableGb { get; init; }
    public double? DiskFreeGb { get; init; }
    public double? CommitAvailableGb { get; init; }
    public double? SystemLatencyMs { get; init; }
    public double? BatteryPercent { get; init; }
    public bool? IsOnBattery { get; init; }
    public Dictionary<string,string> Providers { get; init; } = new();
    public List<string> UnavailableMeasurements { get; init; } = [];
    public int? NewWheaCorrectedEvents { get; init; }
    public int? NewWheaUncorrectedEvents { get; init; }
    public int? NewWheaFatalEvents { get; init; }
    public int? NewWheaEvents { get; init; }
    public int? NewDisplayResets { get; init; }
    public int? NewStorageWarnings { get; init; }
    public int? NewControllerResets { get; init; }
    public int? MissingDeviceCount { get; init; }
    public int? MissingDiskCount { get; init; }
    /// <summary>
    /// Unlike the New* counters, these two are non-nullable, so an unset snapshot reports 0 errors.
    /// That is indistinguishable from a measured zero.
    /// </summary>
    public int RamVerificationErrors { get; init; }
    public int VramVerificationErrors { get; init; }
    public TimeSpan? WorkerHeartbeatAge { get; init; }
    public TimeSpan? TelemetryAge { get; init; }
    public bool? MonitoringServiceHealthy { get; init; }
    public double? PerformanceDropPercent { get; init; }
    public double? ClockInstabilityPercent { get; init; }
    public string Error { get; init; } = "";
}

/// <summary>
/// Timestamp defaults to local DateTime.Now, whereas ValidationWorkerState defaults to UTC. The
/// report prints null CurrentValue or ThresholdValue as "Unavailable", and one Unit applies to both
/// values.
/// </summary>
public sealed class SafetyTriggerRecord
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string LimitId { get; init; } = "";
    public SafetyLevel Level { get; init; }
    public string Message { get; init; } = "";
    public double? CurrentValue { get; init; }
    public double? ThresholdValue { get; init; }
    public string Unit { get; init; } = "";
    public string SensorOrProvider { get; init; } = "";
    public string TestPhase { get; init; } = "";
}

/// <summary>
/// Inventory kept as free-form key/value maps: one map per area, and one map per memory module or
/// storage device.
/// </summary>
public sealed class HardwareBaseline
{
    public DateTime CapturedAt { get; init; } = DateTime.Now;
    public Dictionary<string,string> System { get; init; } = new();
    public Dictionary<string,string> Cpu { get; init; } = new();
    public Dictionary<string,string> Gpu { get; init; } = new();
    public List<Dictionary<string,string>> MemoryModules { get; init; } = [];
    public List<Dictionary<string,string>> StorageDevices { get; init; } = [];
    public List<string> Notes { get; init; } = [];
}

/// <summary>
/// The storage service serializes this to validation-active.json. MarkActiveStateClean sets
/// CleanCompletion only when both SessionId and TestId match the stored file. Phase and
/// LastCompletedIteration are settable so progress can be updated on the same instance.
/// </summary>
public sealed class ValidationActiveState
{
    public string SessionId { get; init; } = "";
    public string TestId { get; init; } = "";
    public HardwareComponent Component { get; init; }
    public string Phase { get; set; } = "";
    public DateTime StartedAt { get; init; }
    public string ConfigurationId { get; init; } = "";
    public int ExpectedSampleIntervalSeconds { get; init; }
    public int LastCompletedIteration { get; set; }
    public bool CleanCompletion { get; set; }
}

/// <summary>
/// Context starts as a new instance, so it is non-null unless explicitly assigned null.
/// </summary>
public sealed class ValidationWorkerRequest
{
    public string TestId { get; init; } = "";
    public HardwareTestContext Context { get; init; } = new();
}

/// <summary>
/// HeartbeatUtc is stamped in UTC when the object is created. Progress stays null when no progress
/// is attached.
/// </summary>
public sealed class ValidationWorkerState
{
    public DateTime HeartbeatUtc { get; init; } = DateTime.UtcNow;
    public HardwareTestProgress? Progress { get; init; }
}
