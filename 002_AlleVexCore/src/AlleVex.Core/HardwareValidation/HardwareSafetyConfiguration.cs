namespace AlleVex.Core.HardwareValidation;

public sealed class HardwareSafetyConfiguration
{
    /// <summary>
    /// Each call returns a new instance, and the properties are init-only, so overrides must be set
    /// in an object initializer at construction and cannot change afterwards.
    /// </summary>
    public static HardwareSafetyConfiguration CreateDefault() => new();

    // CPU limits. Exact model-specific Tjmax is still generally hidden by Windows;
    // these are conservative software thresholds, not sensor datasheet values.
    public double CpuWarningC { get; init; } = 85;
    /// <summary>
    /// Temperature tiers rise from warning to throttle to emergency, so edits should keep warning
    /// below throttle below emergency.
    /// </summary>
    public double CpuThrottleC { get; init; } = 90;
    public double CpuEmergencyC { get; init; } = 95;

    // GPU core limits, kept conservative to preserve safety headroom.
    public double GpuWarningC { get; init; } = 80;
    public double GpuThrottleC { get; init; } = 84;
    public double GpuEmergencyC { get; init; } = 88;

    // GPU hotspot is not the headline core temperature; the junction is usually hotter.
    public double GpuHotspotWarningC { get; init; } = 95;
    public double GpuHotspotThrottleC { get; init; } = 100;
    public double GpuHotspotEmergencyC { get; init; } = 105;

    // No universal software-exposed VRAM limit. Windows often does not expose VRAM sensors,
    // so this is an optional future value from HWiNFO/vendor integration only.
    public double VramWarningC { get; init; } = 90;
    public double VramThrottleC { get; init; } = 100;
    public double VramEmergencyC { get; init; } = 108;

    // NVMe is a safety stop risk, but not a blanket AHCI/SATA rule.
    public double NvmeWarningC { get; init; } = 70;
    public double NvmeThrottleC { get; init; } = 75;
    public double NvmeEmergencyC { get; init; } = 82;

    // Error limits are configurable because some diagnostics may intentionally want more evidence.
    // Default is conservative: any verified memory/workload error blocks further stress testing.
    public int MaxVerifiedErrorsBeforeStop { get; init; } = 1;
    /// <summary>
    /// Display-reset counts step up one at a time: 1 warns, 2 throttles, 3 stops.
    /// </summary>
    public int DisplayResetsWarning { get; init; } = 1;
    public int DisplayResetsThrottle { get; init; } = 2;
    public int MaxDisplayResetsBeforeStop { get; init; } = 3;
    public int CorrectedWheaWarning { get; init; } = 1;
    public int CorrectedWheaThrottle { get; init; } = 3;
    public int CorrectedWheaEmergency { get; init; } = 10;

    public int MaxUncorrectedWheaEventsBeforeStop { get; init; } = 1;
    public int MaxFatalWheaEventsBeforeStop { get; init; } = 1;
    public int StorageWarningsThrottle { get; init; } = 5;
    public int StorageWarningsEmergency { get; init; } = 10;
    public int ControllerResetsEmergency { get; init; } = 3;

    public double MinimumFreeDiskGb { get; init; } = 5;
    /// <summary>
    /// Free-RAM tiers run downward (2 GB warning, 1 GB throttle, 0.5 GB emergency) because less
    /// free memory is worse, so edits should keep them in that order.
    /// </summary>
    public double RamWarningGb { get; init; } = 2;
    public double RamThrottleGb { get; init; } = 1;
    public double RamEmergencyGb { get; init; } = .5;
    // Commit space is the most important memory pressure indicator on Windows.
    // When committed bytes approach the page file limit, the system may terminate processes.
    public double CommitWarningGb { get; init; } = 3;
    /// <summary>
    /// Commit tiers descend the same way: 3 GB, then 1.5 GB, then 0.75 GB.
    /// </summary>
    public double CommitThrottleGb { get; init; } = 1.5;
    public double CommitEmergencyGb { get; init; } = 0.75;
    public double HighTemperatureForFanCheckC { get; init; } = 80;
    public double MinimumFanRpmAtHighTemperature { get; init; } = 300;
    /// <summary>
    /// Battery tiers also descend: 30%, then 15%, then 5%.
    /// </summary>
    public double BatteryWarningPercent { get; init; } = 30;
    public double BatteryThrottlePercent { get; init; } = 15;
    public double BatteryEmergencyPercent { get; init; } = 5;
    public double LatencyWarningMs { get; init; } = 100;
    public double LatencyThrottleMs { get; init; } = 250;
    public double LatencyEmergencyMs { get; init; } = 1000;
    public double PerformanceDropWarningPercent { get; init; } = 30;
    public double PerformanceDropThrottlePercent { get; init; } = 50;
    public double PerformanceDropEmergencyPercent { get; init; } = 70;
    public double ClockInstabilityWarningPercent { get; init; } = 10;
    public double ClockInstabilityThrottlePercent { get; init; } = 20;
    public double ClockInstabilityEmergencyPercent { get; init; } = 40;
    /// <summary>
    /// Heartbeat ages double at each tier: 15 s, 30 s, 60 s.
    /// </summary>
    public TimeSpan HeartbeatWarningAge { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan HeartbeatThrottleAge { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan HeartbeatEmergencyAge { get; init; } = TimeSpan.FromSeconds(60);
    public bool StopOnBatteryPower { get; init; } = true;
}
