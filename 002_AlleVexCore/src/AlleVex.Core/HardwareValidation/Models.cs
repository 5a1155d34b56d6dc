/*
 * Defines the enums and data classes passed between the coordinator, plan builder, execution
 * engine and tests: options going in, a context handed to each test, progress reports coming out,
 * and per-test results gathered into a run. The classes are mostly property bags with defaults, so
 * a partly filled object stays usable. Init-only members are fixed when an object is built, while
 * status, confidence and assessment fields stay settable so later steps can fill them in.
 */
using System.Collections.Concurrent;
using System.Management;
using System.Security.Cryptography;

namespace AlleVex.Core.HardwareValidation;

public enum HardwareValidationProfile { Quick, Standard, Extended, Custom }

public enum HardwareComponent { CpuCore, CpuCache, SystemRam, Storage, GpuCore, GpuVram, Pcie, Thermal, PowerDelivery, Unknown }

public enum HardwareTestStatus { NotRun, Running, Passed, Failed, Warning, Cancelled, SafetyStopped, UnableToVerify, InternalToolFailure }

/// <summary>
/// NoIssueDetected is the zero value, so a run whose PrimaryClassification is never set reads as no
/// issue.
/// </summary>
public enum HardwareFindingClassification
{
    NoIssueDetected,
    UnableToVerify,
    PossibleIssue,
    SuspectedInstability,
    LikelyHardwareFault,
    InternalToolFailure,
    SafetyStopped
}

public enum HardwareEvidenceKind { Observed, Inferred, Heuristic, Unavailable, Correlated, EvidenceAgainst }

public enum HardwareEvidenceSeverity { Info, Low, Medium, High, Critical }

public enum HardwareReproducibility { NotApplicable, NotReproduced, Intermittent, Reproducible }

public enum HardwarePotentialCause { Unknown, CpuCore, GpuCoreHardware, GpuVram, SystemRam, StorageController, PsuOrPowerDelivery, CoolingSystem }

public enum SafetyLevel { Normal, Warning, Throttle, EmergencyStop }

/// <summary>
/// TestPlanBuilder uses SelectedTestIds when any are given and Components otherwise. It falls back
/// to the profile's default components only when both are empty.
/// </summary>
public sealed class HardwareValidationOptions
{
    public HardwareValidationProfile Profile { get; init; }
    public List<HardwareComponent> Components { get; init; } = [];
    public List<string> SelectedTestIds { get; init; } = [];
    public int DurationMinutes { get; init; } = 5;
    public int RepeatCount { get; init; } = 1;
    public bool AllowStorageWriteTest { get; init; }
    public bool AllowCombinedCpuGpuPowerTest { get; init; }
    public bool AllowBatteryTesting { get; init; }
    /// <summary>
    /// Copied into each active-state record as the expected sample interval.
    /// </summary>
    public int LoggingIntervalSeconds { get; init; } = 5;
    public int VramAllocationPercent { get; init; } = 25;
    public int RamAllocationPercent { get; init; } = 10;
    /// <summary>
    /// True by default, which sends each test through the isolated worker runner instead of running
    /// it in process.
    /// </summary>
    public bool RequireIsolatedWorker { get; init; } = true;
    public int WorkerTimeoutSeconds { get; init; } = 120;
    /// <summary>
    /// Stamped onto the results and evidence built by the execution engine and onto each
    /// active-state record.
    /// </summary>
    public string ConfigurationId { get; init; } = "default";
    public string UserNotes { get; init; } = "";
}

public sealed class HardwareTestContext
{
    public string SessionId { get; init; } = "";
    public HardwareValidationOptions Options { get; init; } = new();
    public HardwareSafetyConfiguration Safety { get; init; } = HardwareSafetyConfiguration.CreateDefault();
    public HardwareBaseline Baseline { get; init; } = new();
    public string StorageRoot { get; init; } = "";
}

/// <summary>
/// Percent is the test's own progress; the coordinator clamps it to 0-100 and rescales it across
/// the plan. CompletedChecks is stored in the active state as the last completed iteration.
/// </summary>
public sealed class HardwareTestProgress
{
    public string TestId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Phase { get; init; } = "";
    public double Percent { get; init; }
    public string Message { get; init; } = "";
    public HardwareTelemetrySnapshot? Telemetry { get; init; }
    public int VerifiedErrors { get; init; }
    public int CompletedChecks { get; init; }
    public int TotalChecks { get; init; }
    public List<string> Warnings { get; init; } = [];
}

public sealed class HardwareTestResult
{
    public string TestId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public HardwareComponent Component { get; init; }
    public string ConfigurationId { get; init; } = "";
    /// <summary>
    /// The coordinator ends the session when this is Cancelled, SafetyStopped or
    /// InternalToolFailure.
    /// </summary>
    public HardwareTestStatus Status { get; set; } = HardwareTestStatus.NotRun;
    public HardwareFindingClassification Classification { get; set; }
    public DateTime StartedAt { get; init; }
    public DateTime EndedAt { get; set; }
    /// <summary>
    /// Clamped to zero when EndedAt is earlier than StartedAt, which includes an EndedAt left at
    /// its default value.
    /// </summary>
    public TimeSpan Duration => EndedAt >= StartedAt ? EndedAt - StartedAt : TimeSpan.Zero;
    public int RunCount { get; set; }
    public int VerifiedMismatches { get; set; }
    public int Warnings { get; set; }
    public int DriverResets { get; set; }
    public int WheaEvents { get; set; }
    public double? PeakTemperatureC { get; set; }
    public double? AverageTemperatureC { get; set; }
    public double? PeakPowerW { get; set; }
    public bool ThrottlingDetected { get; set; }
    /// <summary>
    /// Also used as the interruption reason when a stopping result has neither a cancellation
    /// reason nor a safety reason.
    /// </summary>
    public string Limitation { get; set; } = "A pass means no error was detected during this run; it does not guarantee fault-free hardware.";
    public string Workload { get; init; } = "";
    public string Intensity { get; init; } = "";
    /// <summary>
    /// Used to rank results when the coordinator picks the strongest failing result for the primary
    /// assessment.
    /// </summary>
    public double Confidence { get; set; }
    public HardwareReproducibility Reproducibility { get; set; } = HardwareReproducibility.NotApplicable;
    public string CancellationReason { get; set; } = "";
    public string SafetyStopReason { get; set; } = "";
    public List<HardwareEvidence> Evidence { get; init; } = [];
    public List<string> AlternativeCauses { get; init; } = [];
    public List<string> RecommendedNextTests { get; init; } = [];
    public List<string> CompletedChecks { get; init; } = [];
    public List<string> WarningsDetail { get; init; } = [];
    public List<VerificationMismatch> Mismatches { get; init; } = [];
    public List<SafetyTriggerRecord> SafetyTriggers { get; init; } = [];
    public List<HardwareTelemetrySnapshot> Telemetry { get; init; } = [];
}

public sealed class VerificationMismatch
{
    public string Phase { get; init; } = "";
    public long Offset { get; init; }
    public string Expected { get; init; } = "";
    public string Actual { get; init; } = "";
    /// <summary>
    /// Defaults to local time at the moment the mismatch object is created.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
}

public sealed class HardwareTestDescriptor
{
    public string TestId { get; init; } = "";
    public string Category { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";
    public string EstimatedLoad { get; init; } = "";
    public TimeSpan EstimatedDuration { get; init; }
    public bool RequiresExplicitConsent { get; init; }
    /// <summary>
    /// Makes a descriptor display as its name in lists and in any string conversion.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed class TestCompatibilityResult
{
    public bool IsSupported { get; init; }
    public string Reason { get; init; } = "";
    public List<string> UnavailableMeasurements { get; init; } = [];

    public static TestCompatibilityResult Supported(string reason = "Supported")
        => new() { IsSupported = true, Reason = reason };

    /// <summary>
    /// The params array is copied into a list, so calling with only a reason gives an empty
    /// UnavailableMeasurements.
    /// </summary>
    public static TestCompatibilityResult Unsupported(string reason, params string[] unavailableMeasurements)
        => new() { IsSupported = false, Reason = reason, UnavailableMeasurements = unavailableMeasurements.ToList() };
}

public sealed class HardwareValidationRun
{
    public string SessionId { get; init; } = "";
    public HardwareValidationProfile Profile { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime EndedAt { get; set; }
    public HardwareBaseline Baseline { get; init; } = new();
    public List<HardwareTestResult> Results { get; init; } = [];
    public List<HardwareCauseAssessment> CauseAssessments { get; init; } = [];
    /// <summary>
    /// Stays as the initial text until the coordinator's ApplyPrimaryAssessment replaces it with
    /// one of its fixed messages.
    /// </summary>
    public string PrimaryAssessment { get; set; } = "No issue detected";
    public HardwareFindingClassification PrimaryClassification { get; set; }
    public double OverallConfidence { get; set; }
    /// <summary>
    /// Set when this session stopped early or when an earlier session was found unfinished;
    /// InterruptionReason holds the most recent cause.
    /// </summary>
    public bool WasInterrupted { get; set; }
    public string InterruptionReason { get; set; } = "";
}
