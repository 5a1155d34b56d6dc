/*
 * Runs one hardware test in a separate worker process and talks to it only through files in a
 * per-session, per-test folder. It writes a request JSON, starts the worker with the request,
 * result and state paths, then polls the state file every half second to forward progress and to
 * watch for heartbeat silence. A run succeeds only with exit code 0 and a result file. Otherwise
 * the text of a ".error" file next to the result, or the exit code, becomes an
 * InvalidOperationException. On cancellation or heartbeat timeout the whole worker process tree is
 * killed before the exception is thrown.
 */
using System.Diagnostics;
using System.Text.Json;

namespace AlleVex.Core.HardwareValidation;

/// <summary>
/// Runs one test in the ValidationWorker process, so a crash or hang under load cannot take the caller down with it.
/// WorkerTimeoutSeconds is the longest heartbeat silence tolerated, not a limit on the test's duration.
/// </summary>
public sealed class IsolatedValidationWorkerRunner
{
    /// <summary>
    /// Indented so the request file is readable on disk; case-insensitive so result and state files
    /// parse whatever casing the worker uses for property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public async Task<HardwareTestResult> RunAsync(IHardwareValidationTest test, HardwareTestContext context, IProgress<HardwareTestProgress> progress, CancellationToken cancellationToken)
    {
        // StorageRoot/Worker/SessionId/TestId, so different tests, or the same test in different
        // sessions, never share request, state or result files.
        var workDirectory = Path.Combine(context.StorageRoot, "Worker", context.SessionId, test.TestId);
        Directory.CreateDirectory(workDirectory);
        var requestPath = Path.Combine(workDirectory, "request.json");
        var resultPath = Path.Combine(workDirectory, "result.json");
        var statePath = Path.Combine(workDirectory, "state.json");
        // Leftovers from an earlier run in the same folder must go first, or an old result could
        // be taken as this run's outcome and an old heartbeat forwarded as new. File.Delete does
        // not throw for a file that is absent.
        foreach (var stale in new[] { resultPath, resultPath + ".error", statePath }) File.Delete(stale);
        await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(new ValidationWorkerRequest { TestId = test.TestId, Context = context }, JsonOptions), cancellationToken);

        var startInfo = CreateStartInfo();
        // ArgumentList passes each path as its own argument, so a storage root containing spaces
        // needs no quoting.
        foreach (var argument in new[] { "--request", requestPath, "--result", resultPath, "--state", statePath }) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("ValidationWorker did not start.");
        // Never below one second: a WorkerTimeoutSeconds of 0 or less gives a 1-second limit.
        var timeout = TimeSpan.FromSeconds(Math.Max(1, context.Options.WorkerTimeoutSeconds));
        // The clock starts at launch, so the worker must write its first state within the timeout.
        var lastHeartbeat = DateTime.UtcNow;
        DateTime? lastStateHeartbeat = null;
        // A heartbeat counts only when HeartbeatUtc differs from the last one seen; a state file
        // rewritten with the same time, or unreadable because it is being written, does not extend
        // the deadline. Progress is forwarded only together with a new heartbeat.
        void ForwardState()
        {
            var state = ReadState(statePath);
            if (state is null || state.HeartbeatUtc == lastStateHeartbeat) return;
            lastStateHeartbeat = state.HeartbeatUtc;
            lastHeartbeat = DateTime.UtcNow;
            if (state.Progress is not null) progress.Report(state.Progress);
        }
        try
        {
            while (!process.HasExited)
            {
                // Cancellation surfaces here as OperationCanceledException and is handled by the
                // catch below.
                await Task.Delay(500, cancellationToken);
                ForwardState();
                // Example: with a 30-second timeout and the last new heartbeat 31 seconds ago, the
                // worker is killed. The second HasExited check spares a worker that finished
                // during this pass, and the loop then ends normally.
                if (DateTime.UtcNow - lastHeartbeat > timeout && !process.HasExited)
                {
                    Kill(process);
                    // TimeoutException is not an OperationCanceledException, so it passes the
                    // catch below and leaves the method directly.
                    throw new TimeoutException($"ValidationWorker sent no heartbeat for {timeout.TotalSeconds:0} seconds and was stopped.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The worker is stopped before rethrowing, and the new exception carries the caller's
            // token.
            Kill(process);
            throw new OperationCanceledException("Validation was cancelled; the worker process was stopped.", cancellationToken);
        }

        // Not cancellable: the worker has already exited, and its result is collected even if
        // cancellation arrives now.
        await process.WaitForExitAsync(CancellationToken.None);
        // One last read picks up progress written just before the worker exited.
        ForwardState();
        if (process.ExitCode == 0 && File.Exists(resultPath))
        {
            // An empty result throws before the cleanup below, so the work folder stays for
            // inspection.
            var result = JsonSerializer.Deserialize<HardwareTestResult>(await File.ReadAllTextAsync(resultPath, CancellationToken.None), JsonOptions)
                ?? throw new InvalidDataException("ValidationWorker wrote an empty result.");
            // Cleanup only on success and ignored when it fails; every failure path keeps the
            // folder with its request, state and error files.
            try { Directory.Delete(workDirectory, true); } catch { }
            return result;
        }

        // The worker's own error text wins over the generic exit-code message.
        var error = File.Exists(resultPath + ".error") ? await File.ReadAllTextAsync(resultPath + ".error", CancellationToken.None) : "";
        throw new InvalidOperationException(error.Length > 0 ? error : $"ValidationWorker exited with code {process.ExitCode} without a result.");
    }

    /// <summary>
    /// Prefers a native launcher next to the application, first the .exe name and then the bare
    /// name. Otherwise ValidationWorker.dll runs through a dotnet host: DOTNET_HOST_PATH, else the
    /// current process when that is itself dotnet, else "dotnet" looked up on PATH.
    /// </summary>
    private static ProcessStartInfo CreateStartInfo()
    {
        var folder = AppContext.BaseDirectory;
        foreach (var name in new[] { "ValidationWorker.exe", "ValidationWorker" })
        {
            var path = Path.Combine(folder, name);
            if (File.Exists(path)) return new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true };
        }

        var assembly = Path.Combine(folder, "ValidationWorker.dll");
        if (!File.Exists(assembly)) throw new FileNotFoundException("ValidationWorker was not found next to the application.", assembly);
        var host = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
        // Example: an app started as "dotnet App.dll" has a ProcessPath ending in dotnet, so that
        // same host starts the worker.
        if (string.IsNullOrEmpty(host)) host = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
        var startInfo = new ProcessStartInfo(host) { UseShellExecute = false, CreateNoWindow = true };
        startInfo.ArgumentList.Add(assembly);
        return startInfo;
    }

    /// <summary>
    /// The worker may be writing the file at the same moment; a missing, locked or half-written
    /// state file yields null and is simply retried on the next poll.
    /// </summary>
    private static ValidationWorkerState? ReadState(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<ValidationWorkerState>(File.ReadAllText(path), JsonOptions) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Kills the whole tree; an InvalidOperationException from a process that exited in between is
    /// ignored. It then waits up to five seconds, and WaitForExit with a time limit does not throw
    /// if the process is still alive.
    /// </summary>
    private static void Kill(Process process)
    {
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        process.WaitForExit(5000);
    }
}
