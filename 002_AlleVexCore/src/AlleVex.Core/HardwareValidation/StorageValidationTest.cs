/*
 * Checks storage health through Windows Storage Management WMI queries, then hashes an existing
 * file on each ready fixed drive twice with SHA-256 and compares the two hashes. When the options
 * allow it, it also writes a generated 32 MiB file, checks its hash against the buffer's hash, and
 * deletes it. Every helper adds to the same mismatch, check, warning and evidence lists that
 * ExecuteAsync creates. After the drive loop, one telemetry sample, a safety decision and
 * correlated event-log evidence are collected. The status and classification are then derived from
 * those lists.
 */
using System.Management;
using System.Security.Cryptography;

namespace AlleVex.Core.HardwareValidation;

public sealed class StorageValidationTest : IHardwareValidationTest
{
    public string TestId => "storage-health-read-checksum";
    public string DisplayName => "Disk SMART/NVMe and Safe Read Validation";
    public HardwareComponent Component => HardwareComponent.Storage;
    /// <summary>
    /// Reports Supported unconditionally unless cancellation is already requested; the write test
    /// still depends on the option checked in ExecuteAsync.
    /// </summary>
    public Task<TestCompatibilityResult> CheckCompatibilityAsync(CancellationToken token) { token.ThrowIfCancellationRequested(); return Task.FromResult(TestCompatibilityResult.Supported("Windows Storage Management, event logs and non-destructive file reads are available; optional temporary writes require consent.")); }

    public async Task<HardwareTestResult> ExecuteAsync(HardwareTestContext context, IProgress<HardwareTestProgress> progress, CancellationToken token)
    {
        // These lists are filled by the helpers below and later copied into the result, so their
        // counts drive the final status.
        var started = DateTime.Now; var mismatches = new List<VerificationMismatch>(); var checks = new List<string>(); var warnings = new List<string>(); var evidence = new List<HardwareEvidence>();
        progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Storage health", Percent = 5, Message = "Reading Windows Storage Management reliability and health counters." });
        // Health problems here only become evidence or warnings, never mismatches, so by
        // themselves they cannot make the test fail.
        ReadStorageHealth(context, evidence, checks, warnings);
        // Only drives that are ready and of the Fixed type are tested; removable, network and
        // not-ready drives are skipped.
        var drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).ToList();
        int driveIndex = 0;
        foreach (var drive in drives)
        {
            token.ThrowIfCancellationRequested(); driveIndex++;
            // Read progress runs from 15 to 60 percent across drives; with two drives it reports
            // 37.5 and then 60. Math.Max guards the division, though the loop never runs when the
            // list is empty.
            progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Safe reads", Percent = 15 + driveIndex * 45d / Math.Max(1, drives.Count), Message = $"Reading stable existing files twice on {drive.Name} and comparing SHA-256." });
            await VerifyExistingFileAsync(drive, mismatches, checks, warnings, token);
            // Temporary-file progress runs from 65 to 85 percent; with two drives it reports 75
            // and then 85.
            if (context.Options.AllowStorageWriteTest)
            { progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Consented temporary file", Percent = 65 + driveIndex * 20d / Math.Max(1, drives.Count), Message = $"Writing, flushing, reading, checksumming and deleting a temporary file on {drive.Name}." }); await VerifyTemporaryFileAsync(drive, mismatches, checks, warnings, token); }
        }
        var telemetry = await new TelemetryCollector().ReadAsync(token);
        // One sample taken after all I/O, together with the mismatch count and cancellation state,
        // decides whether a safety stop is reported.
        var decision = new SafetyController(context.Safety).Evaluate(telemetry, mismatches.Count, token.IsCancellationRequested, "Storage final verification");
        // Event-log entries are correlated over the window from the start of the test to now.
        evidence.AddRange(await new EventCorrelationEngine().CollectHardwareEventsAsync(started, DateTime.Now, TestId, context.SessionId, context.Options.ConfigurationId, token));
        // Status precedence is mismatch, then safety stop, then no completed checks, then pass.
        // For example, one mismatch plus a safety stop still yields Failed, and zero checks with
        // no stop yields UnableToVerify. Confidence is 80 only when there are mismatches.
        var result = new HardwareTestResult { TestId = TestId, DisplayName = DisplayName, Component = Component, StartedAt = started, EndedAt = DateTime.Now, ConfigurationId = context.Options.ConfigurationId, Status = mismatches.Count > 0 ? HardwareTestStatus.Failed : decision.ShouldStop ? HardwareTestStatus.SafetyStopped : checks.Count == 0 ? HardwareTestStatus.UnableToVerify : HardwareTestStatus.Passed, Classification = mismatches.Count > 0 ? HardwareFindingClassification.LikelyHardwareFault : decision.ShouldStop ? HardwareFindingClassification.SafetyStopped : checks.Count == 0 ? HardwareFindingClassification.UnableToVerify : HardwareFindingClassification.NoIssueDetected, Workload = context.Options.AllowStorageWriteTest ? "Storage health + safe reads + consented temporary write/flush/read/checksum/delete" : "Storage health + safe existing-file reads/checksum", Intensity = context.Options.AllowStorageWriteTest ? "Low bounded I/O" : "Read-only low I/O", RunCount = checks.Count, VerifiedMismatches = mismatches.Count, Warnings = warnings.Count, Confidence = mismatches.Count > 0 ? 80 : 0, Reproducibility = mismatches.Count > 0 ? HardwareReproducibility.Reproducible : HardwareReproducibility.NotReproduced, SafetyStopReason = decision.ShouldStop ? decision.Reason : "", Limitation = "Healthy SMART/NVMe status and passing reads do not prove the media or controller is fault-free. Windows and hardware caches can mask some physical reads." };
        result.Mismatches.AddRange(mismatches); result.CompletedChecks.AddRange(checks); result.WarningsDetail.AddRange(warnings); result.Evidence.AddRange(evidence); result.Telemetry.Add(telemetry); result.SafetyTriggers.AddRange(decision.Triggers);
        progress.Report(new HardwareTestProgress { TestId = TestId, DisplayName = DisplayName, Phase = "Complete", Percent = 100, Message = result.Status.ToString(), VerifiedErrors = mismatches.Count, CompletedChecks = checks.Count, Warnings = warnings, Telemetry = telemetry });
        return result;
    }

    /// <summary>
    /// Runs two independent WMI queries, each in its own try, so that a failure of the
    /// reliability-counter class does not discard the disk health results already recorded.
    /// </summary>
    static void ReadStorageHealth(HardwareTestContext context, List<HardwareEvidence> evidence, List<string> checks, List<string> warnings)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName,DeviceId,HealthStatus,OperationalStatus,BusType,MediaType,Size FROM MSFT_PhysicalDisk");
            foreach (ManagementObject item in searcher.Get())
            {
                string name = item["FriendlyName"]?.ToString() ?? "Unknown disk"; string health = item["HealthStatus"]?.ToString() ?? "Unavailable"; string operational = FormatWmiValue(item["OperationalStatus"]);
                checks.Add($"{name}: HealthStatus={health}, OperationalStatus={operational}, BusType={item["BusType"] ?? "Unavailable"}");
                // Severity is Info only when HealthStatus is the string "0" or "Healthy"; any
                // other or missing value is Medium.
                evidence.Add(new HardwareEvidence { EvidenceId = $"storage-health-{Guid.NewGuid():N}", Timestamp = DateTime.Now, Source = "MSFT_PhysicalDisk", Component = HardwareComponent.Storage, TestId = "storage-health-read-checksum", Kind = HardwareEvidenceKind.Observed, Severity = health == "0" || health == "Healthy" ? HardwareEvidenceSeverity.Info : HardwareEvidenceSeverity.Medium, Reliability = .9, ObservedValue = $"Health {health}; Operational {operational}", ExpectedValue = "Healthy/OK", SessionId = context.SessionId, ConfigurationId = context.Options.ConfigurationId, Description = $"Windows Storage Management health for {name}." });
            }
        }
        catch (Exception ex) { warnings.Add($"MSFT_PhysicalDisk unavailable: {ex.Message}"); }
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DeviceId,Temperature,Wear,PowerOnHours,ReadErrorsTotal,WriteErrorsTotal,FlushLatencyMax,ReadLatencyMax,WriteLatencyMax FROM MSFT_StorageReliabilityCounter");
            // Each counter goes through Value, so missing properties print as Unavailable instead
            // of throwing.
            foreach (ManagementObject item in searcher.Get()) checks.Add($"Reliability device {item["DeviceId"] ?? "?"}: temp {Value(item, "Temperature", "C")}, wear {Value(item, "Wear", "%")}, read errors {Value(item, "ReadErrorsTotal", "")}, write errors {Value(item, "WriteErrorsTotal", "")}, power-on {Value(item, "PowerOnHours", "h")}");
        }
        catch (Exception ex) { warnings.Add($"SMART/NVMe reliability counters unavailable: {ex.Message}"); }
    }

    static async Task VerifyExistingFileAsync(DriveInfo drive, List<VerificationMismatch> mismatches, List<string> checks, List<string> warnings, CancellationToken token)
    {
        string? path = null;
        // On the system drive, ntoskrnl.exe is preferred over kernel32.dll; if neither exists, the
        // generic root-directory search below is used.
        if (drive.Name.Equals(Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase)) path = new[] { Path.Combine(Environment.SystemDirectory, "ntoskrnl.exe"), Path.Combine(Environment.SystemDirectory, "kernel32.dll") }.FirstOrDefault(File.Exists);
        path ??= FindReadableFile(drive.RootDirectory.FullName);
        // A drive with no candidate file produces a warning, not a mismatch.
        if (path is null) { warnings.Add($"No suitable existing file was found for a safe read on {drive.Name}."); return; }
        try
        {
            string first = await HashFileAsync(path, token);
            string second = await HashFileAsync(path, token);
            // A mismatch records offset 0 because only whole-file hashes are compared and no byte
            // position is known.
            if (!first.Equals(second, StringComparison.OrdinalIgnoreCase)) mismatches.Add(new VerificationMismatch { Phase = "Disk safe read", Offset = 0, Expected = first, Actual = second });
            checks.Add($"{drive.Name}: existing file read twice; SHA-256 {(first == second ? "matched" : "MISMATCH")}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { warnings.Add($"Safe read on {drive.Name} failed: {ex.Message}"); }
    }

    static async Task VerifyTemporaryFileAsync(DriveInfo drive, List<VerificationMismatch> mismatches, List<string> checks, List<string> warnings, CancellationToken token)
    {
        // The shared directory is removed afterwards only if it is empty, so other entries left in
        // it are kept.
        string directory = Path.Combine(drive.RootDirectory.FullName, "AlleVexStorageTest");
        string path = Path.Combine(directory, $"storage-test-{Guid.NewGuid():N}.bin");
        bool cleaned = false;
        try
        {
            Directory.CreateDirectory(directory);
            byte[] payload = ResultVerificationEngine.CreateDeterministicBuffer(32 * 1024 * 1024, 20260712);
            string expected = ResultVerificationEngine.Sha256Hex(payload);
            // CreateNew refuses to overwrite an existing file. WriteThrough together with
            // Flush(true) asks the OS to push the data to the device before the file is read back.
            await using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.WriteThrough))
            { await stream.WriteAsync(payload, token); stream.Flush(true); }
            // The read-back may be served from cache, as the result's Limitation text notes.
            string actual = await HashFileAsync(path, token);
            if (!expected.Equals(actual, StringComparison.OrdinalIgnoreCase)) mismatches.Add(new VerificationMismatch { Phase = "Disk temporary file", Offset = 0, Expected = expected, Actual = actual });
            checks.Add($"{drive.Name}: temporary 32 MiB write flushed, read and checksum verified");
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { warnings.Add($"Temporary write test on {drive.Name} failed: {ex.Message}"); }
        finally
        {
            // Cleanup runs even after failure or cancellation. If CreateDirectory failed, no file
            // exists and cleaned becomes true. If File.Delete throws, cleaned stays false, so both
            // warnings are added.
            try { if (File.Exists(path)) File.Delete(path); if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory); cleaned = !File.Exists(path); }
            catch (Exception ex) { warnings.Add($"Automatic cleanup failed for {path}: {ex.Message}"); }
            if (!cleaned) warnings.Add($"Temporary test file remains and must be removed manually: {path}");
        }
    }

    static async Task<string> HashFileAsync(string path, CancellationToken token)
    { using var sha = SHA256.Create(); await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan); return Convert.ToHexString(await sha.ComputeHashAsync(stream, token)); }
    static string? FindReadableFile(string root)
    {
        // Picks the largest top-level file between 1 MiB and 256 MiB; access errors or no match
        // return null.
        try { return new DirectoryInfo(root).EnumerateFiles("*", SearchOption.TopDirectoryOnly).Where(f => f.Length >= 1024 * 1024 && f.Length <= 256L * 1024 * 1024).OrderByDescending(f => f.Length).FirstOrDefault()?.FullName; }
        catch { return null; }
    }
    /// <summary>
    /// WMI array properties are joined with commas, for example {a, b} becomes "a,b"; null becomes
    /// Unavailable.
    /// </summary>
    internal static string FormatWmiValue(object? value) => value is Array array ? string.Join(",", array.Cast<object>()) : value?.ToString() ?? "Unavailable";
    /// <summary>
    /// Appends the unit directly, so a Temperature of 40 with unit "C" prints "40C".
    /// </summary>
    static string Value(ManagementObject item, string name, string unit) => item[name] is null ? "Unavailable" : $"{item[name]}{unit}";
}
