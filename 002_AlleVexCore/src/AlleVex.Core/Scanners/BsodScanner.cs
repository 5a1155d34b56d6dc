/*
 * Builds a list of recent blue-screen crash records from two sources: bugcheck events in the
 * Windows System log, read through a PowerShell child process, and .dmp files under the Windows
 * folder that no event already names. Each record gets a category, cause and advice from a fixed
 * table keyed by the normalized bugcheck code. The combined list is sorted newest first. Then each
 * dump file that exists is opened once in a console debugger, if one is found. Code, name, module
 * and stack details parsed from the debugger's text replace or extend the table-based guess. Every
 * path that fails yields a record carrying a failure reason rather than an exception.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

public sealed class BsodScanner
{
    /// <summary>
    /// Captures the hex code and the parenthesised parameter list from an event message. The lazy
    /// group with Singleline stops at the first closing parenthesis, even across line breaks.
    /// </summary>
    private static readonly Regex BugCheckRegex = new(
        @"bugcheck was:\s*(0x[0-9a-fA-F]+)\s*\((.*?)\)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Stops at the first dot, then takes an optional ".dmp" suffix, case-insensitive. For example
    /// "dump was saved in: C:\Windows\MEMORY.DMP." yields "C:\Windows\MEMORY.DMP", without the
    /// trailing full stop.
    /// </summary>
    private static readonly Regex DumpPathRegex = new(
        @"dump was saved in:\s*([^\.\r\n]+(?:\.dmp)?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a BUGCHECK_CODE line from the debugger's analysis. Bare digits such as "1a" are
    /// accepted because NormalizeBugCheckCode adds the prefix later.
    /// </summary>
    private static readonly Regex AnalyzeBugCheckRegex = new(
        @"BUGCHECK_CODE:\s*\(?([0-9a-fA-Fx]+)\)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a line that starts with an upper-case symbolic name followed by a code in
    /// parentheses, such as "VIDEO_TDR_FAILURE (116)". Multiline makes ^ match at each line start.
    /// </summary>
    private static readonly Regex BugCheckNameRegex = new(
        @"^([A-Z0-9_]+)\s*\(([0-9a-fA-Fx]+)\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>
    /// The .+ does not cross a line break, so only the rest of that one line is captured.
    /// </summary>
    private static readonly Regex ProbablyCausedByRegex = new(
        @"Probably caused by\s*:\s*(.+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// With Multiline, $ matches before '\n' but not before '\r'. On CRLF output the captured value
    /// keeps a trailing '\r', which the caller's Trim removes.
    /// </summary>
    private static readonly Regex KeyValueRegex = new(
        @"^(MODULE_NAME|IMAGE_NAME|FAILURE_BUCKET_ID|PROCESS_NAME|SYMBOL_NAME):\s*(.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// The list is ordered newest first before enrichment, because the debugger pass depends on
    /// that order to decide which record gets a shared dump. Records with no time use
    /// DateTime.MinValue and so sort last.
    /// </summary>
    public async Task<IReadOnlyList<BsodDumpSnapshot>> ScanAsync()
    {
        // Events are materialized first because the dump-file scan compares against their DumpPath
        // values.
        var events = (await ScanBugCheckEventsAsync()).ToList();
        var files = ScanDumpFilesWithoutEvents(events).ToList();

        return await EnrichWithDebuggerAsync(events.Concat(files)
            .OrderByDescending(r => r.TimeCreated ?? DateTime.MinValue)
            .ToList());
    }

    /// <summary>
    /// Reads up to 30 event-1001 records from the System log and turns each into a snapshot. Any
    /// exception, including malformed JSON or a bad date in any one event, discards every event and
    /// returns an empty list.
    /// </summary>
    private static async Task<IReadOnlyList<BsodDumpSnapshot>> ScanBugCheckEventsAsync()
    {
        try
        {
            // -MaxEvents 30 is applied before the Where-Object filter, so fewer than 30 may
            // survive. SilentlyContinue keeps Get-WinEvent errors, such as no matching events, off
            // the output.
            var script =
                """
                $ErrorActionPreference = 'SilentlyContinue';

                $events = Get-WinEvent -FilterHashtable @{
                    LogName='System'
                    Id=1001
                } -MaxEvents 30 | Where-Object {
                    $_.ProviderName -like '*BugCheck*' -or
                    $_.ProviderName -like '*WER-SystemErrorReporting*' -or
                    $_.Message -like '*bugcheck*'
                } | Select-Object TimeCreated, Id, ProviderName, Message

                $events | ConvertTo-Json -Compress -Depth 4
                """;

            // An empty string here covers a timeout, a process that failed to start, and no
            // matching events.
            var output = await RunPowerShellAsync(script, TimeSpan.FromSeconds(15));
            if (string.IsNullOrWhiteSpace(output))
                return [];

            using var document = JsonDocument.Parse(output);
            var root = document.RootElement;

            var snapshots = new List<BsodDumpSnapshot>();

            // ConvertTo-Json writes a single event as a bare object rather than a one-element
            // array, so both shapes have to be handled.
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in root.EnumerateArray())
                    snapshots.Add(CreateFromEvent(item));
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                snapshots.Add(CreateFromEvent(root));
            }

            // Drops events where neither a bugcheck code was parsed nor any message text exists.
            return snapshots
                .Where(r => !string.IsNullOrWhiteSpace(r.BugCheckCode) || !string.IsNullOrWhiteSpace(r.RawMessage))
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Adds dump files from the Minidump folder and MEMORY.DMP that no event record already points
    /// at. The catch keeps whatever entries were added before an exception.
    /// </summary>
    private static IEnumerable<BsodDumpSnapshot> ScanDumpFilesWithoutEvents(IReadOnlyList<BsodDumpSnapshot> existing)
    {
        var snapshots = new List<BsodDumpSnapshot>();

        try
        {
            var candidatePaths = new List<string>();

            // Path.Combine with the Windows folder gives the system's own dump locations, for
            // example C:\Windows\Minidump and C:\Windows\MEMORY.DMP.
            var minidumpFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
            if (Directory.Exists(minidumpFolder))
                candidatePaths.AddRange(Directory.GetFiles(minidumpFolder, "*.dmp"));

            var memoryDump = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "MEMORY.DMP");
            if (File.Exists(memoryDump))
                candidatePaths.Add(memoryDump);

            // The case-insensitive Distinct matches how Windows treats file names.
            foreach (var path in candidatePaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Both sides go through GetFullPath, so an event path written in a different but
                // equivalent form still counts as a match.
                var matchesExisting = existing.Any(e =>
                    !string.IsNullOrWhiteSpace(e.DumpPath) &&
                    string.Equals(Path.GetFullPath(e.DumpPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

                if (matchesExisting)
                    continue;

                var info = new FileInfo(path);

                // An empty code selects the table's "Unknown" entry. The record's name and
                // category then come from that entry until the debugger pass replaces them.
                var analysis = AnalyzeBugCheck("");

                snapshots.Add(new BsodDumpSnapshot
                {
                    TimeCreated = info.LastWriteTime,
                    Source = "Dump file",
                    DumpPath = path,
                    DumpFileExists = true,
                    BugCheckName = analysis.Name,
                    ProbableCategory = analysis.Category,
                    ProbableCause = "A dump file exists, but AlleVex could not match it to a BugCheck event yet. Debugger analysis will be attempted if Windows Debugging Tools are installed.",
                    RecommendedAction = "Install WinDbg Preview or Windows Debugging Tools to allow AlleVex to run debugger-based dump analysis.",
                    DebuggerFailureReason = ""
                });
            }
        }
        catch
        {
        }

        return snapshots;
    }

    /// <summary>
    /// Runs the debugger on each record's dump in sequence, each run allowed up to 75 seconds, and
    /// returns a new list in the same order. If no debugger exists, every record is returned with a
    /// failure reason and an empty tool path.
    /// </summary>
    private static async Task<IReadOnlyList<BsodDumpSnapshot>> EnrichWithDebuggerAsync(IReadOnlyList<BsodDumpSnapshot> snapshots)
    {
        var debuggerPath = FindDebuggerTool();

        if (string.IsNullOrWhiteSpace(debuggerPath))
            return snapshots.Select(s => WithDebuggerFailure(s, "Debugger tool not found. Install WinDbg Preview or Windows Debugging Tools for full dump analysis.")).ToList();

        var enriched = new List<BsodDumpSnapshot>();
        // Newest first: each crash overwrites MEMORY.DMP, so a dump belongs to the newest event that names it.
        var analyzedDumps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var snapshot in snapshots)
        {
            // A record is passed through unchanged when it has no dump path, when its file is
            // gone, or when the same full path was already analyzed for a newer record.
            // HashSet.Add returns false for that last case.
            if (string.IsNullOrWhiteSpace(snapshot.DumpPath) || !File.Exists(snapshot.DumpPath) || !analyzedDumps.Add(Path.GetFullPath(snapshot.DumpPath)))
            {
                enriched.Add(snapshot);
                continue;
            }

            // The dump-file existence check above runs before any process is started, so a missing
            // file never reaches the debugger.
            var result = await AnalyzeDumpWithDebuggerAsync(debuggerPath, snapshot.DumpPath);

            if (!result.Success)
            {
                enriched.Add(WithDebuggerFailure(snapshot, result.Error, debuggerPath));
                continue;
            }

            enriched.Add(MergeDebuggerAnalysis(snapshot, result.Output, debuggerPath));
        }

        return enriched;
    }

    /// <summary>
    /// Builds a new record from the debugger's text and keeps the event's time, source, path,
    /// parameters and raw message. When the output contains no recognizable code, the code and name
    /// fall back to the event's values.
    /// </summary>
    private static BsodDumpSnapshot MergeDebuggerAnalysis(BsodDumpSnapshot snapshot, string output, string debuggerPath)
    {
        var bugCheckCode = snapshot.BugCheckCode;
        var bugCheckName = snapshot.BugCheckName;

        // Example: the line "VIDEO_TDR_FAILURE (116)" sets the name to "VIDEO_TDR_FAILURE" and the
        // code to "0x00000116".
        var nameMatch = BugCheckNameRegex.Match(output);
        if (nameMatch.Success)
        {
            bugCheckName = nameMatch.Groups[1].Value.Trim();
            bugCheckCode = NormalizeBugCheckCode(nameMatch.Groups[2].Value);
        }

        // When both patterns match, this later BUGCHECK_CODE match replaces the code from the name
        // line, while the name from that line stays.
        var analyzeCodeMatch = AnalyzeBugCheckRegex.Match(output);
        if (analyzeCodeMatch.Success)
            bugCheckCode = NormalizeBugCheckCode(analyzeCodeMatch.Groups[1].Value);

        var probablyCausedBy = GetSingleLineMatch(output, ProbablyCausedByRegex);

        string moduleName = "";
        string imageName = "";
        string failureBucket = "";
        string processName = "";

        // If a key appears more than once, the last occurrence wins. Keys missing from the output
        // stay as empty strings.
        foreach (Match kv in KeyValueRegex.Matches(output))
        {
            var key = kv.Groups[1].Value.Trim().ToUpperInvariant();
            var value = kv.Groups[2].Value.Trim();

            switch (key)
            {
                case "MODULE_NAME":
                    moduleName = value;
                    break;
                case "IMAGE_NAME":
                    imageName = value;
                    break;
                case "FAILURE_BUCKET_ID":
                    failureBucket = value;
                    break;
                case "PROCESS_NAME":
                    processName = value;
                    break;
            }
        }

        // Category, cause and advice are looked up again from the final code, so the debugger's
        // code replaces the event's guess.
        var analysis = AnalyzeBugCheck(bugCheckCode);

        var summary = BuildDebuggerSummary(output);
        var stackSummary = ExtractStackSummary(output);

        var finalCause = analysis.Cause;

        // Example: a probable module of "foo.sys" appends " Debugger probable module: foo.sys." to
        // the table's cause text.
        if (!string.IsNullOrWhiteSpace(probablyCausedBy))
            finalCause += $" Debugger probable module: {probablyCausedBy}.";
        // The image name is skipped when the cause already contains it, typically because the
        // probable-module text named the same file.
        if (!string.IsNullOrWhiteSpace(imageName) && !finalCause.Contains(imageName, StringComparison.OrdinalIgnoreCase))
            finalCause += $" Image: {imageName}.";

        var finalAction = analysis.Action;

        if (!string.IsNullOrWhiteSpace(probablyCausedBy))
            finalAction += $" Also verify/update/remove the module reported by the debugger: {probablyCausedBy}.";

        // An empty debugger name falls back to the table name for the final code, which is
        // "Unknown / unmapped bugcheck" for a code that is not in the table.
        return new BsodDumpSnapshot
        {
            TimeCreated = snapshot.TimeCreated,
            Source = snapshot.Source,
            DumpPath = snapshot.DumpPath,
            DumpFileExists = snapshot.DumpFileExists,
            BugCheckCode = bugCheckCode,
            BugCheckName = string.IsNullOrWhiteSpace(bugCheckName) ? analysis.Name : bugCheckName,
            BugCheckParameters = snapshot.BugCheckParameters,
            ProbableCategory = analysis.Category,
            ProbableCause = finalCause,
            RecommendedAction = finalAction,
            WasAnalyzedWithDebugger = true,
            DebuggerToolPath = debuggerPath,
            DebuggerFailureReason = "",
            ProbablyCausedBy = probablyCausedBy,
            ModuleName = moduleName,
            ImageName = imageName,
            FailureBucketId = failureBucket,
            ProcessName = processName,
            StackSummary = stackSummary,
            RawMessage = snapshot.RawMessage,
            DebuggerOutputSummary = summary
        };
    }

    /// <summary>
    /// Runs the chosen tool against one dump and returns its combined stdout and stderr, or a
    /// failure reason. Exceptions, including a failed start, become an unsuccessful result instead
    /// of propagating.
    /// </summary>
    private static async Task<DebuggerResult> AnalyzeDumpWithDebuggerAsync(string debuggerPath, string dumpPath)
    {
        try
        {
            var isCdb = Path.GetFileName(debuggerPath).Equals("cdb.exe", StringComparison.OrdinalIgnoreCase);
            var isKd = Path.GetFileName(debuggerPath).Equals("kd.exe", StringComparison.OrdinalIgnoreCase);
            // WinDbgX.exe is the last candidate in FindDebuggerTool, so this branch is reached
            // only when no console tool was found.
            if (Path.GetFileName(debuggerPath).Equals("WinDbgX.exe", StringComparison.OrdinalIgnoreCase))
                return new DebuggerResult(false, "", "WinDbg Preview is a windowed debugger and writes no console output; open the dump in it, or install Windows Debugging Tools (cdb.exe) for automatic analysis.");

            // dumpchk gets only the dump path. cdb and kd open the dump with -z and run the -c
            // commands: verbose analysis, stack with parameters, module list, then q. The q ends
            // the session so the process exits instead of waiting at its prompt.
            var args = Path.GetFileName(debuggerPath).Equals("dumpchk.exe", StringComparison.OrdinalIgnoreCase)
                ? $"\"{dumpPath}\""
                : $"-z \"{dumpPath}\" -c \"!analyze -v; kv; lm; q\"";

            var start = new ProcessStartInfo
            {
                FileName = debuggerPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // The symbol path is set only for cdb and kd, which resolve symbols during !analyze.
            // It points at a local cache folder backed by the public Microsoft symbol server.
            if (isCdb || isKd)
            {
                start.Environment["_NT_SYMBOL_PATH"] = "srv*C:\\Symbols*https://msdl.microsoft.com/download/symbols";
            }

            using var process = Process.Start(start);
            if (process is null)
                return new DebuggerResult(false, "", "Failed to start debugger process.");

            // Both pipes are drained at the same time as the wait, so a full output buffer cannot
            // block the child while this method waits for it to exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            var waitTask = process.WaitForExitAsync();

            // If the 75-second delay finishes first, the whole process tree is killed. The error
            // from killing a process that has just exited is ignored.
            if (await Task.WhenAny(waitTask, Task.Delay(TimeSpan.FromSeconds(75))) != waitTask)
            {
                try
                {
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
                catch { }

                return new DebuggerResult(false, "", "Debugger timed out while analyzing dump.");
            }

            var output = await outputTask;
            var error = await errorTask;

            // Example: stdout "A" with empty stderr gives "A", because Trim removes the joining
            // newline.
            var combined = (output + Environment.NewLine + error).Trim();

            if (string.IsNullOrWhiteSpace(combined))
                return new DebuggerResult(false, "", "Debugger returned no output.");

            return new DebuggerResult(true, combined, "");
        }
        catch (Exception ex)
        {
            return new DebuggerResult(false, "", ex.Message);
        }
    }

    /// <summary>
    /// Returns the first existing candidate in this order: cdb, kd and dumpchk from PATH; then the
    /// same three under the x86 and native Program Files debugger folders; and finally WinDbgX.
    /// Returns an empty string when none exist.
    /// </summary>
    private static string FindDebuggerTool()
    {
        var candidates = new List<string>();

        candidates.AddRange(FindOnPath("cdb.exe"));
        candidates.AddRange(FindOnPath("kd.exe"));
        candidates.AddRange(FindOnPath("dumpchk.exe"));

        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        candidates.Add(Path.Combine(pf86, "Windows Kits", "10", "Debuggers", "x64", "cdb.exe"));
        candidates.Add(Path.Combine(pf86, "Windows Kits", "10", "Debuggers", "x64", "kd.exe"));
        candidates.Add(Path.Combine(pf86, "Windows Kits", "10", "Debuggers", "x64", "dumpchk.exe"));
        candidates.Add(Path.Combine(pf, "Windows Kits", "10", "Debuggers", "x64", "cdb.exe"));
        candidates.Add(Path.Combine(pf, "Windows Kits", "10", "Debuggers", "x64", "kd.exe"));
        candidates.Add(Path.Combine(pf, "Windows Kits", "10", "Debuggers", "x64", "dumpchk.exe"));
        candidates.Add(Path.Combine(local, "Microsoft", "WindowsApps", "WinDbgX.exe"));

        // PATH candidates already passed File.Exists, so the first of them is returned if there
        // are any.
        return candidates.FirstOrDefault(File.Exists) ?? "";
    }

    /// <summary>
    /// Yields the path of every PATH directory that contains the executable, in PATH order, so one
    /// name can produce several results.
    /// </summary>
    private static IEnumerable<string> FindOnPath(string executable)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Path.PathSeparator is ';' on Windows. Empty and whitespace-only entries are dropped
        // before combining.
        var parts = path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var part in parts)
        {
            var candidate = Path.Combine(part, executable);
            if (File.Exists(candidate))
                yield return candidate;
        }
    }

    /// <summary>
    /// Copies every field of the record unchanged, except that WasAnalyzedWithDebugger is set to
    /// false and the tool path and reason come from the arguments. The tool path defaults to empty
    /// when no debugger was found.
    /// </summary>
    private static BsodDumpSnapshot WithDebuggerFailure(BsodDumpSnapshot snapshot, string reason, string debuggerPath = "")
        => new()
        {
            TimeCreated = snapshot.TimeCreated,
            Source = snapshot.Source,
            DumpPath = snapshot.DumpPath,
            DumpFileExists = snapshot.DumpFileExists,
            BugCheckCode = snapshot.BugCheckCode,
            BugCheckName = snapshot.BugCheckName,
            BugCheckParameters = snapshot.BugCheckParameters,
            ProbableCategory = snapshot.ProbableCategory,
            ProbableCause = snapshot.ProbableCause,
            RecommendedAction = snapshot.RecommendedAction,
            WasAnalyzedWithDebugger = false,
            DebuggerToolPath = debuggerPath,
            DebuggerFailureReason = reason,
            ProbablyCausedBy = snapshot.ProbablyCausedBy,
            ModuleName = snapshot.ModuleName,
            ImageName = snapshot.ImageName,
            FailureBucketId = snapshot.FailureBucketId,
            ProcessName = snapshot.ProcessName,
            StackSummary = snapshot.StackSummary,
            RawMessage = snapshot.RawMessage,
            DebuggerOutputSummary = snapshot.DebuggerOutputSummary
        };

    /// <summary>
    /// Example message "...The bugcheck was: 0x0000001a (0x41792, 0x1, 0x0, 0x0). A dump was saved
    /// in: C:\Windows\MEMORY.DMP." gives code "0x0000001a", parameters "0x41792, 0x1, 0x0, 0x0" and
    /// that dump path.
    /// </summary>
    private static BsodDumpSnapshot CreateFromEvent(JsonElement item)
    {
        var timeCreated = GetDateTime(item, "TimeCreated");
        var providerName = GetString(item, "ProviderName");
        var message = GetString(item, "Message");

        string bugCheckCode = "";
        string bugCheckParams = "";
        string dumpPath = "";

        // Without a match the code stays empty, and the table then returns its "Unknown" entry.
        var bugCheckMatch = BugCheckRegex.Match(message);
        if (bugCheckMatch.Success)
        {
            bugCheckCode = NormalizeBugCheckCode(bugCheckMatch.Groups[1].Value);
            bugCheckParams = bugCheckMatch.Groups[2].Value.Trim();
        }

        // DumpFileExists is checked once here, at creation. EnrichWithDebuggerAsync checks the
        // file again before using it.
        var dumpMatch = DumpPathRegex.Match(message);
        if (dumpMatch.Success)
            dumpPath = dumpMatch.Groups[1].Value.Trim();

        var analysis = AnalyzeBugCheck(bugCheckCode);

        return new BsodDumpSnapshot
        {
            TimeCreated = timeCreated,
            Source = string.IsNullOrWhiteSpace(providerName) ? "BugCheck event" : providerName,
            DumpPath = dumpPath,
            DumpFileExists = !string.IsNullOrWhiteSpace(dumpPath) && File.Exists(dumpPath),
            BugCheckCode = bugCheckCode,
            BugCheckName = analysis.Name,
            BugCheckParameters = bugCheckParams,
            ProbableCategory = analysis.Category,
            ProbableCause = analysis.Cause,
            RecommendedAction = analysis.Action,
            RawMessage = message
        };
    }

    /// <summary>
    /// Maps a bugcheck code to a name, category, cause and advice text. The code is normalized
    /// first because every key below is in lower-case, eight-digit 0x form; a key written any other
    /// way would never match.
    /// </summary>
    private static BugCheckAnalysis AnalyzeBugCheck(string? code)
    {
        code = NormalizeBugCheckCode(code);

        // Example: "116" and "0x00000116" both normalize to "0x00000116" and select
        // VIDEO_TDR_FAILURE. A null or blank code falls to "Unknown", and any other code gets a
        // generic entry that includes the code text.
        return code switch
        {
            "0x00000116" => new BugCheckAnalysis(
                Name: "VIDEO_TDR_FAILURE",
                Category: "GPU / display driver",
                Cause: "Windows detected that the GPU or display driver stopped responding and could not recover in time.",
                Action: "Clean install the GPU driver with DDU, disable overlays, remove GPU overclock/undervolt, check GPU temperature and power cables, then stress test the GPU."
            ),

            "0x00000117" => new BugCheckAnalysis(
                Name: "VIDEO_TDR_TIMEOUT_DETECTED",
                Category: "GPU / display driver",
                Cause: "The GPU/display driver timed out but Windows may have recovered or partially recovered.",
                Action: "Update or clean install GPU drivers, disable overlays, remove GPU OC/undervolt, and monitor GPU temperature under load."
            ),

            "0x00000124" => new BugCheckAnalysis(
                Name: "WHEA_UNCORRECTABLE_ERROR",
                Category: "Hardware instability",
                Cause: "The CPU or platform reported a hardware-level error. Common causes include CPU/RAM instability, XMP, undervolt/overclock, motherboard, PSU, or PCIe device issues.",
                Action: "Disable XMP/overclock/undervolt, update BIOS/chipset drivers, run RAM tests, stress test CPU/GPU separately, and check PSU stability."
            ),

            "0x00000101" => new BugCheckAnalysis(
                Name: "CLOCK_WATCHDOG_TIMEOUT",
                Category: "CPU / motherboard / BIOS instability",
                Cause: "One or more CPU cores stopped responding to interrupts. This often points to CPU instability, BIOS, chipset, overclock/undervolt, or motherboard issues.",
                Action: "Remove CPU overclock/undervolt, disable XMP for testing, update BIOS/chipset, and run CPU stability tests."
            ),

            "0x0000009c" => new BugCheckAnalysis(
                Name: "MACHINE_CHECK_EXCEPTION",
                Category: "Hardware instability",
                Cause: "The CPU reported a machine-check exception. This is usually hardware-level: CPU, RAM, motherboard, PSU, thermals, or overclocking.",
                Action: "Check CPU/RAM stability, remove overclocks, update BIOS, monitor temperatures, and test PSU/power delivery."
            ),

            "0x0000001a" => new BugCheckAnalysis(
                Name: "MEMORY_MANAGEMENT",
                Category: "RAM / memory corruption",
                Cause: "Windows detected memory manager corruption. Common causes are faulty RAM, unstable XMP, bad drivers, or storage corruption.",
                Action: "Disable XMP, run Windows Memory Diagnostic or MemTest86, update drivers, and check disk health."
            ),

            "0x00000050" => new BugCheckAnalysis(
                Name: "PAGE_FAULT_IN_NONPAGED_AREA",
                Category: "RAM / driver memory access",
                Cause: "A driver or system component accessed invalid memory. Common causes are bad RAM, bad drivers, antivirus/filter drivers, or storage issues.",
                Action: "Run memory tests, update drivers, check recently installed software, and inspect dump stack with WinDbg if repeated."
            ),

            "0x0000003b" => new BugCheckAnalysis(
                Name: "SYSTEM_SERVICE_EXCEPTION",
                Category: "Driver / kernel software",
                Cause: "A system service threw an exception in kernel mode. Often caused by graphics drivers, antivirus, bad drivers, or memory corruption.",
                Action: "Update drivers, remove unstable overlays/security tools, run memory tests, and analyze recurring dump modules."
            ),

            "0x0000007e" => new BugCheckAnalysis(
                Name: "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED",
                Category: "Driver crash",
                Cause: "A kernel thread threw an exception that was not handled. Often caused by a faulty driver.",
                Action: "Update or roll back recent drivers, check Device Manager, and inspect the dump for the failing module."
            ),

            "0x000000d1" => new BugCheckAnalysis(
                Name: "DRIVER_IRQL_NOT_LESS_OR_EQUAL",
                Category: "Faulty driver / memory corruption",
                Cause: "A driver accessed invalid memory at a high interrupt level. Usually a bad driver, network driver, storage driver, or memory instability.",
                Action: "Update network/storage/GPU drivers, remove suspect drivers, and run memory stability tests."
            ),

            "0x0000000a" => new BugCheckAnalysis(
                Name: "IRQL_NOT_LESS_OR_EQUAL",
                Category: "Driver / memory instability",
                Cause: "Kernel code accessed invalid memory at an invalid interrupt level. Common causes are faulty drivers, RAM instability, or overclocking.",
                Action: "Update drivers, disable XMP/overclock for testing, run memory tests, and inspect dump modules."
            ),

            "0x000000ef" => new BugCheckAnalysis(
                Name: "CRITICAL_PROCESS_DIED",
                Category: "Windows system process failure",
                Cause: "A critical Windows process died. This can be caused by corrupted Windows files, disk issues, drivers, or malware.",
                Action: "Run DISM/SFC, check disk health, review malware persistence, and update chipset/storage drivers."
            ),

            "0x000000f4" => new BugCheckAnalysis(
                Name: "CRITICAL_OBJECT_TERMINATION",
                Category: "Storage / system process failure",
                Cause: "A critical system process or object terminated. Often associated with storage problems, controller issues, or system corruption.",
                Action: "Check SSD/HDD health, storage drivers, Windows integrity, and event logs for disk/controller errors."
            ),

            "0x0000007a" => new BugCheckAnalysis(
                Name: "KERNEL_DATA_INPAGE_ERROR",
                Category: "Storage / RAM",
                Cause: "Windows could not read required kernel data from disk or memory. Often caused by disk, storage controller, cable, RAM, or pagefile problems.",
                Action: "Back up data, check SMART, run memory tests, update storage drivers, and inspect disk event logs."
            ),

            _ => string.IsNullOrWhiteSpace(code)
                ? new BugCheckAnalysis(
                    Name: "Unknown",
                    Category: "Unknown",
                    Cause: "No bugcheck code was available from the event or dump list.",
                    Action: "If a dump file exists, analyze it with WinDbg. If no dump exists, check dump settings and pagefile configuration."
                )
                : new BugCheckAnalysis(
                    Name: "Unknown / unmapped bugcheck",
                    Category: "Unknown",
                    Cause: $"AlleVex detected bugcheck code {code}, but it is not mapped yet.",
                    Action: "Search the code in Microsoft documentation or analyze the dump with WinDbg. Add this code to AlleVex's mapping table if it repeats."
                )
        };
    }

    /// <summary>
    /// Keeps only the trimmed, non-blank lines that name the bugcheck, probable cause, module,
    /// image, process or failure bucket. The BUGCHECK test is a case-insensitive contains, so
    /// BUGCHECK_CODE and parameter lines are kept as well.
    /// </summary>
    private static string BuildDebuggerSummary(string output)
    {
        var lines = output
            .Split(Environment.NewLine)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Where(l =>
                l.Contains("BUGCHECK", StringComparison.OrdinalIgnoreCase) ||
                l.Contains("Probably caused by", StringComparison.OrdinalIgnoreCase) ||
                l.StartsWith("MODULE_NAME:", StringComparison.OrdinalIgnoreCase) ||
                l.StartsWith("IMAGE_NAME:", StringComparison.OrdinalIgnoreCase) ||
                l.StartsWith("PROCESS_NAME:", StringComparison.OrdinalIgnoreCase) ||
                l.StartsWith("FAILURE_BUCKET_ID:", StringComparison.OrdinalIgnoreCase));

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns everything from the first "STACK_TEXT:" marker to the end of the output with blank
    /// lines removed, so text from commands after the stack is included. Returns an empty string
    /// when there is no marker.
    /// </summary>
    private static string ExtractStackSummary(string output)
    {
        var stackIndex = output.IndexOf("STACK_TEXT:", StringComparison.OrdinalIgnoreCase);
        if (stackIndex < 0)
            return "";

        // Only line ends are trimmed, which keeps the column alignment of stack frames.
        var stack = output.Substring(stackIndex)
            .Split(Environment.NewLine)
            .Select(l => l.TrimEnd())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

        return string.Join(Environment.NewLine, stack);
    }

    /// <summary>
    /// Uses only the first match and returns group 1 trimmed, or an empty string when nothing
    /// matches.
    /// </summary>
    private static string GetSingleLineMatch(string text, Regex regex)
    {
        var match = regex.Match(text);
        return match.Success ? match.Groups[1].Value.Trim() : "";
    }

    /// <summary>
    /// Runs a PowerShell script and returns its trimmed stdout. It returns an empty string when the
    /// process cannot start or when it outlives the timeout, in which case its process tree is
    /// killed. Stderr is read but discarded.
    /// </summary>
    private static async Task<string> RunPowerShellAsync(string command, TimeSpan timeout)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces. This also avoids quoting the multi-line script on the command line.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));

        var start = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encoded}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(start);
        if (process is null)
            return "";

        // Both streams are read while the wait runs, so neither pipe can fill up and stall the
        // script.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        var waitTask = process.WaitForExitAsync();

        if (await Task.WhenAny(waitTask, Task.Delay(timeout)) != waitTask)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch { }

            return "";
        }

        // Stderr must still be awaited so its read completes before the process object is
        // disposed.
        var output = await outputTask;
        await errorTask;

        return output.Trim();
    }

    /// <summary>
    /// Returns an empty string for a missing property. A non-string value such as the number 1001
    /// comes back as its ToString text, "1001".
    /// </summary>
    private static string GetString(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value))
            return "";

        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : value.ToString();
    }

    /// <summary>
    /// Returns null when the property is missing or its text is unparseable. ScanAsync sorts such
    /// records last.
    /// </summary>
    private static DateTime? GetDateTime(JsonElement item, string name)
    {
        return ParsePowerShellDate(GetString(item, name));
    }

    // Windows PowerShell's ConvertTo-Json writes a DateTime as "/Date(<milliseconds since 1970, UTC>)/".
    internal static DateTime? ParsePowerShellDate(string text)
    {
        // Example: "/Date(1500)/" gives 1.5 seconds after the Unix epoch, in local time. Only the
        // leading digits are read, so any suffix inside the parentheses is ignored.
        var serialized = Regex.Match(text, @"^/Date\((-?\d+)");
        if (serialized.Success)
            return DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(serialized.Groups[1].Value)).LocalDateTime;

        // Other text goes through DateTime.TryParse under the current culture.
        return DateTime.TryParse(text, out var result) ? result : null;
    }

    /// <summary>
    /// Puts a code into lower-case 0x form padded to eight hex digits so that it matches the keys
    /// in AnalyzeBugCheck. Null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeBugCheckCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        // Lower-casing first lets "0X1A" and "1A" both reach the same "0x1a" form.
        value = value.Trim().ToLowerInvariant();

        if (!value.StartsWith("0x"))
            value = "0x" + value;

        // Leading zeros are removed so that longer forms collapse too. For example
        // "0x000000000000001a" becomes "1a" and then "0x0000001a", and "0x0" becomes "0x00000000".
        var raw = value[2..].TrimStart('0');
        if (string.IsNullOrWhiteSpace(raw))
            raw = "0";

        // PadLeft never truncates, so a value with more than eight significant digits keeps its
        // full length.
        return "0x" + raw.PadLeft(8, '0');
    }

    /// <summary>
    /// The advice text for one bugcheck code, produced by AnalyzeBugCheck.
    /// </summary>
    private sealed record BugCheckAnalysis(
        string Name,
        string Category,
        string Cause,
        string Action);

    /// <summary>
    /// Output is filled only when Success is true, and Error only when it is false.
    /// </summary>
    private sealed record DebuggerResult(
        bool Success,
        string Output,
        string Error);
}
