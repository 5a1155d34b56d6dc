/*
 * Runs the ValidationWorker executable as a child process for the VRAM pattern test. The OpenCL
 * library from stubs/opencl is placed first on LD_LIBRARY_PATH. The test then reads the worker's
 * result file and checks that it passed, found no mismatches and verified a nonzero number of
 * bytes.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlleVex.Core.HardwareValidation;

namespace AlleVex.Tests;

// Runs one GPU test in the ValidationWorker through the OpenCL GPU stand-in (stubs/opencl over PoCL), built by .ci/run.
[Collection("Worker processes")]
public class GpuStandInTests
{
    [Fact]
    public async Task Vram_test_passes_through_the_OpenCL_GPU_stand_in()
    {
        var standIn = Path.Combine(RepositoryRoot(), "stubs", "opencl");
        // Fails at once with build instructions when the shared library is absent.
        Assert.True(File.Exists(Path.Combine(standIn, "libOpenCL.dll.so")), $"The OpenCL GPU stand-in is not built: run bash stubs/opencl/build.sh (or bash .ci/run). Looked in {standIn}.");
        var folder = Directory.CreateTempSubdirectory().FullName;
        var request = Path.Combine(folder, "request.json");
        var resultPath = Path.Combine(folder, "result.json");
        // A 1 percent VRAM allocation keeps the test buffer small.
        File.WriteAllText(request, JsonSerializer.Serialize(new ValidationWorkerRequest { TestId = "gpu-vram-pattern-readback", Context = new HardwareTestContext { Options = new() { VramAllocationPercent = 1 } } }));
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ValidationWorker"), ["--request", request, "--result", resultPath, "--state", Path.Combine(folder, "state.json")]) { RedirectStandardError = true };
        // Prepends the library folder to any existing LD_LIBRARY_PATH and drops an unset or empty
        // value, so no empty entry is added.
        start.Environment["LD_LIBRARY_PATH"] = string.Join(':', new[] { standIn, Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") }.Where(p => !string.IsNullOrEmpty(p)));

        using var process = Process.Start(start)!;
        // Stderr is drained while the worker runs so a full pipe cannot stall it. The text is
        // awaited only for the failure message.
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        // After five minutes the whole process tree is killed and the cancellation is rethrown,
        // which fails the test.
        try { await process.WaitForExitAsync(timeout.Token); } catch (OperationCanceledException) { process.Kill(true); throw; }

        Assert.True(process.ExitCode == 0, $"worker exit {process.ExitCode}: {await error}");
        var result = JsonSerializer.Deserialize<HardwareTestResult>(File.ReadAllText(resultPath))!;
        Assert.True(result.Status == HardwareTestStatus.Passed, $"{result.Status}: {result.Limitation}");
        Assert.Equal(0, result.VerifiedMismatches);
        // The last completed check must start with a byte count that may contain digits, dots,
        // commas or spaces. Non-digits are stripped before parsing, so any group separator is
        // accepted.
        var verified = Regex.Match(result.CompletedChecks.Last(), @"^([\d.,\s]+) bytes of VRAM buffer verified");
        Assert.True(verified.Success, result.CompletedChecks.Last());
        Assert.True(ulong.Parse(Regex.Replace(verified.Groups[1].Value, @"\D", "")) > 0, result.CompletedChecks.Last());
    }

    private static string RepositoryRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "AlleVex.sln"))) return dir.FullName;
        throw new InvalidOperationException($"No AlleVex.sln above {AppContext.BaseDirectory}.");
    }
}
