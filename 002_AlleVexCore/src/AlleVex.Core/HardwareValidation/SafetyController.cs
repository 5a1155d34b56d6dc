/*
 * Turns one hardware telemetry snapshot, plus a verified-error count and a user stop flag, into a
 * single SafetyDecision. Evaluate passes each measurement to threshold helpers, and every helper
 * appends SafetyTriggerRecords to one list shared for that call. It then picks the trigger with
 * the highest SafetyLevel and builds the decision from it, keeping the full list for reporting.
 * The only state the controller holds is its configuration, which it reads on every call.
 */
namespace AlleVex.Core.HardwareValidation;

/// <summary>
/// Converts raw and cumulative telemetry into throttle or emergency-stop decisions.
/// </summary>
public sealed class SafetyController
{
    /// <summary>
    /// Holds all warning, throttle and emergency limits; Evaluate reads it on each call.
    /// </summary>
    private readonly HardwareSafetyConfiguration _configuration;

    public SafetyController(HardwareSafetyConfiguration configuration) => _configuration = configuration;

    /// <summary>
    /// Evaluates a snapshot.
    /// </summary>
    public SafetyDecision Evaluate(
        HardwareTelemetrySnapshot telemetry,
        int verifiedErrorCount,
        bool userCancellationRequested,
        string testPhase = "Unknown")
    {
        // Gathers every limit reached, not only the worst one, so the decision can report all of
        // them.
        var triggers = new List<SafetyTriggerRecord>();
        if (userCancellationRequested)
        {
            triggers.Add(Trigger(SafetyLevel.EmergencyStop, "manual-stop", "User requested Stop.", null, null, "request", "UI", testPhase));
        }

        // Each sensor adds at most one trigger, at its worst band reached. A missing (null)
        // reading adds none. The provider name comes from the snapshot, with a fallback text.
        AddHigh(triggers, "cpu-temperature", telemetry.CpuTemperatureC, _configuration.CpuWarningC, _configuration.CpuThrottleC, _configuration.CpuEmergencyC, "C", Provider(telemetry, "CPU temperature"), testPhase);
        AddHigh(triggers, "gpu-temperature", telemetry.GpuTemperatureC, _configuration.GpuWarningC, _configuration.GpuThrottleC, _configuration.GpuEmergencyC, "C", Provider(telemetry, "GPU temperature"), testPhase);
        AddHigh(triggers, "gpu-hotspot", telemetry.GpuHotspotC, _configuration.GpuHotspotWarningC, _configuration.GpuHotspotThrottleC, _configuration.GpuHotspotEmergencyC, "C", Provider(telemetry, "GPU hotspot"), testPhase);
        AddHigh(triggers, "vram-temperature", telemetry.GpuMemoryJunctionC, _configuration.VramWarningC, _configuration.VramThrottleC, _configuration.VramEmergencyC, "C", Provider(telemetry, "VRAM temperature"), testPhase);
        AddHigh(triggers, "nvme-temperature", telemetry.NvmeTemperatureC, _configuration.NvmeWarningC, _configuration.NvmeThrottleC, _configuration.NvmeEmergencyC, "C", Provider(telemetry, "NVMe temperature"), testPhase);

        // Memory is checked in the low direction. With warning 4, throttle 2 and emergency 1, a
        // value of 1.5 GB fails the 1 check and passes the 2 check, so it yields Throttle.
        AddLow(triggers, "available-ram", telemetry.SystemRamAvailableGb, _configuration.RamWarningGb, _configuration.RamThrottleGb, _configuration.RamEmergencyGb, "GB", "GlobalMemoryStatusEx", testPhase);
        AddLow(triggers, "commit-reserve", telemetry.CommitAvailableGb, _configuration.CommitWarningGb, _configuration.CommitThrottleGb, _configuration.CommitEmergencyGb, "GB", "GlobalMemoryStatusEx", testPhase);
        AddHigh(triggers, "system-latency", telemetry.SystemLatencyMs, _configuration.LatencyWarningMs, _configuration.LatencyThrottleMs, _configuration.LatencyEmergencyMs, "ms", Provider(telemetry, "System latency"), testPhase);
        AddHigh(triggers, "performance-drop", telemetry.PerformanceDropPercent, _configuration.PerformanceDropWarningPercent, _configuration.PerformanceDropThrottlePercent, _configuration.PerformanceDropEmergencyPercent, "%", "Validation worker", testPhase);
        AddHigh(triggers, "clock-instability", telemetry.ClockInstabilityPercent, _configuration.ClockInstabilityWarningPercent, _configuration.ClockInstabilityThrottlePercent, _configuration.ClockInstabilityEmergencyPercent, "%", Provider(telemetry, "Clock"), testPhase);

        // Comparing with true makes a null flag count as not throttling.
        if (telemetry.ThermalThrottling == true)
        {
            triggers.Add(Trigger(SafetyLevel.Throttle, "thermal-throttling", "Hardware reports thermal throttling.", 1, 1, "state", Provider(telemetry, "Throttling"), testPhase));
        }
        if (telemetry.PowerThrottling == true)
        {
            triggers.Add(Trigger(SafetyLevel.Warning, "power-throttling", "Hardware reports power-limit throttling.", 1, 1, "state", Provider(telemetry, "Throttling"), testPhase));
        }

        // A lifted >= on a null temperature gives false, so missing readings never count as high.
        // VRAM and NVMe temperatures are not part of this check.
        var anyHighTemperature = new[] { telemetry.CpuTemperatureC, telemetry.GpuTemperatureC, telemetry.GpuHotspotC }.Any(v => v >= _configuration.HighTemperatureForFanCheckC);
        // Needs all three conditions: a fan reading exists, it is below the minimum, and one of
        // the checked temperatures is high.
        if (telemetry.MinimumFanRpm is { } fan && fan < _configuration.MinimumFanRpmAtHighTemperature && anyHighTemperature)
        {
            triggers.Add(Trigger(SafetyLevel.EmergencyStop, "low-fan-high-temperature", "Fan speed is abnormally low while temperature is high.", telemetry.MinimumFanRpm, _configuration.MinimumFanRpmAtHighTemperature, "RPM", Provider(telemetry, "Fan"), testPhase));
        }

        // Event counts are widened to double and banded by AddHigh.
        AddCount(triggers, "whea-corrected", telemetry.NewWheaCorrectedEvents, _configuration.CorrectedWheaWarning, _configuration.CorrectedWheaThrottle, _configuration.CorrectedWheaEmergency, "events", "WHEA-Logger", testPhase);
        AddEmergencyCount(triggers, "whea-uncorrected", telemetry.NewWheaUncorrectedEvents, _configuration.MaxUncorrectedWheaEventsBeforeStop, "events", "WHEA-Logger", testPhase);
        AddEmergencyCount(triggers, "whea-fatal", telemetry.NewWheaFatalEvents, _configuration.MaxFatalWheaEventsBeforeStop, "events", "WHEA-Logger", testPhase);
        AddCount(triggers, "gpu-driver-resets", telemetry.NewDisplayResets, _configuration.DisplayResetsWarning, _configuration.DisplayResetsThrottle, _configuration.MaxDisplayResetsBeforeStop, "events", "Display/DxgKrnl events", testPhase);
        // The warning limit is fixed at 1, so a single new storage warning already gives at least
        // a Warning.
        AddCount(triggers, "storage-errors", telemetry.NewStorageWarnings, 1, _configuration.StorageWarningsThrottle, _configuration.StorageWarningsEmergency, "events", "Storage event log", testPhase);
        AddEmergencyCount(triggers, "controller-resets", telemetry.NewControllerResets, _configuration.ControllerResetsEmergency, "events", "StorPort/stornvme", testPhase);
        // With a limit of 1, one missing device is enough to stop.
        AddEmergencyCount(triggers, "missing-device", telemetry.MissingDeviceCount, 1, "devices", "PnP inventory", testPhase);
        AddEmergencyCount(triggers, "missing-disk", telemetry.MissingDiskCount, 1, "disks", "Storage inventory", testPhase);

        // All three counts are compared with the same limit one by one; they are not added
        // together.
        AddEmergencyCount(triggers, "ram-verification", telemetry.RamVerificationErrors, _configuration.MaxVerifiedErrorsBeforeStop, "mismatches", "RAM verifier", testPhase);
        AddEmergencyCount(triggers, "vram-verification", telemetry.VramVerificationErrors, _configuration.MaxVerifiedErrorsBeforeStop, "mismatches", "VRAM readback", testPhase);
        AddEmergencyCount(triggers, "verified-result-error", verifiedErrorCount, _configuration.MaxVerifiedErrorsBeforeStop, "mismatches", "Active test verifier", testPhase);
        if (telemetry.DiskFreeGb is { } freeDisk && freeDisk < _configuration.MinimumFreeDiskGb)
        {
            triggers.Add(Trigger(SafetyLevel.EmergencyStop, "free-disk", "Free disk space is below the safe minimum.", telemetry.DiskFreeGb, _configuration.MinimumFreeDiskGb, "GB", "DriveInfo", testPhase));
        }
        // When the stop-on-battery option is set and the machine is on battery, the run stops and
        // the battery-level bands are skipped. If the option is off, battery percent is still
        // banded even while on battery.
        if (_configuration.StopOnBatteryPower && telemetry.IsOnBattery == true)
        {
            triggers.Add(Trigger(SafetyLevel.EmergencyStop, "battery-power", "Validation is not permitted on battery power.", telemetry.BatteryPercent, 100, "%", "GetSystemPowerStatus", testPhase));
        }
        else
        {
            AddLow(triggers, "battery-level", telemetry.BatteryPercent, _configuration.BatteryWarningPercent, _configuration.BatteryThrottlePercent, _configuration.BatteryEmergencyPercent, "%", "GetSystemPowerStatus", testPhase);
        }

        // Both ages use the shared heartbeat limits. A null age is skipped.
        AddAge(triggers, "worker-heartbeat", telemetry.WorkerHeartbeatAge, testPhase);
        AddAge(triggers, "telemetry-heartbeat", telemetry.TelemetryAge, testPhase);
        // Comparing with false means an unknown (null) health state adds no trigger.
        if (telemetry.MonitoringServiceHealthy == false)
        {
            triggers.Add(Trigger(SafetyLevel.Warning, "monitoring-service", "Monitoring service is not healthy.", 0, 1, "state", "Monitoring heartbeat", testPhase));
        }

        // Sorts by the numeric order of SafetyLevel. Because OrderByDescending is stable, the
        // earliest-added trigger wins among triggers of equal level.
        var selected = triggers.OrderByDescending(t => t.Level).FirstOrDefault();
        if (selected is not null)
        {
            // ShouldThrottle and ShouldStop are set only for an exact Throttle or EmergencyStop
            // level. A Warning selection returns that Level with both flags false.
            return new SafetyDecision
            {
                Level = selected.Level,
                ShouldThrottle = selected.Level == SafetyLevel.Throttle,
                ShouldStop = selected.Level == SafetyLevel.EmergencyStop,
                Reason = selected.Message,
                Triggers = triggers
            };
        }

        // Reached only when no trigger was added. The Reason notes any telemetry error text and is
        // empty when that text is empty.
        return SafetyDecision.Continue(telemetry.Error.Length > 0 ? $"Telemetry partly unavailable: {telemetry.Error}" : "", triggers);
    }

    /// <summary>
    /// Converts the age and the three configured TimeSpans to seconds before banding. The limit id
    /// also serves as the provider name.
    /// </summary>
    private void AddAge(List<SafetyTriggerRecord> target, string id, TimeSpan? age, string phase)
    {
        if (age is null)
        {
            return;
        }
        AddHigh(target, id, age.Value.TotalSeconds, _configuration.HeartbeatWarningAge.TotalSeconds, _configuration.HeartbeatThrottleAge.TotalSeconds, _configuration.HeartbeatEmergencyAge.TotalSeconds, "seconds", id, phase);
    }

    /// <summary>
    /// Checks the bands from emergency downward, so one call adds at most one trigger. Every bound
    /// is inclusive: a value equal to the throttle limit gives Throttle. The recorded threshold is
    /// the bound that was crossed.
    /// </summary>
    private static void AddHigh(List<SafetyTriggerRecord> target, string id, double? value, double warning, double throttle, double emergency, string unit, string provider, string phase)
    {
        if (!value.HasValue)
        {
            return;
        }
        if (value >= emergency)
        {
            target.Add(Trigger(SafetyLevel.EmergencyStop, id, $"{id} reached emergency limit.", value, emergency, unit, provider, phase));
        }
        else if (value >= throttle)
        {
            target.Add(Trigger(SafetyLevel.Throttle, id, $"{id} reached throttle limit.", value, throttle, unit, provider, phase));
        }
        else if (value >= warning)
        {
            target.Add(Trigger(SafetyLevel.Warning, id, $"{id} reached warning limit.", value, warning, unit, provider, phase));
        }
    }

    /// <summary>
    /// Mirrors AddHigh with inclusive &lt;= checks. The bands are only meaningful when emergency
    /// &lt;= throttle &lt;= warning; otherwise an earlier check covers the later ones.
    /// </summary>
    private static void AddLow(List<SafetyTriggerRecord> target, string id, double? value, double warning, double throttle, double emergency, string unit, string provider, string phase)
    {
        if (!value.HasValue)
        {
            return;
        }
        if (value <= emergency)
        {
            target.Add(Trigger(SafetyLevel.EmergencyStop, id, $"{id} reached emergency low limit.", value, emergency, unit, provider, phase));
        }
        else if (value <= throttle)
        {
            target.Add(Trigger(SafetyLevel.Throttle, id, $"{id} reached throttle low limit.", value, throttle, unit, provider, phase));
        }
        else if (value <= warning)
        {
            target.Add(Trigger(SafetyLevel.Warning, id, $"{id} reached warning low limit.", value, warning, unit, provider, phase));
        }
    }

    /// <summary>
    /// The int values and limits are widened to double; null still means no reading.
    /// </summary>
    private static void AddCount(List<SafetyTriggerRecord> target, string id, int? value, int warning, int throttle, int emergency, string unit, string provider, string phase)
    {
        AddHigh(target, id, value, warning, throttle, emergency, unit, provider, phase);
    }

    /// <summary>
    /// The lifted &gt;= on a null value gives false, so no null check is needed. Only EmergencyStop
    /// is ever added. A limit of 0 would make any non-null count, even 0, stop the run.
    /// </summary>
    private static void AddEmergencyCount(List<SafetyTriggerRecord> target, string id, int? value, int emergency, string unit, string provider, string phase)
    {
        if (value >= emergency)
        {
            target.Add(Trigger(SafetyLevel.EmergencyStop, id, $"{id} reached emergency limit.", value, emergency, unit, provider, phase));
        }
    }

    /// <summary>
    /// Looks up the measurement in the snapshot's provider map, and returns the text "Unavailable
    /// provider" when it is absent.
    /// </summary>
    private static string Provider(HardwareTelemetrySnapshot telemetry, string measurement)
        => telemetry.Providers.TryGetValue(measurement, out var provider) ? provider : "Unavailable provider";

    /// <summary>
    /// Value and threshold may be null, as for a manual stop.
    /// </summary>
    private static SafetyTriggerRecord Trigger(SafetyLevel level, string id, string message, double? value, double? threshold, string unit, string provider, string phase)
        => new()
        {
            Level = level,
            LimitId = id,
            Message = message,
            CurrentValue = value,
            ThresholdValue = threshold,
            Unit = unit,
            SensorOrProvider = provider,
            TestPhase = phase
        };
}

/// <summary>
/// The result of one evaluation: the chosen level, its action flags, a reason, and every trigger
/// that fired.
/// </summary>
public sealed class SafetyDecision
{
    public SafetyLevel Level { get; init; }
    public bool ShouldStop { get; init; }
    public bool ShouldThrottle { get; init; }
    public string Reason { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public List<SafetyTriggerRecord> Triggers { get; init; } = [];

    /// <summary>
    /// Gives a Normal decision. ShouldThrottle keeps its default of false, and a null trigger list
    /// becomes empty.
    /// </summary>
    public static SafetyDecision Continue(string reason = "", List<SafetyTriggerRecord>? triggers = null)
        => new()
        {
            Level = SafetyLevel.Normal,
            ShouldStop = false,
            Reason = reason,
            Triggers = triggers ?? []
        };

    /// <summary>
    /// Gives an EmergencyStop with no triggers; Triggers keeps its empty default.
    /// </summary>
    public static SafetyDecision Stop(string reason)
        => new()
        {
            Level = SafetyLevel.EmergencyStop,
            ShouldStop = true,
            Reason = reason
        };
}
