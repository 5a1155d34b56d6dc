/*
 * Lists the program-run actions of every scheduled task through the Task Scheduler CIM namespace
 * and turns each action into a snapshot whose suspicion reason comes from AnalyzeAction.
 * AnalyzeAction uses rules from StartupScanner, FileThreatScanner and ServiceScanner. A task with
 * several exec actions yields one snapshot per action. Any exception during the query or
 * enumeration ends the scan silently and keeps whatever was gathered. The result lists suspicious
 * entries first, then sorts by path plus name.
 */
using System.Management;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

/// <summary>
/// Reads the program actions of all scheduled tasks from the Task Scheduler CIM provider (what Get-ScheduledTask uses)
/// and judges each action with StartupScanner's command rule and the file and name rules of the other scanners.
/// </summary>
public sealed class ScheduledTaskScanner
{
    public Task<IReadOnlyList<ScheduledTaskSnapshot>> ScanAsync()
    {
        var results = new List<ScheduledTaskSnapshot>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\TaskScheduler",
                "SELECT TaskName, TaskPath, Actions FROM MSFT_ScheduledTask");

            foreach (ManagementObject task in searcher.Get())
            {
                var taskName = task["TaskName"]?.ToString() ?? "";
                var taskPath = task["TaskPath"]?.ToString() ?? "";

                // Actions holds embedded objects; a null or non-array value makes this loop run
                // zero times.
                foreach (var action in task["Actions"] as ManagementBaseObject[] ?? [])
                {
                    // Only exec actions carry Execute and Arguments; COM-handler and other action
                    // classes produce no snapshot.
                    if (action.ClassPath.ClassName != "MSFT_TaskExecAction")
                        continue;

                    var command = action["Execute"]?.ToString() ?? "";
                    var arguments = action["Arguments"]?.ToString() ?? "";
                    var reason = AnalyzeAction(taskName, taskPath, command, arguments);

                    // An action counts as suspicious exactly when AnalyzeAction returned a
                    // non-empty reason.
                    results.Add(new ScheduledTaskSnapshot
                    {
                        TaskName = taskName,
                        TaskPath = taskPath,
                        Command = command,
                        Arguments = arguments,
                        IsSuspicious = reason.Length > 0,
                        SuspicionReason = reason
                    });
                }
            }
        }
        catch
        {
            // The Task Scheduler provider exists on Windows only.
        }

        // Descending on the bool puts true before false; ties sort by the concatenated string,
        // e.g. "\Microsoft\Windows\" + "Defrag".
        return Task.FromResult<IReadOnlyList<ScheduledTaskSnapshot>>(results
            .OrderByDescending(t => t.IsSuspicious)
            .ThenBy(t => t.TaskPath + t.TaskName)
            .ToList());
    }

    /// <summary>
    /// Each rule that matches adds one sentence; the sentences are joined with spaces, so "" means
    /// no rule matched.
    /// </summary>
    private static string AnalyzeAction(string taskName, string taskPath, string command, string arguments)
    {
        // Execute may be quoted and may hold variables such as %windir%; surrounding whitespace
        // goes first, then end quotes, then the variables are expanded.
        var executable = Environment.ExpandEnvironmentVariables(command.Trim().Trim('"'));
        var lowerExecutable = executable.ToLowerInvariant();
        var lowerName = taskName.ToLowerInvariant();
        var reasons = new List<string>();

        // The startup rule sees the expanded program and expanded arguments as one command line.
        var startup = StartupScanner.AnalyzeStartupCommand(taskName, executable + " " + Environment.ExpandEnvironmentVariables(arguments));
        if (startup.IsSuspicious)
            reasons.Add(startup.Reason);

        // A bare name such as "cmd.exe" has no known folder, so the location check only runs on
        // rooted paths.
        if (Path.IsPathRooted(executable) && FileThreatScanner.LooksLikeFakeSystemFile(Path.GetFileName(lowerExecutable), lowerExecutable))
            reasons.Add("Task runs a file named like a Windows/system/security component outside trusted Windows or Program Files locations.");

        // All three conditions must hold. Tasks under \Microsoft\ never trigger this rule,
        // whatever their name or folder.
        if (!taskPath.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) &&
            FileThreatScanner.AnalyzeName(taskName).IsRandomish &&
            ServiceScanner.IsUserWritableLocation(lowerExecutable))
        {
            reasons.Add("Task has a random-looking name outside \\Microsoft\\ and runs a program from a user-writable folder.");
        }

        // Both the lowercased task name and the lowercased expanded program path are checked.
        if (ServiceScanner.ContainsSuspiciousTerms(lowerName) || ServiceScanner.ContainsSuspiciousTerms(lowerExecutable))
            reasons.Add("Task name or program contains terms commonly associated with malware, miners, loaders, or hack tools.");

        return string.Join(" ", reasons);
    }
}
