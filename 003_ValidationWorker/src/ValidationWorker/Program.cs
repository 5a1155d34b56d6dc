/*
 * Runs one hardware validation test and reports through files named on the command line. Main
 * reads a JSON request, creates the test from a catalog by its id, and runs it. While it runs, a
 * once-a-second heartbeat and the progress callback both rewrite the state file with the latest
 * progress. The heartbeat is stopped before the result JSON is written. Exit code 0 means success,
 * 1 means failure with details in a ".error" file, and 2 means an argument is missing.
 */
using System.Text.Json;
using AlleVex.Core.HardwareValidation;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        string requestPath = ReadArgument(args, "--request");
        string resultPath = ReadArgument(args, "--result");
        string statePath = ReadArgument(args, "--state");
        // Any missing path returns 2 before any file is touched; "--result" as the last argument
        // counts as missing.
        if (string.IsNullOrWhiteSpace(requestPath) || string.IsNullOrWhiteSpace(resultPath) || string.IsNullOrWhiteSpace(statePath)) return 2;
        var jsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };
        try
        {
            var request = JsonSerializer.Deserialize<ValidationWorkerRequest>(await File.ReadAllTextAsync(requestPath), jsonOptions) ?? throw new InvalidOperationException("Worker request was empty.");
            IHardwareValidationTest test = HardwareTestCatalog.Create(request.TestId) ?? throw new InvalidOperationException("Unknown test id: " + request.TestId);
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            using var heartbeatCts = new CancellationTokenSource();
            HardwareTestProgress latest = null;
            Task heartbeat = Task.Run(async () =>
            {
                while (await timer.WaitForNextTickAsync(heartbeatCts.Token))
                {
                    try
                    {
                        string temp = $"{statePath}.{Guid.NewGuid():N}.tmp";
                        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(new ValidationWorkerState { HeartbeatUtc = DateTime.UtcNow, Progress = latest }, jsonOptions));
                        // Writing to a unique temp file and then replacing the state file means
                        // readers never see partial JSON; a failed beat is skipped and the loop
                        // goes on.
                        File.Move(temp, statePath, true);
                    }
                    catch { }
                }
            });
            var progress = new Progress<HardwareTestProgress>(p =>
            {
                // Shared with the heartbeat, so each later beat repeats the most recent progress.
                latest = p;
                try
                {
                    string temp = $"{statePath}.{Guid.NewGuid():N}.tmp"; // its own file: the heartbeat writes the state too
                    File.WriteAllText(temp, JsonSerializer.Serialize(new ValidationWorkerState { HeartbeatUtc = DateTime.UtcNow, Progress = p }, jsonOptions));
                    File.Move(temp, statePath, true);
                }
                catch { }
            });
            HardwareTestResult result = await test.ExecuteAsync(request.Context, progress, CancellationToken.None);
            heartbeatCts.Cancel();
            // Awaiting the loop ensures no state write finishes after the result appears.
            try { await heartbeat; } catch (OperationCanceledException) { }
            string resultTemp = resultPath + ".tmp";
            await File.WriteAllTextAsync(resultTemp, JsonSerializer.Serialize(result, jsonOptions));
            // The result file appears only once it is complete.
            File.Move(resultTemp, resultPath, true);
            return 0;
        }
        catch (Exception ex)
        {
            // A failed error write is ignored so 1 is still returned.
            try { await File.WriteAllTextAsync(resultPath + ".error", ex.ToString()); } catch { }
            return 1;
        }
    }
    internal static string ReadArgument(string[] args, string name)
    {
        // Matches the first occurrence, ignoring case; the value is the next element.
        int i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
