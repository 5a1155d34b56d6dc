/*
 * Runs the VRAM test on the OpenCL backend in three steps: a telemetry snapshot and safety check
 * before allocation, the backend's pattern run on a thread-pool thread, then a second snapshot
 * evaluated together with the mismatch count. The status is Failed for any mismatch, otherwise
 * SafetyStopped if the second decision says stop, otherwise Passed. The compatibility check and
 * result building come from GpuCoreValidationTest, and hardware events found over the test window
 * are appended as evidence.
 */
namespace AlleVex.Core.HardwareValidation;

/// <summary>
/// Eight patterns written into a real GPU buffer, every byte read back, and the first mismatch retested at the same offset.
/// </summary>
public sealed class VramValidationTest : IHardwareValidationTest
{
    public string TestId => "gpu-vram-pattern-readback";
    public string DisplayName => "GPU VRAM Pattern Readback Validation";
    public HardwareComponent Component => HardwareComponent.GpuVram;

    public Task<TestCompatibilityResult> CheckCompatibilityAsync(CancellationToken token) => GpuCoreValidationTest.CheckOpenClAsync(token);

    public async Task<HardwareTestResult> ExecuteAsync(HardwareTestContext context, IProgress<HardwareTestProgress> progress, CancellationToken token)
    {
        var started = DateTime.Now;
        // When the backend cannot be created, the result says why the test could not run, with no
        // telemetry taken.
        if (!OpenClGpuBackend.TryCreate(out var backend, out var reason) || backend is null)
            return GpuCoreValidationTest.Unable(this, context, started, reason);
        using var releaseOnExit = backend; // on every way out, also a cancelled or failed first telemetry read; the finally below releases it early, and Dispose is idempotent
        using var collector = new TelemetryCollector();
        var safety = new SafetyController(context.Safety);
        var telemetry = new List<HardwareTelemetrySnapshot> { await collector.ReadAsync(token) };
        // Zero errors so far, since nothing has been allocated yet.
        var decision = safety.Evaluate(telemetry[0], 0, token.IsCancellationRequested, "VRAM before allocation");
        if (decision.ShouldStop)
        {
            // Stopped before allocation: the result holds only the first snapshot and no
            // mismatches or checks.
            return GpuCoreValidationTest.Build(this, context, started, HardwareTestStatus.SafetyStopped, [], [], [], telemetry, decision, 0, "VRAM pattern readback not started", "None", decision.Reason, "");
        }
        GpuBackendResult result;
        try
        {
            // Maps backend progress to 95% of the bar and to eight checks of 12.5 each: a backend
            // value of 50 gives Percent 47.5 and 4 of 8 checks done.
            var patternProgress = new Progress<double>(p => progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "VRAM patterns", Percent = p * .95, Message = $"Writing and reading back {context.Options.VramAllocationPercent}% of the reported VRAM on {backend.DeviceName}.", CompletedChecks = (int)Math.Round(p / 12.5), TotalChecks = 8 }));
            progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "VRAM patterns", Percent = 0, Message = $"Allocating the VRAM buffer on {backend.DeviceName}.", TotalChecks = 8, Telemetry = telemetry[0] });
            // Task.Run keeps the blocking backend call off the caller's thread.
            result = await Task.Run(() => backend.RunVramPatterns(context.Options.VramAllocationPercent, patternProgress, token), token);
        }
        finally { backend.Dispose(); }
        // The second snapshot is taken after the backend has been released by the finally above.
        telemetry.Add(await collector.ReadAsync(token));
        decision = safety.Evaluate(telemetry[^1], result.Mismatches.Count, token.IsCancellationRequested, "VRAM after readback");
        var first = result.Mismatches.FirstOrDefault();
        // Reproduced means a later mismatch from a "VRAM retest" phase at the first mismatch's
        // offset; it is passed to Build as 2 instead of 1.
        var reproduced = first is not null && result.Mismatches.Skip(1).Any(m => m.Phase.StartsWith("VRAM retest", StringComparison.Ordinal) && m.Offset == first.Offset);
        var checks = result.Checks.Append($"{result.BytesVerified:N0} bytes of VRAM buffer verified per pattern on {result.DeviceName}").ToList();
        // A mismatch outranks a safety stop, so a run that found errors reads Failed even when the
        // second decision also says stop.
        var status = result.Mismatches.Count > 0 ? HardwareTestStatus.Failed : decision.ShouldStop ? HardwareTestStatus.SafetyStopped : HardwareTestStatus.Passed;
        // BytesVerified / 1048576 gives whole MiB: 3221225472 bytes is reported as 3,072 MiB.
        var final = GpuCoreValidationTest.Build(this, context, started, status, result.Mismatches, checks, [], telemetry, decision, reproduced ? 2 : 1,
            $"Eight VRAM patterns across {result.BytesVerified / 1048576UL:N0} MiB with full readback and same-offset retest",
            "Bounded by the requested VRAM share and the driver's safe allocation size",
            "Only the allocated VRAM buffer was tested; the driver may relocate it and memory used by the desktop or other programs remains outside this test.",
            reproduced ? "A VRAM readback mismatch reproduced at the same offset on retest." : "A VRAM readback mismatch was observed once and did not reproduce at the same offset.");
        final.AlternativeCauses.AddRange(["GPU VRAM", "GPU memory controller", "unstable VRAM overclock", "GPU driver or OpenCL runtime", "cooling"]);
        // Hardware events between the start time and EndedAt, tagged with the test, session and
        // configuration, become evidence.
        final.Evidence.AddRange(await new EventCorrelationEngine().CollectHardwareEventsAsync(started, final.EndedAt, TestId, context.SessionId, context.Options.ConfigurationId, token));
        // The final report carries the last snapshot and the mismatch count as verified errors.
        progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Complete", Percent = 100, Message = final.Status.ToString(), VerifiedErrors = result.Mismatches.Count, CompletedChecks = checks.Count, TotalChecks = 8, Telemetry = telemetry[^1] });
        return final;
    }
}
