/*
 * Covers hardware validation end to end and piece by piece. The coordinator runs CPU tests in
 * worker processes and saves a report and history. GPU and thermal tests report UnableToVerify
 * without OpenCL or sensors. Further tests cover how worker failures, cancellation and worker exit
 * codes surface, telemetry gaps, the storage test's fallback, report advice and the safety
 * controller's levels. Several tests start the real ValidationWorker found beside the test
 * binaries.
 */
using System.Diagnostics;
using System.Text.Json;
using AlleVex.Core.HardwareValidation;

namespace AlleVex.Tests;

// Tests that start ValidationWorker processes run one class at a time: the cancel test counts the workers started since it began.
[Collection("Worker processes")]
public class HardwareValidationTests
{
    /// <summary>
    /// A Progress with no handler, for calls whose progress is ignored.
    /// </summary>
    private static readonly IProgress<HardwareTestProgress> NoProgress = new Progress<HardwareTestProgress>();

    [Fact]
    public async Task Coordinator_runs_selected_tests_in_the_worker_and_saves_the_report()
    {
        var coordinator = new HardwareValidationCoordinator();

        var run = await coordinator.RunAsync(new HardwareValidationOptions { SelectedTestIds = ["cpu-integer", "cpu-singlecore"] }, NoProgress, CancellationToken.None);

        // Results come back in the order of SelectedTestIds.
        Assert.Equal(["cpu-integer", "cpu-singlecore"], run.Results.Select(r => r.TestId));
        Assert.All(run.Results, r => Assert.Equal(HardwareTestStatus.Passed, r.Status));
        // The single-core test still passes when it cannot pin its thread; it records a warning
        // instead.
        Assert.Contains(run.Results[1].WarningsDetail, w => w.StartsWith("Per-thread processor affinity was unavailable"));
        Assert.Equal(HardwareFindingClassification.NoIssueDetected, run.PrimaryClassification);
        var report = coordinator.GetLatestReportPath();
        Assert.NotNull(report);
        Assert.Contains(run.SessionId, File.ReadAllText(report));
        Assert.Contains(coordinator.ReadHistory(), h => h.SessionId == run.SessionId);
        // The per-test worker folder under the session is gone once the run has finished.
        Assert.False(Directory.Exists(Path.Combine(HardwareValidationStorageService.Root, "Worker", run.SessionId, "cpu-integer")));
    }

    [Fact]
    public async Task Gpu_tests_are_unable_to_verify_without_an_OpenCL_GPU()
    {
        var engine = new TestExecutionEngine();
        // Each of these three tests must report UnableToVerify with a single evidence entry that
        // names OpenCL.
        foreach (var id in new[] { "gpu-opencl-compute-render", "gpu-vram-pattern-readback", "power-delivery-gpuonly" })
        {
            var test = HardwareTestCatalog.Create(id)!;
            var result = await engine.ExecuteTestAsync(test, new HardwareTestContext(), NoProgress, CancellationToken.None);
            Assert.Equal(HardwareTestStatus.UnableToVerify, result.Status);
            Assert.Contains("OpenCL", result.Evidence.Single().Description);
        }
    }

    [Fact]
    public async Task Worker_failure_becomes_an_internal_tool_failure_with_the_worker_error()
    {
        // A unique session id and the temp folder keep this worker's files apart from other runs.
        var context = new HardwareTestContext { SessionId = "worker-failure-" + Guid.NewGuid().ToString("N"), StorageRoot = Path.GetTempPath() };

        // UnknownTest's id is not in the catalog. The engine must turn the worker's refusal into
        // InternalToolFailure and carry the worker's error text into the evidence.
        var result = await new TestExecutionEngine().ExecuteTestAsync(new UnknownTest(), context, NoProgress, CancellationToken.None);

        Assert.Equal(HardwareTestStatus.InternalToolFailure, result.Status);
        Assert.Contains("Unknown test id: not-in-catalog", result.Evidence.Single().Description);
    }

    [Fact]
    public async Task Cancelling_stops_the_worker_and_reports_cancelled()
    {
        // The Extended profile makes the power test long enough that the five-second cancellation
        // arrives mid-run.
        var context = new HardwareTestContext { SessionId = "cancel-" + Guid.NewGuid().ToString("N"), StorageRoot = Path.GetTempPath(), Options = new() { Profile = HardwareValidationProfile.Extended } };
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var progress = new List<HardwareTestProgress>();
        var clock = Stopwatch.StartNew();

        // SyncProgress calls the handler directly under a lock, so reports from any thread land in
        // the list before the call returns.
        var result = await new TestExecutionEngine().ExecuteTestAsync(new PowerDeliveryValidationTest(), context, new SyncProgress(progress.Add), cancellation.Token);

        Assert.Equal(HardwareTestStatus.Cancelled, result.Status);
        // Telemetry with free RAM must have been reported during the CpuOnly phase before the
        // stop.
        Assert.Contains(progress, p => p.Phase == "CpuOnly load" && p.Telemetry?.SystemRamAvailableGb > 0);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), $"took {clock.Elapsed}");
        // No ValidationWorker started since the clock began may still be running.
        Assert.DoesNotContain(Process.GetProcessesByName("ValidationWorker"), p => p.StartTime > DateTime.Now - clock.Elapsed);
    }

    [Fact]
    public async Task Worker_exit_codes_follow_its_contract()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var request = Path.Combine(folder, "request.json");
        var result = Path.Combine(folder, "result.json");
        File.WriteAllText(request, JsonSerializer.Serialize(new ValidationWorkerRequest { TestId = "no-such-test" }));

        // Without --result and --state the worker exits with 2. With them, an unknown test id
        // exits with 1, writes its message to result.json.error and leaves no result.json.
        Assert.Equal(2, await RunWorker("--request", request));
        Assert.Equal(1, await RunWorker("--request", request, "--result", result, "--state", Path.Combine(folder, "state.json")));
        Assert.Contains("Unknown test id", File.ReadAllText(result + ".error"));
        Assert.False(File.Exists(result));
    }

    [Fact]
    public async Task Thermal_test_without_sensors_is_unable_to_verify_not_safety_stopped()
    {
        // With a default context and no temperature sensors, the test must not treat missing data
        // as a safety stop.
        var result = await new ThermalValidationTest().ExecuteAsync(new HardwareTestContext(), NoProgress, CancellationToken.None);

        Assert.Equal(HardwareTestStatus.UnableToVerify, result.Status);
        Assert.Equal(HardwareFindingClassification.UnableToVerify, result.Classification);
        Assert.Contains("CPU temperature: Unavailable", result.WarningsDetail);
    }

    [Fact]
    public async Task Telemetry_never_throws_and_lists_what_it_cannot_measure()
    {
        using var collector = new TelemetryCollector();

        var snapshot = await collector.ReadAsync(CancellationToken.None);

        // RAM and free disk must be measured and no disk counted missing, while the GPU
        // temperature stays null, is listed as unavailable and gets no provider.
        Assert.True(snapshot.SystemRamAvailableGb > 0);
        Assert.True(snapshot.DiskFreeGb > 0);
        Assert.Equal(0, snapshot.MissingDiskCount);
        Assert.Null(snapshot.GpuTemperatureC);
        Assert.Contains("GPU temperature", snapshot.UnavailableMeasurements);
        Assert.DoesNotContain("GPU temperature", snapshot.Providers.Keys);
    }

    [Fact]
    public async Task Storage_write_test_that_cannot_create_its_folder_warns_instead_of_aborting()
    {
        // A file named AlleVexStorageTest at the root of the first ready fixed drive blocks the
        // write test's folder; finally deletes it.
        var drive = DriveInfo.GetDrives().First(d => d.IsReady && d.DriveType == DriveType.Fixed);
        var blocker = Path.Combine(drive.RootDirectory.FullName, "AlleVexStorageTest");
        File.WriteAllText(blocker, "a file where the test folder goes");
        try
        {
            var result = await new StorageValidationTest().ExecuteAsync(new HardwareTestContext { Options = new() { AllowStorageWriteTest = true } }, NoProgress, CancellationToken.None);

            Assert.Contains(result.WarningsDetail, w => w.StartsWith($"Temporary write test on {drive.Name} failed"));
            // Off Windows there is no storage WMI and the drive root holds no file to read, so nothing was verified.
            Assert.Equal((HardwareTestStatus.UnableToVerify, 0), (result.Status, result.CompletedChecks.Count));
        }
        finally
        {
            File.Delete(blocker);
        }
    }

    [Fact]
    public void Report_recommends_next_steps_for_a_strong_cpu_cause()
    {
        // A CPU core cause at confidence 60 is enough for the report to give CPU advice instead of
        // the all-clear line.
        var run = new HardwareValidationRun { CauseAssessments = { new HardwareCauseAssessment { Cause = HardwarePotentialCause.CpuCore, Confidence = 60 } } };

        var report = new HardwareValidationReportBuilder().Build(run);

        Assert.Contains("Remove CPU overclock/undervolt", report);
        Assert.DoesNotContain("No strong hardware instability was detected", report);
    }

    [Fact]
    public void Safety_controller_acts_on_the_worst_trigger()
    {
        var controller = new SafetyController(HardwareSafetyConfiguration.CreateDefault());

        // With the default configuration, 86 °C is only a warning and 91 °C with 1.5 GB free
        // throttles. 0.4 GB free stops even at 86 °C, and the reason names the RAM limit. A
        // verified error count of 1 stops with empty telemetry.
        var warning = controller.Evaluate(new HardwareTelemetrySnapshot { CpuTemperatureC = 86 }, 0, false);
        var throttle = controller.Evaluate(new HardwareTelemetrySnapshot { CpuTemperatureC = 91, SystemRamAvailableGb = 1.5 }, 0, false);
        var stop = controller.Evaluate(new HardwareTelemetrySnapshot { CpuTemperatureC = 86, SystemRamAvailableGb = 0.4 }, 0, false);
        var verifiedError = controller.Evaluate(new HardwareTelemetrySnapshot(), 1, false);

        Assert.Equal((SafetyLevel.Warning, false, false), (warning.Level, warning.ShouldThrottle, warning.ShouldStop));
        Assert.Equal((SafetyLevel.Throttle, true, false), (throttle.Level, throttle.ShouldThrottle, throttle.ShouldStop));
        Assert.Equal((SafetyLevel.EmergencyStop, true), (stop.Level, stop.ShouldStop));
        Assert.Equal("available-ram reached emergency low limit.", stop.Reason);
        Assert.True(verifiedError.ShouldStop);
    }

    private static async Task<int> RunWorker(params string[] arguments)
    {
        // The worker binary sits beside the test assembly and has .exe only on Windows.
        var worker = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ValidationWorker.exe" : "ValidationWorker");
        using var process = Process.Start(new ProcessStartInfo(worker, arguments))!;
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    private sealed class SyncProgress(Action<HardwareTestProgress> report) : IProgress<HardwareTestProgress>
    {
        public void Report(HardwareTestProgress value) { lock (this) report(value); }
    }

    /// <summary>
    /// A test whose id is missing from the catalog; the engine hands its id to a worker, which
    /// cannot resolve it.
    /// </summary>
    private sealed class UnknownTest : IHardwareValidationTest
    {
        public string TestId => "not-in-catalog";
        public string DisplayName => "Not in catalog";
        public HardwareComponent Component => HardwareComponent.Unknown;
        public Task<TestCompatibilityResult> CheckCompatibilityAsync(CancellationToken token) => Task.FromResult(TestCompatibilityResult.Supported());
        public Task<HardwareTestResult> ExecuteAsync(HardwareTestContext context, IProgress<HardwareTestProgress> progress, CancellationToken token) => throw new NotSupportedException();
    }
}
