/*
 * Runs a timed CPU, GPU or combined compute load while a monitor loop samples telemetry and asks a
 * safety controller whether to continue, pause or stop. The load workers and the monitor share a
 * linked cancellation source, a throttle gate the workers block on, and the mismatch results the
 * workers fill. ExecuteAsync starts the workers and polls until they finish or a stop is decided.
 * In a finally block it cancels and drains them before disposing the GPU backend. It then merges
 * mismatches, telemetry, safety triggers and correlated system events into one result.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace AlleVex.Core.HardwareValidation;

/// <summary>
/// Controlled, attributable PSU stress using a real CPU and/or GPU load. It never claims a direct PSU voltage reading.
/// </summary>
public sealed class PowerDeliveryValidationTest : IHardwareValidationTest
{
    /// <summary>
    /// Fixed at construction; selects which workers run, which compatibility check applies, and the
    /// test id and labels.
    /// </summary>
    private readonly PowerLoadMode _mode;

    public PowerDeliveryValidationTest(PowerLoadMode mode = PowerLoadMode.CpuOnly) => _mode = mode;
    /// <summary>
    /// Lower-cases the enum name, so CpuOnly gives "power-delivery-cpuonly".
    /// </summary>
    public string TestId => "power-delivery-" + _mode.ToString().ToLowerInvariant();
    public string DisplayName => $"Power Delivery {_mode}";
    public HardwareComponent Component => HardwareComponent.PowerDelivery;

    public Task<TestCompatibilityResult> CheckCompatibilityAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A CPU-only load is reported supported at once; GPU-only and combined loads defer to the
        // OpenCL availability check.
        if (_mode == PowerLoadMode.CpuOnly) return Task.FromResult(TestCompatibilityResult.Supported("Verified CPU-only load is available."));
        return GpuCoreValidationTest.CheckOpenClAsync(token);
    }

    public async Task<HardwareTestResult> ExecuteAsync(HardwareTestContext context, IProgress<HardwareTestProgress> progress, CancellationToken token)
    {
        var started = DateTime.Now;
        // Combined mode needs explicit approval in the options; without it the test returns
        // UnableToVerify before any load starts.
        if (_mode == PowerLoadMode.Combined && !context.Options.AllowCombinedCpuGpuPowerTest)
            return Unable(context, started, "Combined CPU/GPU load was not explicitly approved.");
        // Linked to the caller's token so either the caller or a safety stop can cancel the
        // workers.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Starts signalled so workers run at once; resetting it makes each worker block at its
        // next gate wait until it is set again.
        using var throttleGate = new ManualResetEventSlim(true);
        // Quick runs 10 seconds, Extended 60, and any other profile 30.
        var duration = TimeSpan.FromSeconds(context.Options.Profile == HardwareValidationProfile.Quick ? 10 : context.Options.Profile == HardwareValidationProfile.Extended ? 60 : 30);
        // Filled from several CPU worker threads, which lock it before adding.
        var cpuErrors = new List<VerificationMismatch>();
        Task? cpuTask = null, gpuTask = null;
        GpuBackendResult? gpuResult = null;
        OpenClGpuBackend? backend = null;
        if (_mode is PowerLoadMode.CpuOnly or PowerLoadMode.Combined)
            cpuTask = Task.Run(() => RunCpuLoad(duration, cpuErrors, throttleGate, linked.Token), linked.Token);
        if (_mode is PowerLoadMode.GpuOnly or PowerLoadMode.Combined)
        {
            // If OpenCL can't be set up, the linked source is cancelled first so a CPU load
            // already started in combined mode stops, then UnableToVerify is returned with the
            // backend's reason.
            if (!OpenClGpuBackend.TryCreate(out backend, out var reason) || backend == null)
            {
                linked.Cancel();
                return Unable(context, started, reason);
            }
            // The callback replaces gpuResult with each batch's result, so the monitor and the
            // report see only the latest batch.
            gpuTask = Task.Run(() => RunGpuLoad(backend, duration, r => gpuResult = r, throttleGate, linked.Token), linked.Token);
        }
        // Only the workers that were actually started are watched and awaited.
        var running = new[] { cpuTask, gpuTask }.Where(t => t != null).Cast<Task>().ToArray();
        var snapshots = new List<HardwareTelemetrySnapshot>();
        var safety = new SafetyController(context.Safety);
        SafetyDecision decision = SafetyDecision.Continue("");
        try
        {
            // Each pass takes one telemetry sample, re-evaluates safety with the running mismatch
            // total and reports progress; a pass lasts at least 500 ms, or about 2 s while
            // throttling.
            while (running.Any(t => !t.IsCompleted))
            {
                token.ThrowIfCancellationRequested();
                var snapshot = await new TelemetryCollector().ReadAsync(token);
                snapshots.Add(snapshot);
                var errorCount = cpuErrors.Count + (gpuResult?.Mismatches.Count ?? 0);
                decision = safety.Evaluate(snapshot, errorCount, token.IsCancellationRequested, $"{_mode} load");
                // Percent is elapsed time over planned duration, capped at 95 until the final
                // report sets 100: 15 s into a 30 s run gives 50, and an overrun stays at 95.
                progress.Report(new HardwareTestProgress
                {
                    TestId = TestId,
                    DisplayName = DisplayName,
                    Phase = $"{_mode} load",
                    Percent = Math.Min(95, (DateTime.Now - started).TotalMilliseconds / duration.TotalMilliseconds * 100),
                    Message = decision.ShouldThrottle ? "Throttle limit active: workload paused for cooldown." : "Monitoring temperatures, throttling, WHEA, resets, devices, heartbeat and power indicators.",
                    Telemetry = snapshot,
                    VerifiedErrors = cpuErrors.Count + (gpuResult?.Mismatches.Count ?? 0),
                    Warnings = decision.Triggers.Where(t => t.Level >= SafetyLevel.Warning).Select(t => t.Message).ToList()
                });
                // On stop, cancel the workers and open the gate so none stays parked waiting on
                // it.
                if (decision.ShouldStop)
                {
                    linked.Cancel();
                    throttleGate.Set();
                    break;
                }
                if (decision.ShouldThrottle)
                {
                    // Throttling pauses the workers for a 1.5 s cooldown, then resumes them before
                    // the normal 500 ms poll delay.
                    throttleGate.Reset();
                    await Task.Delay(1500, token);
                    throttleGate.Set();
                }
                await Task.Delay(500, token);
            }
            // A safety stop cancels the workers, so their cancellation is expected and swallowed
            // here; any other cancellation propagates.
            try { await Task.WhenAll(running); }
            catch (OperationCanceledException) when (decision.ShouldStop) { }
        }
        finally
        {
            // Leaving early (cancellation, a failed telemetry read) stops the load and waits for it first, so the backend and gate are not disposed under it.
            linked.Cancel();
            // Opening the gate wakes workers blocked on it so they can observe the cancellation
            // and finish.
            throttleGate.Set();
            // Worker exceptions are ignored here because the outcome is already decided by the
            // loop or by the exception leaving it.
            try { await Task.WhenAll(running); } catch { }
            // The backend is disposed only after the GPU worker has finished with it.
            backend?.Dispose();
        }
        // Collects hardware events logged between the start time and now for this test, session
        // and configuration.
        var events = await new EventCorrelationEngine().CollectHardwareEventsAsync(started, DateTime.Now, TestId, context.SessionId, context.Options.ConfigurationId, token);
        var mismatchCount = cpuErrors.Count + (gpuResult?.Mismatches.Count ?? 0);
        // A finding is any verified mismatch, a safety stop, or a correlated event of Medium
        // severity or above.
        bool finding = mismatchCount > 0 || decision.ShouldStop || events.Any(e => e.Severity >= HardwareEvidenceSeverity.Medium);
        // A safety stop outranks Failed, and confidence is 40 for any finding, otherwise 0. Reset
        // and WHEA counts come from the last snapshot only. PeakTemperatureC is the highest CPU,
        // GPU or hotspot reading across all snapshots, or null if none had a value.
        var result = new HardwareTestResult
        {
            TestId = TestId, DisplayName = DisplayName, Component = Component, StartedAt = started, EndedAt = DateTime.Now,
            ConfigurationId = context.Options.ConfigurationId,
            Status = decision.ShouldStop ? HardwareTestStatus.SafetyStopped : finding ? HardwareTestStatus.Failed : HardwareTestStatus.Passed,
            Classification = finding ? HardwareFindingClassification.SuspectedInstability : HardwareFindingClassification.NoIssueDetected,
            Workload = $"Real {_mode} workload with continuous safety telemetry",
            Intensity = _mode == PowerLoadMode.Combined ? "High combined load with explicit consent" : "Controlled component-only load",
            RunCount = 1,
            VerifiedMismatches = mismatchCount,
            DriverResets = snapshots.LastOrDefault()?.NewDisplayResets ?? 0,
            WheaEvents = snapshots.LastOrDefault()?.NewWheaEvents ?? 0,
            PeakTemperatureC = snapshots.SelectMany(s => new double?[] { s.CpuTemperatureC, s.GpuTemperatureC, s.GpuHotspotC }).Where(v => v.HasValue).Max(),
            SafetyStopReason = decision.ShouldStop ? decision.Reason : "",
            Confidence = finding ? 40 : 0,
            Limitation = "Software cannot directly prove a PSU defect. This result only reports observed instability indicators during the selected load; CPU, GPU, motherboard, cooling, firmware and drivers remain alternative causes.",
        };
        // CPU mismatches come first, then those of the latest GPU batch along with its completed
        // checks.
        result.Mismatches.AddRange(cpuErrors);
        if (gpuResult != null) { result.Mismatches.AddRange(gpuResult.Mismatches); result.CompletedChecks.AddRange(gpuResult.Checks); }
        result.Telemetry.AddRange(snapshots);
        result.SafetyTriggers.AddRange(decision.Triggers);
        result.Evidence.AddRange(events);
        // The same fixed list of alternative causes is attached whether or not a finding was made.
        result.AlternativeCauses.AddRange(["CPU/GPU instability", "motherboard VRM", "cooling", "firmware/BIOS", "driver reset", "PSU/power delivery"]);
        progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Complete", Percent = 100, Message = finding ? "Instability indicators observed; cause not proven." : "No instability indicator observed in this run.", Telemetry = snapshots.LastOrDefault() });
        return result;
    }


    /// <summary>
    /// Runs one verification loop per logical processor until the deadline, cancellation, or that
    /// worker's first mismatch. Each pass computes a prime checksum and compares it with the
    /// constant CpuValidationTest expects, so a differing value is a verified computation error.
    /// The worker index is stored as the mismatch offset. Cancellation makes Parallel.For throw,
    /// which the caller handles.
    /// </summary>
    private static void RunCpuLoad(TimeSpan duration, List<VerificationMismatch> errors, ManualResetEventSlim gate, CancellationToken token)
    {
        var end = DateTime.UtcNow + duration;
        Parallel.For(0, Math.Max(1, Environment.ProcessorCount), new ParallelOptions { CancellationToken = token }, worker =>
        {
            while (DateTime.UtcNow < end)
            {
                token.ThrowIfCancellationRequested();
                // Blocks while the monitor holds the gate reset for throttling; the token still
                // ends the wait.
                gate.Wait(token);
                var observed = ResultVerificationEngine.VerifiedPrimeChecksum(6_000);
                const long expected = CpuValidationTest.ExpectedPrimeChecksum;
                if (observed != expected)
                {
                    lock (errors) errors.Add(new VerificationMismatch { Phase = "Power CPU load", Offset = worker, Expected = $"0x{expected:X16}", Actual = $"0x{observed:X16}" });
                    // Only this worker stops after a mismatch; the others keep loading the CPU.
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Runs GPU compute batches until the deadline, cancellation or a batch with mismatches,
    /// publishing each batch's result as it completes.
    /// </summary>
    private static void RunGpuLoad(OpenClGpuBackend backend, TimeSpan duration, Action<GpuBackendResult> publish, ManualResetEventSlim gate, CancellationToken token)
    {
        var end = DateTime.UtcNow + duration;
        while (DateTime.UtcNow < end)
        {
            token.ThrowIfCancellationRequested();
            gate.Wait(token);
            var result = backend.RunCompute(200, null, token);
            publish(result);
            // Stops after the first failing batch so its mismatches remain the published result.
            if (result.Mismatches.Count > 0) break;
        }
    }

    /// <summary>
    /// Builds a result carrying only identity, timing and the reason as its limitation, with no
    /// telemetry or mismatches.
    /// </summary>
    private HardwareTestResult Unable(HardwareTestContext context, DateTime started, string reason) => new()
    {
        TestId = TestId, DisplayName = DisplayName, Component = Component, StartedAt = started, EndedAt = DateTime.Now,
        ConfigurationId = context.Options.ConfigurationId, Status = HardwareTestStatus.UnableToVerify,
        Classification = HardwareFindingClassification.UnableToVerify, Limitation = reason,
    };
}
