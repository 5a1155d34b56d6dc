/*
 * Takes up to five live telemetry samples about half a second apart, with no artificial load. Each
 * sample is checked by the safety controller, and sampling stops early when it says to stop. The
 * test passes when any sample holds any CPU, GPU or NVMe temperature, and reports the peak
 * temperature across all samples. The listed providers and unavailable measurements come from the
 * last sample only.
 */
using System.Management;

namespace AlleVex.Core.HardwareValidation;

public sealed class ThermalValidationTest : IHardwareValidationTest
{
    public string TestId => "thermal-telemetry-validation";
    public string DisplayName => "Thermal and Sensor Validation";
    public HardwareComponent Component => HardwareComponent.Thermal;
    public Task<TestCompatibilityResult> CheckCompatibilityAsync(CancellationToken token) { token.ThrowIfCancellationRequested(); return Task.FromResult(TestCompatibilityResult.Supported("Windows/vendor sensor providers will be queried. Missing values remain Unavailable.")); }

    public async Task<HardwareTestResult> ExecuteAsync(HardwareTestContext context, IProgress<HardwareTestProgress> progress, CancellationToken token)
    {
        var started = DateTime.Now;
        var telemetrySamples = new List<HardwareTelemetrySnapshot>();
        var safety = new SafetyController(context.Safety);
        // This initial value is replaced by the first sample's decision, so the result reflects
        // the last evaluated sample.
        SafetyDecision decision = SafetyDecision.Continue();
        for (int i = 0; i < 5; i++)
        {
            var telemetry = await new TelemetryCollector().ReadAsync(token); telemetrySamples.Add(telemetry);
            // The mismatch count is always zero here, because the test only reads sensors and
            // verifies no data.
            decision = safety.Evaluate(telemetry, 0, token.IsCancellationRequested, $"Sensor sample {i + 1}");
            // Progress advances 20 percent per sample, reaching 100 on the fifth.
            progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Sensor read", Percent = (i + 1) * 20, Message = $"Available providers: {string.Join(", ", telemetry.Providers.Values.Distinct())}. Unavailable: {string.Join(", ", telemetry.UnavailableMeasurements)}", Telemetry = telemetry });
            // The delay also observes the token, so cancellation during the pause throws out of
            // the test.
            if (decision.ShouldStop) break; await Task.Delay(500, token);
        }
        // A single temperature value in any sample is enough for a pass; otherwise the result is
        // UnableToVerify.
        bool available = telemetrySamples.Any(s => new double?[] { s.CpuTemperatureC, s.GpuTemperatureC, s.GpuHotspotC, s.GpuMemoryJunctionC, s.NvmeTemperatureC }.Any(v => v.HasValue));
        // Max over nullable values returns null when no sample had a temperature, so the peak
        // stays unset instead of throwing.
        var result = new HardwareTestResult { TestId = TestId, DisplayName = DisplayName, Component = Component, StartedAt = started, EndedAt = DateTime.Now, ConfigurationId = context.Options.ConfigurationId, Status = decision.ShouldStop ? HardwareTestStatus.SafetyStopped : available ? HardwareTestStatus.Passed : HardwareTestStatus.UnableToVerify, Classification = decision.ShouldStop ? HardwareFindingClassification.SafetyStopped : available ? HardwareFindingClassification.NoIssueDetected : HardwareFindingClassification.UnableToVerify, Workload = "Five live sensor/provider reads", Intensity = "No artificial load", RunCount = telemetrySamples.Count, PeakTemperatureC = telemetrySamples.SelectMany(s => new[] { s.CpuTemperatureC, s.GpuTemperatureC, s.GpuHotspotC, s.GpuMemoryJunctionC, s.NvmeTemperatureC }).Where(v => v.HasValue).Max(), SafetyStopReason = decision.ShouldStop ? decision.Reason : "", Limitation = "Sensor coverage depends on data exposed by Windows, the GPU vendor, firmware, or an installed LibreHardwareMonitor/OpenHardwareMonitor provider. No kernel access is bypassed." };
        result.Telemetry.AddRange(telemetrySamples); result.SafetyTriggers.AddRange(decision.Triggers); result.CompletedChecks.AddRange(telemetrySamples.LastOrDefault()?.Providers.Select(p => p.Key + ": " + p.Value) ?? Enumerable.Empty<string>()); result.WarningsDetail.AddRange(telemetrySamples.LastOrDefault()?.UnavailableMeasurements.Select(v => v + ": Unavailable") ?? Enumerable.Empty<string>());
        return result;
    }
}
