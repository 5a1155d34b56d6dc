/*
 * Checks system RAM by filling a share of the measured free memory with managed byte blocks, then
 * writing and reading back eight byte patterns across them. ExecuteAsync reads telemetry, sizes
 * and allocates the blocks, then runs each pattern in turn. After each pattern it takes a new
 * telemetry sample and asks the SafetyController whether to stop or slow down. Build turns the
 * mismatches, checks, telemetry and safety decision into a HardwareTestResult, and Unable covers
 * runs where nothing could be measured or allocated.
 */
using System.Runtime.InteropServices;

namespace AlleVex.Core.HardwareValidation;

public sealed class MemoryValidationTest : IHardwareValidationTest
{
    public string TestId => "ram-full-pattern-verification";
    public string DisplayName => "System RAM Full Pattern Verification";
    public HardwareComponent Component => HardwareComponent.SystemRam;

    public Task<TestCompatibilityResult> CheckCompatibilityAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Reports support without probing anything, apart from honouring cancellation.
        return Task.FromResult(TestCompatibilityResult.Supported(
            "Allocated in-Windows RAM can be written and every byte read back. Memory used by Windows and other processes remains outside this test."));
    }

    public async Task<HardwareTestResult> ExecuteAsync(HardwareTestContext context, IProgress<HardwareTestProgress> progress, CancellationToken token)
    {
        var started = DateTime.Now;
        using var collector = new TelemetryCollector();
        var safety = new SafetyController(context.Safety);
        var sample = await collector.ReadAsync(token);
        // With no free-memory reading there is no safe basis for sizing, so the run ends as
        // UnableToVerify before any allocation.
        if (sample.SystemRamAvailableGb is not double availableGb)
            return Unable(context, started, "Available RAM could not be measured; allocation was not guessed.");

        // The percent is clamped to 1..85 and applied to the free GiB. For example, 16 GB free at
        // 50% gives 8 GiB, which is 128 blocks of 64 MB.
        long bytes = (long)(availableGb * 1024 * 1024 * 1024 * Math.Clamp(context.Options.RamAllocationPercent, 1, 85) / 100d);
        // A 64 MB floor keeps very low readings or percentages from producing a trivial or empty
        // test.
        bytes = Math.Max(64L * 1024 * 1024, bytes);
        var blocks = new List<byte[]>();
        try
        {
            long remaining = bytes;
            while (remaining > 0)
            {
                token.ThrowIfCancellationRequested();
                // Blocks are at most 64 MB each, and the last one takes the remainder.
                // Uninitialized arrays skip zeroing, since every byte is written before it is
                // read.
                int size = (int)Math.Min(64L * 1024 * 1024, remaining);
                blocks.Add(GC.AllocateUninitializedArray<byte>(size));
                remaining -= size;
            }
        }
        catch (OutOfMemoryException exception)
        {
            // Partial allocations are dropped so the collector can reclaim them before the
            // UnableToVerify result is returned.
            blocks.Clear();
            GC.Collect();
            return Unable(context, started, $"Windows could not allocate the requested {bytes / 1048576L:N0} MB safely: {exception.Message}");
        }

        var mismatches = new List<VerificationMismatch>();
        var completed = new List<string>();
        var telemetryRecords = new List<HardwareTelemetrySnapshot> { sample };
        // Each pattern maps a global byte offset (and a seed) to an int that is cast to a byte.
        // Walking one at offset 3 gives 0x08, and walking zero gives 0xF7. The address pattern
        // XORs three shifted copies of the offset, so offset 0x010203 gives 0x03^0x02^0x01 = 0x00.
        var patterns = new Pattern[]
        {
            new("zeros", (_, _) => 0),
            new("ones", (_, _) => 0xFF),
            new("alternating AA", (_, _) => 0xAA),
            new("alternating 55", (_, _) => 0x55),
            new("walking one", (offset, _) => 1 << (int)(offset & 7)),
            new("walking zero", (offset, _) => ~(1 << (int)(offset & 7))),
            new("address", (offset, _) => unchecked((int)(offset ^ (offset >> 8) ^ (offset >> 16)))),
            new("pseudo-random", (offset, seed) => Mix(offset, (uint)seed))
        };
        try
        {
            for (int pass = 0; pass < patterns.Length; pass++)
            {
                var pattern = patterns[pass];
                // Percent counts finished patterns, so the third pattern (pass 2 of 8) reports 25.
                progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = pattern.Name, Percent = pass * 100d / patterns.Length, Message = $"Writing and verifying every byte in {bytes / 1048576L:N0} MB.", CompletedChecks = completed.Count, TotalChecks = patterns.Length });
                // The offset runs across all blocks, so patterns depend on the position in the
                // whole allocation rather than within one array.
                long offset = 0;
                foreach (var block in blocks)
                {
                    token.ThrowIfCancellationRequested();
                    for (int i = 0; i < block.Length; i++)
                    {
                        // Cancellation is polled once per 1,048,576 bytes to keep the inner loop
                        // cheap.
                        if ((i & 0xFFFFF) == 0) token.ThrowIfCancellationRequested();
                        // Each pattern is written to the whole block before any of it is read
                        // back, so the readback checks what the block held after the full write.
                        block[i] = (byte)pattern.Value(offset + i, 20260712);
                    }
                    for (int i = 0; i < block.Length; i++)
                    {
                        if ((i & 0xFFFFF) == 0) token.ThrowIfCancellationRequested();
                        byte expected = (byte)pattern.Value(offset + i, 20260712);
                        if (block[i] != expected)
                        {
                            // Only the first differing byte is recorded, then the block loop and
                            // the block list both stop.
                            mismatches.Add(new VerificationMismatch { Phase = "RAM " + pattern.Name, Offset = offset + i, Expected = $"0x{expected:X2}", Actual = $"0x{block[i]:X2}" });
                            break;
                        }
                    }
                    if (mismatches.Count > 0) break;
                    offset += block.Length;
                }
                // On a mismatch the count is the mismatch offset plus one. A mismatch at byte 100
                // of the first block reports "101 bytes verified".
                completed.Add($"{pattern.Name}: {offset + (mismatches.Count > 0 ? mismatches[^1].Offset - offset + 1 : 0):N0} bytes verified");
                sample = await collector.ReadAsync(token);
                telemetryRecords.Add(sample);
                // Each pattern gets a fresh sample. The safety check sees the mismatch count and
                // cancellation state along with the telemetry.
                var decision = safety.Evaluate(sample, mismatches.Count, token.IsCancellationRequested, "RAM " + pattern.Name);
                if (decision.ShouldStop || mismatches.Count > 0)
                    return Build(context, started, HardwareTestStatus.SafetyStopped, mismatches, completed, telemetryRecords, decision, bytes);
                // Throttling pauses 750 ms between patterns, and cancellation can cut the pause
                // short.
                if (decision.ShouldThrottle) await Task.Delay(750, token);
            }
        }
        finally
        {
            // The blocks are released on every exit path, including exceptions and early returns.
            blocks.Clear();
            GC.Collect();
        }
        // The final decision reuses the last sample with zero mismatches, so only telemetry-based
        // triggers appear on a pass.
        var finalDecision = safety.Evaluate(telemetryRecords[^1], 0, false, "RAM complete");
        var result = Build(context, started, HardwareTestStatus.Passed, mismatches, completed, telemetryRecords, finalDecision, bytes);
        // Event-log evidence for the run's time window is gathered only on the pass path.
        result.Evidence.AddRange(await new EventCorrelationEngine().CollectHardwareEventsAsync(started, result.EndedAt, TestId, context.SessionId, context.Options.ConfigurationId, token));
        progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Complete", Percent = 100, Message = result.Status.ToString(), CompletedChecks = completed.Count, TotalChecks = patterns.Length, Telemetry = telemetryRecords[^1] });
        return result;
    }

    private HardwareTestResult Build(HardwareTestContext context, DateTime started, HardwareTestStatus status, List<VerificationMismatch> mismatches, List<string> checks, List<HardwareTelemetrySnapshot> telemetry, SafetyDecision decision, long bytes)
    {
        // Any mismatch forces Failed, LikelyHardwareFault, confidence 85 and Reproducible,
        // whatever status was passed in.
        bool failed = mismatches.Count > 0;
        var result = new HardwareTestResult
        {
            TestId = TestId,
            DisplayName = DisplayName,
            Component = Component,
            StartedAt = started,
            EndedAt = DateTime.Now,
            ConfigurationId = context.Options.ConfigurationId,
            Status = failed ? HardwareTestStatus.Failed : status,
            Classification = failed ? HardwareFindingClassification.LikelyHardwareFault : status == HardwareTestStatus.Passed ? HardwareFindingClassification.NoIssueDetected : HardwareFindingClassification.UnableToVerify,
            Workload = $"Eight full read/write patterns across {bytes / 1048576L:N0} MB allocated RAM",
            Intensity = "Bounded by measured available RAM",
            RunCount = checks.Count,
            VerifiedMismatches = mismatches.Count,
            Confidence = failed ? 85 : 0,
            Reproducibility = failed ? HardwareReproducibility.Reproducible : HardwareReproducibility.NotApplicable,
            SafetyStopReason = status == HardwareTestStatus.SafetyStopped ? decision.Reason : "",
            Limitation = "Windows cannot validate memory occupied by the OS, drivers or other processes. A pass only covers the allocated blocks and this run."
        };
        result.Mismatches.AddRange(mismatches);
        result.CompletedChecks.AddRange(checks);
        result.Telemetry.AddRange(telemetry);
        result.SafetyTriggers.AddRange(decision.Triggers);
        result.AlternativeCauses.AddRange(new[] { "DIMM", "CPU memory controller", "motherboard slot", "XMP/EXPO timing or voltage", "software corruption" });
        // Evidence quotes only the first mismatch, which is the only one ExecuteAsync can record.
        if (failed)
            result.Evidence.Add(new HardwareEvidence { EvidenceId = "ram-mismatch-" + Guid.NewGuid().ToString("N"), Timestamp = result.EndedAt, Source = TestId, Component = Component, TestId = TestId, Kind = HardwareEvidenceKind.Observed, Severity = HardwareEvidenceSeverity.High, Reliability = .98, Reproducibility = 1, ObservedValue = $"Offset {mismatches[0].Offset}, {mismatches[0].Actual}", ExpectedValue = mismatches[0].Expected, Unit = "byte", SessionId = context.SessionId, ConfigurationId = context.Options.ConfigurationId, Description = "An exact RAM readback mismatch was observed; the offset and byte values are recorded." });
        return result;
    }

    /// <summary>
    /// Leaves counts, telemetry and evidence at their defaults and carries the reason in
    /// Limitation.
    /// </summary>
    private HardwareTestResult Unable(HardwareTestContext context, DateTime started, string reason) => new()
    {
        TestId = TestId, DisplayName = DisplayName, Component = Component, StartedAt = started, EndedAt = DateTime.Now,
        ConfigurationId = context.Options.ConfigurationId,
        Status = HardwareTestStatus.UnableToVerify,
        Classification = HardwareFindingClassification.UnableToVerify,
        Limitation = reason
    };

    /// <summary>
    /// Mixes the low 32 bits of the offset with the seed through shift-XOR-multiply rounds.
    /// Unchecked lets the multiplications wrap modulo 2^32.
    /// </summary>
    private static int Mix(long offset, uint seed)
    {
        unchecked
        {
            uint x = (uint)offset ^ seed;
            x = (x ^ (x >> 16)) * 0x7feb352d;
            x = (x ^ (x >> 15)) * 0x846ca68b;
            return (int)(x ^ (x >> 16));
        }
    }

    private sealed record Pattern(string Name, Func<long, int, int> Value);
}
