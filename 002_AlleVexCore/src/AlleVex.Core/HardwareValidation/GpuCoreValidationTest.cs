/*
 * Validates the GPU with repeated OpenCL compute passes, each checked against CPU-computed values,
 * then a WinSAT Direct3D render if compute finished cleanly. ExecuteAsync creates the backend and
 * runs the passes, passing each telemetry snapshot and the mismatch count to a SafetyController.
 * It disposes the backend before the result is built. Build and Unable are shared helpers that
 * turn the gathered lists and the safety decision into a HardwareTestResult. Reported progress
 * runs from 0 to 90 percent during compute, is 92 for the render and 100 on completion.
 */
using System.Diagnostics;

namespace AlleVex.Core.HardwareValidation;

/// <summary>
/// Deterministic OpenCL compute passes on the GPU with every result read back and verified, plus a WinSAT Direct3D render when available.
/// </summary>
public sealed class GpuCoreValidationTest : IHardwareValidationTest
{
    /// <summary>
    /// Rounds per element in every pass, handed to RunCompute and quoted in the progress message.
    /// </summary>
    private const int RoundsPerPass = 500;
    public string TestId => "gpu-opencl-compute-render";
    public string DisplayName => "GPU Compute + Render Validation";
    public HardwareComponent Component => HardwareComponent.GpuCore;

    public Task<TestCompatibilityResult> CheckCompatibilityAsync(CancellationToken token) => CheckOpenClAsync(token);

    /// <summary>
    /// Opens a backend only to prove that OpenCL works, then disposes it at once; TryCreate's
    /// reason text is reported either way.
    /// </summary>
    internal static Task<TestCompatibilityResult> CheckOpenClAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!OpenClGpuBackend.TryCreate(out var backend, out var reason))
            return Task.FromResult(TestCompatibilityResult.Unsupported(reason, "OpenCL GPU workload"));
        // The null-conditional call tolerates a null backend even when TryCreate reported success.
        backend?.Dispose();
        return Task.FromResult(TestCompatibilityResult.Supported(reason));
    }

    public async Task<HardwareTestResult> ExecuteAsync(HardwareTestContext context, IProgress<HardwareTestProgress> progress, CancellationToken token)
    {
        // Local start time, also used as the lower bound for the event search after the run.
        var started = DateTime.Now;
        // A failed create, or a success with no backend, ends the test as UnableToVerify before
        // any load runs.
        if (!OpenClGpuBackend.TryCreate(out var backend, out var reason) || backend is null)
            return Unable(this, context, started, reason);
        // Quick runs 8 passes, Extended runs 60, and any other profile runs 24.
        var passes = context.Options.Profile switch { HardwareValidationProfile.Quick => 8, HardwareValidationProfile.Extended => 60, _ => 24 };
        var mismatches = new List<VerificationMismatch>(); var checks = new List<string>(); var warnings = new List<string>(); var telemetry = new List<HardwareTelemetrySnapshot>();
        // decision starts as Continue, so the checks after the loop see no stop unless a pass
        // produced one.
        var safety = new SafetyController(context.Safety); var decision = SafetyDecision.Continue();
        using var collector = new TelemetryCollector();
        ulong verifiedBytes = 0;
        try
        {
            for (var pass = 0; pass < passes; pass++)
            {
                token.ThrowIfCancellationRequested();
                // Coarse progress before each pass is pass * 90 / passes; index 2 of 24 reports
                // 7.5 percent.
                progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "OpenCL compute", Percent = pass * 90d / passes, Message = $"Pass {pass + 1}/{passes} on {backend.DeviceName}: {RoundsPerPass} rounds per element, every result read back.", CompletedChecks = pass, TotalChecks = passes, Telemetry = telemetry.LastOrDefault() });
                // Copies the loop variable because the Progress callback can run after the for
                // loop has advanced it.
                var current = pass;
                // In-pass progress maps p from 0 to 100 onto that pass's slice: index 2 at p = 50
                // with 24 passes gives (2 + 0.5) * 90 / 24 = 9.375 percent.
                var passProgress = new Progress<double>(p => progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "OpenCL compute", Percent = (current + p / 100d) * 90d / passes, Message = $"Pass {current + 1}/{passes} on {backend.DeviceName}", CompletedChecks = current, TotalChecks = passes }));
                // RunCompute is synchronous, so it runs on the thread pool; the token can cancel
                // it and also keep the task from starting.
                var result = await Task.Run(() => backend.RunCompute(RoundsPerPass, passProgress, token), token);
                verifiedBytes += result.BytesVerified;
                mismatches.AddRange(result.Mismatches);
                // Check descriptions come only from the first pass, so repeated passes do not
                // duplicate them.
                if (pass == 0) checks.AddRange(result.Checks);
                var snapshot = await collector.ReadAsync(token); telemetry.Add(snapshot);
                // Safety sees the running total of mismatches and the cancellation state along
                // with the new snapshot.
                decision = safety.Evaluate(snapshot, mismatches.Count, token.IsCancellationRequested, "OpenCL compute");
                // The first mismatch ends the loop, because one verified error is enough to fail,
                // so later passes are skipped.
                if (decision.ShouldStop || mismatches.Count > 0) break;
                // A throttle decision pauses for 750 ms and then goes on to the next pass instead
                // of stopping.
                if (decision.ShouldThrottle) await Task.Delay(750, token);
            }
        }
        finally { backend.Dispose(); }
        // Not reached when cancellation threw inside the loop; here the backend is already
        // disposed and only its DeviceName is read.
        checks.Add($"{verifiedBytes:N0} bytes of GPU compute results verified on {backend.DeviceName}");
        // The render step runs only after a compute phase with no mismatch and no safety stop.
        if (!decision.ShouldStop && mismatches.Count == 0)
        {
            progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Direct3D render", Percent = 92, Message = "Running the WinSAT Direct3D render assessment when available.", CompletedChecks = passes, TotalChecks = passes });
            await RunWinSatAsync(checks, warnings, token);
        }
        // A mismatch outranks a safety stop, which outranks a pass; cancellation leaves as an
        // exception instead of setting a status.
        var status = mismatches.Count > 0 ? HardwareTestStatus.Failed : decision.ShouldStop ? HardwareTestStatus.SafetyStopped : HardwareTestStatus.Passed;
        // Reproducibility is 1 on failure, which Build maps to Intermittent because only values
        // above 1 count as Reproducible.
        var final = Build(this, context, started, status, mismatches, checks, warnings, telemetry, decision, mismatches.Count > 0 ? 1 : 0,
            $"{passes} deterministic OpenCL compute passes with full readback verification; WinSAT Direct3D render when available",
            "Controlled GPU compute load",
            "The OpenCL kernel exercises the compute units and readback path; it requires the GPU driver's OpenCL runtime and does not cover every render or video-engine feature.",
            "A deterministic GPU compute result differed from its independent CPU-computed value.");
        final.AlternativeCauses.AddRange(["GPU core", "unstable GPU overclock or undervolt", "GPU driver or OpenCL runtime", "PCIe link", "power delivery", "internal tool failure"]);
        // Windows events between the start time and the result's end time are added as further
        // evidence.
        final.Evidence.AddRange(await new EventCorrelationEngine().CollectHardwareEventsAsync(started, final.EndedAt, TestId, context.SessionId, context.Options.ConfigurationId, token));
        progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Complete", Percent = 100, Message = final.Status.ToString(), VerifiedErrors = mismatches.Count, CompletedChecks = checks.Count, TotalChecks = passes, Telemetry = telemetry.LastOrDefault(), Warnings = warnings });
        return final;
    }

    /// <summary>
    /// Runs winsat d3d under a three-minute limit linked to the caller's token. A zero exit adds a
    /// check and any other outcome adds a warning, so a missing or failing WinSAT never fails the
    /// test.
    /// </summary>
    private static async Task RunWinSatAsync(List<string> checks, List<string> warnings, CancellationToken token)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo { FileName = "winsat.exe", Arguments = "d3d", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })
                ?? throw new InvalidOperationException("winsat.exe did not start.");
            // Both streams are read concurrently while waiting, so a full output pipe cannot stall
            // the process before it exits.
            var output = process.StandardOutput.ReadToEndAsync(token); var error = process.StandardError.ReadToEndAsync(token);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromMinutes(3));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch { } throw; }
            await Task.WhenAll(output, error);
            if (process.ExitCode == 0) checks.Add("WinSAT Direct3D render assessment completed");
            else warnings.Add($"WinSAT Direct3D render returned exit code {process.ExitCode}; it needs administrator rights and an active display.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            // Catches start failures and errors from WinSAT itself. It also catches the
            // three-minute timeout, which is an OperationCanceledException while the caller's
            // token is still live. A cancellation by the caller does not match the filter and
            // propagates.
            warnings.Add($"WinSAT Direct3D render unavailable: {ex.Message}");
        }
    }

    /// <summary>
    /// Any mismatch gives LikelyHardwareFault with confidence 80; otherwise a SafetyStopped status
    /// gives SafetyStopped, and anything else gives NoIssueDetected with confidence 0. RunCount is
    /// the number of check strings, not the number of passes.
    /// </summary>
    internal static HardwareTestResult Build(IHardwareValidationTest test, HardwareTestContext context, DateTime started, HardwareTestStatus status, List<VerificationMismatch> mismatches, List<string> checks, List<string> warnings, List<HardwareTelemetrySnapshot> telemetry, SafetyDecision decision, int reproducibility, string workload, string intensity, string limitation, string mismatchDescription)
    {
        var failed = mismatches.Count > 0;
        // Peak temperature is the highest GPU core, hotspot or memory-junction reading across all
        // snapshots; with no readings, Max over nullable values gives null.
        var result = new HardwareTestResult
        {
            TestId = test.TestId, DisplayName = test.DisplayName, Component = test.Component, StartedAt = started, EndedAt = DateTime.Now,
            ConfigurationId = context.Options.ConfigurationId, Status = status,
            Classification = failed ? HardwareFindingClassification.LikelyHardwareFault : status == HardwareTestStatus.SafetyStopped ? HardwareFindingClassification.SafetyStopped : HardwareFindingClassification.NoIssueDetected,
            Workload = workload, Intensity = intensity, RunCount = checks.Count, VerifiedMismatches = mismatches.Count, Warnings = warnings.Count,
            PeakTemperatureC = telemetry.SelectMany(t => new[] { t.GpuTemperatureC, t.GpuHotspotC, t.GpuMemoryJunctionC }).Where(v => v.HasValue).Max(),
            Confidence = failed ? 80 : 0,
            Reproducibility = !failed ? HardwareReproducibility.NotReproduced : reproducibility > 1 ? HardwareReproducibility.Reproducible : HardwareReproducibility.Intermittent,
            SafetyStopReason = status == HardwareTestStatus.SafetyStopped ? decision.Reason : "",
            Limitation = limitation
        };
        // The result's collections receive copies of the items in the caller's lists, together
        // with the safety triggers.
        result.Mismatches.AddRange(mismatches); result.CompletedChecks.AddRange(checks); result.WarningsDetail.AddRange(warnings); result.Telemetry.AddRange(telemetry); result.SafetyTriggers.AddRange(decision.Triggers);
        // Only the first mismatch becomes evidence, with its phase, offset and values; every
        // mismatch is still kept in Mismatches.
        if (failed)
            result.Evidence.Add(new HardwareEvidence { EvidenceId = $"{test.TestId}-mismatch-{Guid.NewGuid():N}", Timestamp = result.EndedAt, Source = test.TestId, Component = test.Component, TestId = test.TestId, Kind = HardwareEvidenceKind.Observed, Severity = HardwareEvidenceSeverity.High, Reliability = .95, Reproducibility = reproducibility, ObservedValue = $"{mismatches[0].Phase} offset {mismatches[0].Offset}: {mismatches[0].Actual}", ExpectedValue = mismatches[0].Expected, Unit = "verified mismatch", SessionId = context.SessionId, ConfigurationId = context.Options.ConfigurationId, Description = mismatchDescription });
        return result;
    }

    /// <summary>
    /// Result for a test that could not start: no checks, telemetry or mismatches, with the reason
    /// carried as Limitation.
    /// </summary>
    internal static HardwareTestResult Unable(IHardwareValidationTest test, HardwareTestContext context, DateTime started, string reason) => new()
    {
        TestId = test.TestId, DisplayName = test.DisplayName, Component = test.Component, StartedAt = started, EndedAt = DateTime.Now,
        ConfigurationId = context.Options.ConfigurationId, Status = HardwareTestStatus.UnableToVerify,
        Classification = HardwareFindingClassification.UnableToVerify, Limitation = reason
    };
}
