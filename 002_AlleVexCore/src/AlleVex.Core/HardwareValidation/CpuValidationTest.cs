/*
 * Runs a CPU validation made of up to six phases, each computing deterministic work and comparing
 * it against a fixed expected value, a mathematical bound or a scalar recomputation. ExecuteAsync
 * runs the phases chosen by BuildPhases in order and passes them shared mismatch, check and
 * warning lists. After each phase it reads telemetry and asks the safety controller whether to
 * stop early or pause. Build turns the accumulated lists into the final result, and only a
 * completed run also gathers correlated system events and mismatch evidence.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AlleVex.Core.HardwareValidation;

public sealed class CpuValidationTest : IHardwareValidationTest
{
    /// <summary>
    /// Every phase delegate appends to the same three lists owned by ExecuteAsync, so their
    /// contents grow across phases in run order.
    /// </summary>
    private sealed record Phase(string Name, string Description, Func<List<VerificationMismatch>, List<string>, List<string>, CancellationToken, Task> Run);
    /// <summary>
    /// Three phases compare the result of VerifiedPrimeChecksum(6000) against this value, so
    /// changing that call's argument means changing this constant.
    /// </summary>
    internal const long ExpectedPrimeChecksum = -7335071233494250356L;
    private const string ExpectedCacheHash = "1522A3AB96C8E6F560E9BFE8646C5CBAB0F2E2766D86D9192AC5B42638C2AB0A";
    /// <summary>
    /// Returns the native id of the calling thread, which RunSingleCoreAsync matches against the
    /// process's ProcessThread list to set that thread's affinity.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern int GetCurrentThreadId();
    private readonly CpuValidationMode _mode;
    public CpuValidationTest(CpuValidationMode mode = CpuValidationMode.Comprehensive) { _mode = mode; }
    /// <summary>
    /// Lower-cased mode name, for example "cpu-comprehensive"; also used as the evidence source and
    /// telemetry correlation key.
    /// </summary>
    public string TestId => "cpu-" + _mode.ToString().ToLowerInvariant();
    public string DisplayName => _mode == CpuValidationMode.Comprehensive ? "CPU Complete Verified Validation" : $"CPU {_mode} Validation";
    public HardwareComponent Component => _mode == CpuValidationMode.Cache ? HardwareComponent.CpuCache : HardwareComponent.CpuCore;
    public Task<TestCompatibilityResult> CheckCompatibilityAsync(CancellationToken token) { token.ThrowIfCancellationRequested(); return Task.FromResult(TestCompatibilityResult.Supported($"{Environment.ProcessorCount} logical processors detected; SIMD hardware acceleration: {Vector.IsHardwareAccelerated}.")); }
    public async Task<HardwareTestResult> ExecuteAsync(HardwareTestContext context, IProgress<HardwareTestProgress> progress, CancellationToken token)
    {
        var started = DateTime.Now; var mismatches = new List<VerificationMismatch>(); var checks = new List<string>(); var warnings = new List<string>(); var telemetry = new List<HardwareTelemetrySnapshot>();
        var collector = new TelemetryCollector(); var safety = new SafetyController(context.Safety); var status = HardwareTestStatus.Passed;
        var phases = BuildPhases();
        for (var phaseIndex = 0; phaseIndex < phases.Count; phaseIndex++)
        {
            token.ThrowIfCancellationRequested(); var phase = phases[phaseIndex];
            // Percent is the share of phases finished before this one; with three phases it
            // reports 0, 33.3 and 66.7, and the final report supplies 100. Each phase adds exactly
            // one check entry, so CompletedChecks counts finished phases against TotalChecks.
            progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = phase.Name, Percent = phaseIndex * 100.0 / phases.Count, Message = phase.Description, CompletedChecks = checks.Count, TotalChecks = phases.Count });
            await phase.Run(mismatches, checks, warnings, token);
            var snapshot = await collector.ReadAsync(token); telemetry.Add(snapshot);
            var decision = safety.Evaluate(snapshot, mismatches.Count, token.IsCancellationRequested, phase.Name);
            // Returns at once without event correlation or mismatch evidence; Build still marks
            // the result Failed if mismatches were already recorded.
            if (decision.ShouldStop) return Build(context, started, HardwareTestStatus.SafetyStopped, mismatches, checks, warnings, telemetry, decision);
            if (decision.ShouldThrottle) await Task.Delay(750, token);
        }
        // The fresh telemetry read covers the case where no phase ran and the list is empty.
        var last = telemetry.LastOrDefault() ?? await collector.ReadAsync(token); var finalDecision = safety.Evaluate(last, mismatches.Count, token.IsCancellationRequested, "CPU complete");
        status = mismatches.Count == 0 ? HardwareTestStatus.Passed : HardwareTestStatus.Failed; var result = Build(context, started, status, mismatches, checks, warnings, telemetry, finalDecision);
        // Events are looked up in the window from the start time to the result's end time.
        result.Evidence.AddRange(await new EventCorrelationEngine().CollectHardwareEventsAsync(started, result.EndedAt, TestId, context.SessionId, context.Options.ConfigurationId, token));
        if (mismatches.Count > 0)
        {
            result.Evidence.Add(new() { EvidenceId = $"cpu-mismatch-{Guid.NewGuid():N}", Timestamp=result.EndedAt, Source=TestId, Component=Component, TestId=TestId, Kind=HardwareEvidenceKind.Observed, Severity=HardwareEvidenceSeverity.High, Reliability=0.98, Reproducibility=1, ObservedValue=mismatches.Count.ToString(), ExpectedValue="0", Unit="verified mismatch", SessionId=context.SessionId, ConfigurationId=context.Options.ConfigurationId, Description="A deterministic CPU result differed from its independent expected value." });
        }
        progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Complete", Percent = 100, Message = status.ToString(), VerifiedErrors = mismatches.Count, CompletedChecks = checks.Count, TotalChecks = phases.Count, Telemetry = telemetry.LastOrDefault(), Warnings = warnings });
        return result;
    }
    /// <summary>
    /// Phases are selected by name text, so renaming a phase changes which modes run it; an
    /// unlisted mode keeps every phase.
    /// </summary>
    private List<Phase> BuildPhases() { var all = new List<Phase> { new("Single-core affinity", "Run a known integer checksum on one pinned logical processor.", RunSingleCoreAsync), new("All-core integer", "Run independent verified integer work on every logical processor.", RunAllCoreAsync), new("Integer", "Compare prime checksum against a build-time independent constant.", RunIntegerAsync), new("Floating-point", "Verify a high-iteration floating-point series against pi^2/6 with an error bound.", RunFloatingAsync), new("SIMD", "Compare hardware-vector output element-by-element with scalar output.", RunSimdAsync), new("Cache and checksum", "Repeated cache-sized reads followed by SHA-256 verification against a fixed digest.", RunCacheAsync) }; return _mode == CpuValidationMode.Comprehensive ? all : all.Where(p => _mode switch { CpuValidationMode.SingleCore => p.Name.StartsWith("Single",StringComparison.Ordinal), CpuValidationMode.AllCore => p.Name.StartsWith("All",StringComparison.Ordinal), CpuValidationMode.Integer => p.Name=="Integer", CpuValidationMode.FloatingPoint => p.Name=="Floating-point", CpuValidationMode.Simd => p.Name=="SIMD", CpuValidationMode.Cache => p.Name.StartsWith("Cache",StringComparison.Ordinal), _ => true }).ToList(); }
    private static async Task RunSingleCoreAsync(List<VerificationMismatch> errors, List<string> checks, List<string> warnings, CancellationToken token)
    {
        // LongRunning gives the work its own thread, so the affinity mask of 1 (first logical
        // processor) applies only to that worker. Any failure while locating or pinning the thread
        // just clears the pinned flag. The loop stops at the first wrong checksum so that the
        // wrong value is the one returned and reported.
        var (actual, isPinned) = await Task.Factory.StartNew(() => { token.ThrowIfCancellationRequested(); ProcessThread? thread = null; try { var pinned = false; try{ var id = GetCurrentThreadId(); thread = Process.GetCurrentProcess().Threads.Cast<ProcessThread>().FirstOrDefault(t=>t.Id==id); if(thread is not null){thread.ProcessorAffinity=(IntPtr)1;pinned=true;} }catch{pinned=false;} long value=0; for(var repeat=0; repeat<100; repeat++){token.ThrowIfCancellationRequested();value=ResultVerificationEngine.VerifiedPrimeChecksum(6000);if(value!=ExpectedPrimeChecksum)break;} return (value, pinned); } finally { thread?.Dispose(); } }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        if(!isPinned) warnings.Add("Per-thread processor affinity was unavailable; the checksum still ran but Windows could migrate the worker.");
        Verify(errors,"Single-core integer",0,ExpectedPrimeChecksum,actual); checks.Add("Single-core prime checksum compared with fixed expected result");
    }
    private static async Task RunAllCoreAsync(List<VerificationMismatch> errors, List<string> checks, List<string> warnings, CancellationToken token)
    {
        // Math.Max keeps at least one worker if ProcessorCount were zero. Workers are not pinned
        // here, so each slot is one parallel task and not a specific core; each repeats 40 times
        // and keeps its first wrong value.
        var results = new long[Math.Max(1, Environment.ProcessorCount)]; await Parallel.ForAsync(0, results.Length, token, (index,ct)=>{ for(var repeat=0; repeat<40; repeat++){ct.ThrowIfCancellationRequested();results[index]=ResultVerificationEngine.VerifiedPrimeChecksum(6000);if(results[index]!=ExpectedPrimeChecksum)break;} return ValueTask.CompletedTask; });
        // The worker index is used as the mismatch offset, so a failure identifies which parallel
        // slot produced it.
        for(var i=0;i<results.Length;i++) Verify(errors,"All-core integer",i,ExpectedPrimeChecksum,results[i]); checks.Add($"All-core checksum verified on {results.Length} logical workers");
    }
    private static Task RunIntegerAsync(List<VerificationMismatch> errors, List<string> checks, List<string> warnings, CancellationToken token)
    { long actual=0; for(var repeat=0; repeat<250; repeat++){token.ThrowIfCancellationRequested();actual=ResultVerificationEngine.VerifiedPrimeChecksum(6000);if(actual!=ExpectedPrimeChecksum)break;} Verify(errors,"Integer",0,ExpectedPrimeChecksum,actual); checks.Add("250 integer prime checksums matched the fixed constant");return Task.CompletedTask; }
    private static Task RunFloatingAsync(List<VerificationMismatch> errors, List<string> checks, List<string> warnings, CancellationToken token)
    {
        // Kahan summation: compensation carries the low-order bits that the rounding of sum+term
        // drops, which keeps accumulated rounding error well below the tolerance.
        const int iterations=2_000_000; double sum=0.0, compensation=0.0;
        // The mask checks cancellation once every 16384 iterations to keep the check off the hot
        // path.
        for(var k=1;k<=iterations;k++){ if((k&16383)==0)token.ThrowIfCancellationRequested(); var term=1.0/((double)k*k)-compensation; var total=sum+term; compensation=(total-sum)-term; sum=total; }
        // The series omits the tail beyond N terms, which lies between 1/(N+1) and 1/N; for N =
        // 2,000,000 that is just under 5e-7, so the tolerance sits slightly above the exact
        // truncation error.
        var expected=Math.PI*Math.PI/6.0; var tolerance=5.00001e-7; if(Math.Abs(sum-expected)>tolerance) errors.Add(new() { Phase="Floating-point", Offset=0, Expected=$"{expected:R} +/- {tolerance:R}", Actual=sum.ToString("R") }); checks.Add("Floating-point Basel series verified within a mathematically bounded truncation error");return Task.CompletedTask;
    }
    private static Task RunSimdAsync(List<VerificationMismatch> errors, List<string> checks, List<string> warnings, CancellationToken token)
    {
        // The vector loop handles Vector<int>.Count elements per step, and the scalar loop
        // finishes any remainder when 1,048,576 is not a multiple of the lane count. Both paths
        // wrap on overflow, so equal results are expected bit for bit. Every differing element is
        // recorded with its byte offset (index times 4).
        const int count=1<<20; var input=new int[count]; var expected=new int[count]; var actual=new int[count]; for(var i=0;i<count;i++) input[i]=unchecked(i*397 ^ 0x5A5A5A5A); var lanes=Vector<int>.Count; var scale=new Vector<int>(31); var offset=new Vector<int>(17); var vectorIndex=0; for(;vectorIndex<=count-lanes;vectorIndex+=lanes){token.ThrowIfCancellationRequested();(new Vector<int>(input,vectorIndex)*scale+offset).CopyTo(actual,vectorIndex);} for(var i=vectorIndex;i<count;i++)actual[i]=unchecked(input[i]*31+17); for(var i=0;i<count;i++){expected[i]=unchecked(input[i]*31+17); if(actual[i]!=expected[i])errors.Add(new() { Phase="SIMD", Offset=i*4, Expected=$"0x{expected[i]:X8}", Actual=$"0x{actual[i]:X8}" });}
        checks.Add($"SIMD output verified element-by-element (vector width {lanes}, accelerated {Vector.IsHardwareAccelerated})");return Task.CompletedTask;
    }
    private static Task RunCacheAsync(List<VerificationMismatch> errors, List<string> checks, List<string> warnings, CancellationToken token)
    {
        // 128 passes over 1 << 20 elements with a stride of 64 give the "128 MiB-equivalent"
        // figure. The accumulator is only printed in the check text and never compared. Only the
        // SHA-256 of the buffer is verified, case-insensitively, against the fixed digest.
        var buffer=ResultVerificationEngine.CreateDeterministicBuffer(1 << 20, 20260712); ulong sum=0; for(var pass=0;pass<128;pass++){token.ThrowIfCancellationRequested();for(var i=0;i<buffer.Length;i+=64)unchecked{sum=sum*1099511628211UL+buffer[i];}} var actual=ResultVerificationEngine.Sha256Hex(buffer); if(!actual.Equals(ExpectedCacheHash,StringComparison.OrdinalIgnoreCase))errors.Add(new() { Phase="Cache and checksum", Offset=0, Expected=ExpectedCacheHash, Actual=actual }); checks.Add($"128 MiB-equivalent cache-line reads completed (accumulator 0x{sum:X16}); buffer SHA-256 matched fixed digest");return Task.CompletedTask;
    }
    private HardwareTestResult Build(HardwareTestContext context, DateTime started, HardwareTestStatus status, List<VerificationMismatch> mismatches, List<string> checks, List<string> warnings, List<HardwareTelemetrySnapshot> telemetry, SafetyDecision decision)
    {
        // Any mismatch forces Failed and LikelyHardwareFault even when the status passed in is
        // SafetyStopped. PeakTemperatureC is null when no snapshot has a CPU temperature, because
        // Max over nullable values ignores nulls. Confidence is 80 only when mismatches exist, and
        // a stop reason is filled in only for a safety stop.
        var result = new HardwareTestResult { TestId=TestId, DisplayName=DisplayName, Component=Component, StartedAt=started, EndedAt=DateTime.Now, ConfigurationId=context.Options.ConfigurationId, Status=mismatches.Count>0?HardwareTestStatus.Failed:status, Classification=mismatches.Count>0?HardwareFindingClassification.LikelyHardwareFault:status==HardwareTestStatus.SafetyStopped?HardwareFindingClassification.SafetyStopped:HardwareFindingClassification.NoIssueDetected, Workload=string.Join("; ",checks), Intensity=_mode is CpuValidationMode.AllCore or CpuValidationMode.Comprehensive?"Controlled all-core and verified mixed load":"Controlled verified load", RunCount=checks.Count, VerifiedMismatches=mismatches.Count, PeakTemperatureC=telemetry.Select(t=>t.CpuTemperatureC).Where(v=>v.HasValue).Max(), Confidence=mismatches.Count==0?0:80, Reproducibility=mismatches.Count==0?HardwareReproducibility.NotReproduced:HardwareReproducibility.Reproducible, SafetyStopReason=status==HardwareTestStatus.SafetyStopped?decision.Reason:"" };
        // Safety triggers come from the decision that ended the run, which is either the stopping
        // decision or the final evaluation.
        result.Mismatches.AddRange(mismatches); result.CompletedChecks.AddRange(checks); result.WarningsDetail.AddRange(warnings); result.Telemetry.AddRange(telemetry); result.SafetyTriggers.AddRange(decision.Triggers);
        result.AlternativeCauses.AddRange(new[] { "CPU core/cache","unstable overclock or undervolt","firmware/BIOS","RAM or memory controller","internal tool failure" });
        return result;
    }
    /// <summary>
    /// Longs are formatted as 16 hex digits, so negative values show their two's-complement bits,
    /// and matching values add nothing.
    /// </summary>
    private static void Verify(List<VerificationMismatch> errors,string phase,long offset,long expected,long actual){if(expected!=actual)errors.Add(new() { Phase=phase, Offset=offset, Expected=$"0x{expected:X16}", Actual=$"0x{actual:X16}" });}
}
