/*
 * Builds one snapshot per running process by joining Process objects with Win32_Process details on
 * the process id, and flags it through GetSuspicionReason. The names of all processes are
 * collected first, so each snapshot can name its parent. Owner and publisher are looked up only
 * for flagged processes. A process that exits mid-read is dropped, and the list shows flagged
 * processes first, then the largest by memory.
 */
using System.Diagnostics;
using System.Management;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

/// <summary>
/// Lists running processes through System.Diagnostics.Process; on Windows, Win32_Process adds the command line, the
/// parent and the owner. A process is judged by the file rules of FileThreatScanner and the command rules of StartupScanner.
/// </summary>
public sealed class ProcessScanner
{
    public Task<IReadOnlyList<ProcessSnapshot>> ScanAsync()
    {
        var results = new List<ProcessSnapshot>();

        try
        {
            // One WMI query up front fills a dictionary keyed by id; without WMI it is empty, and
            // every path falls back to MainModule.
            var details = ReadWin32Processes();
            var names = new Dictionary<int, string>();
            // The same array is walked twice: first to map ids to names for the parent lookup,
            // then to build snapshots; a name that cannot be read is only left out of the map.
            var running = Process.GetProcesses();

            foreach (var process in running)
            {
                try { names[process.Id] = process.ProcessName; } catch { }
            }

            foreach (var process in running)
            {
                // Each Process is disposed after its snapshot is attempted, including those that
                // return null.
                using (process)
                {
                    var snapshot = CreateSnapshot(process, details, names);
                    if (snapshot is not null)
                        results.Add(snapshot);
                }
            }
        }
        catch
        {
        }

        // Suspicious processes come first, since descending order puts true before false, then the
        // largest working set first.
        return Task.FromResult<IReadOnlyList<ProcessSnapshot>>(results
            .OrderByDescending(p => p.IsSuspicious)
            .ThenByDescending(p => p.MemoryMb)
            .ToList());
    }

    /// <summary>
    /// The rule for "is this running process suspicious", shared with the monitor's process watch.
    /// Returns the reasons, or "" when nothing is suspicious. Self-test simulator processes say "threat-simulation".
    /// </summary>
    internal static string GetSuspicionReason(string name, string path, string commandLine)
    {
        // A self-test simulator path skips every other rule, so that process gets this single
        // reason.
        if (MalwareArtifactScanner.IsSelfTestPath(path) || MalwareArtifactScanner.IsSelfTestPath(commandLine))
            return "Known AlleVex threat-simulation process: it runs from or with an AlleVex self-test simulator folder.";

        var reasons = new List<string>();
        var lowerPath = FileThreatScanner.ToRulePath(path);
        var lowerCommand = commandLine.ToLowerInvariant();

        // File rules need a path; with none, only the command-line and name rules below apply.
        if (path.Length > 0)
        {
            var info = new FileInfo(path);
            var lowerName = info.Name.ToLowerInvariant();
            var fakeSystemName = FileThreatScanner.LooksLikeFakeSystemFile(lowerName, lowerPath);
            var doubleExtension = FileThreatScanner.HasDoubleExtension(lowerName);

            if (fakeSystemName)
                reasons.Add("Process name resembles a Windows/system/security component but runs outside trusted Windows or Program Files locations.");

            if (doubleExtension)
                reasons.Add("Process executable uses a double extension pattern commonly used to disguise executables.");

            if (FileThreatScanner.IsTempOrDownloadPath(lowerPath) && !FileThreatScanner.IsKnownSafePath(info, lowerPath, lowerName))
                reasons.Add("Process runs an executable from a Temp or Downloads folder.");

            // A trusted publisher clears only a lone Temp or Downloads reason. With a fake system
            // name or double extension, the reasons stay and the file metadata is not read at all.
            if (reasons.Count > 0 && !fakeSystemName && !doubleExtension &&
                FileThreatScanner.ReadFileMetadata(info).HasTrustedPublisher)
            {
                reasons.Clear();
            }
        }

        // The rundll32-from-AppData check runs only when the abused-tool check does not match, so
        // at most one command-line reason is added.
        if (StartupScanner.UsesAbusedLaunchTool(lowerCommand))
            reasons.Add("Command line uses scripting or system execution tools often abused by malware.");
        else if (StartupScanner.UsesRundll32FromAppData(lowerCommand))
            reasons.Add("Command line runs rundll32 with a user-writable AppData path.");

        // Name and path are tested separately, and a match in either adds the one shared reason.
        if (ServiceScanner.ContainsSuspiciousTerms(name.ToLowerInvariant()) || ServiceScanner.ContainsSuspiciousTerms(lowerPath))
            reasons.Add("Process name or path contains terms commonly associated with malware, miners, loaders, or hack tools.");

        // Reasons are joined with spaces, so no reasons give "", which CreateSnapshot reads as not
        // suspicious.
        return string.Join(" ", reasons);
    }

    private static ProcessSnapshot? CreateSnapshot(
        Process process,
        IReadOnlyDictionary<int, Win32ProcessDetails> details,
        IReadOnlyDictionary<int, string> names)
    {
        try
        {
            var id = process.Id;
            var name = process.ProcessName;
            details.TryGetValue(id, out var detail);
            var path = detail?.ExecutablePath ?? "";

            // When WMI gave no path, MainModule is tried; it can throw for processes that cannot
            // be opened, which leaves the path empty.
            if (path.Length == 0)
            {
                try { path = process.MainModule?.FileName ?? ""; } catch { }
            }

            var commandLine = detail?.CommandLine ?? "";
            var reason = GetSuspicionReason(name, path, commandLine);
            var suspicious = reason.Length > 0;
            // Without details the parent id is 0, and the parent name is whatever the map holds
            // for id 0, or "".
            var parentId = detail?.ParentProcessId ?? 0;

            // The owner is read only when the process is flagged and has WMI details, and the
            // publisher only when it is flagged. Working set bytes become MB at one decimal:
            // 157286400 gives 150.0.
            return new ProcessSnapshot
            {
                ProcessId = id,
                Name = name,
                FilePath = path,
                CommandLine = commandLine,
                ParentProcessId = parentId,
                ParentProcessName = names.GetValueOrDefault(parentId, ""),
                StartTime = ReadStartTime(process),
                UserAccount = suspicious && detail is not null ? ReadOwner(id) : "Unable to verify",
                Publisher = suspicious ? ReadPublisher(path) : "Unable to verify",
                PathUnavailable = path.Length == 0,
                IsUserWritablePath = ServiceScanner.IsUserWritableLocation(FileThreatScanner.ToRulePath(path)),
                ExecutableExists = path.Length > 0 && File.Exists(path),
                MemoryMb = Math.Round(process.WorkingSet64 / 1024d / 1024d, 1),
                IsSuspicious = suspicious,
                SuspicionReason = reason
            };
        }
        catch
        {
            // The process exited while it was being read.
            return null;
        }
    }

    /// <summary>
    /// StartTime can throw for processes that cannot be accessed, and null then means the time is
    /// unknown.
    /// </summary>
    private static DateTime? ReadStartTime(Process process)
    {
        try
        {
            return process.StartTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An empty publisher from the metadata reads as unsigned or unverifiable.
    /// </summary>
    private static string ReadPublisher(string path)
    {
        if (path.Length == 0)
            return "Unable to verify";

        var publisher = FileThreatScanner.ReadFileMetadata(new FileInfo(path)).Publisher;
        return publisher.Length > 0 ? publisher : "Unsigned or unable to verify";
    }

    private static Dictionary<int, Win32ProcessDetails> ReadWin32Processes()
    {
        var details = new Dictionary<int, Win32ProcessDetails>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, ExecutablePath, CommandLine, ParentProcessId FROM Win32_Process");

            // A later row with the same id overwrites the earlier one.
            foreach (ManagementObject item in searcher.Get())
            {
                var id = Convert.ToInt32(item["ProcessId"]);
                details[id] = new Win32ProcessDetails(
                    item["ExecutablePath"]?.ToString(),
                    item["CommandLine"]?.ToString() ?? "",
                    Convert.ToInt32(item["ParentProcessId"]));
            }
        }
        catch
        {
            // Win32_Process exists on Windows only; elsewhere the command line, parent and owner stay empty.
        }

        return details;
    }

    private static string ReadOwner(int processId)
    {
        try
        {
            using var item = new ManagementObject($"Win32_Process.Handle='{processId}'");
            var owner = new object[2];
            return Convert.ToInt32(item.InvokeMethod("GetOwner", owner)) == 0
                ? $"{owner[1]}\\{owner[0]}"
                : "Unable to verify";
        }
        catch
        {
            return "Unable to verify";
        }
    }

    private sealed record Win32ProcessDetails(string? ExecutablePath, string CommandLine, int ParentProcessId);
}
