/*
 * Gathers persistence findings from five sources, in a fixed order, into one shared list. Each
 * source runs in its own try, so a failure (no access, WMI unavailable) ends only the rest of that
 * source, and anything it added before failing stays in the list. Every finding goes through
 * Finding with IsSuspicious set, so each source adds only what it decides to report. Run-key
 * reading comes from StartupScanner, and the executable extension list and file and script
 * analysis from FileThreatScanner. ScanAsync does its work synchronously and returns a completed
 * task.
 */
using System.Management;
using AlleVex.Core.Models;
using Microsoft.Win32;

namespace AlleVex.Core.Scanners;

/// <summary>
/// Persistence places beyond the Run keys that StartupScanner reads: RunOnce, Defender exclusions,
/// WMI event consumers, executables at the top of ProgramData, and high-signal lines in the PowerShell history.
/// Only the history findings carry "PowerShell" in their Type: HealthReportService treats those as historical.
/// </summary>
public sealed class DeepPersistenceScanner
{
    /// <summary>
    /// Relative to HKLM; exclusions sit under its Paths, Processes and Extensions subkeys.
    /// </summary>
    private const string DefenderExclusionsKey = @"SOFTWARE\Microsoft\Windows Defender\Exclusions";
    /// <summary>
    /// Only the 20 most recent distinct high-signal history lines are reported.
    /// </summary>
    private const int MaxHistoryFindings = 20;

    public Task<IReadOnlyList<DeepPersistenceSnapshot>> ScanAsync()
    {
        var findings = new List<DeepPersistenceSnapshot>();

        // The fixed order decides the order of the findings in the result.
        foreach (var scan in new Action<List<DeepPersistenceSnapshot>>[]
                 {
                     ScanRunOnceKeys, ScanDefenderExclusions, ScanWmiEventConsumers, ScanProgramDataRoot, ScanPowerShellHistory
                 })
        {
            try
            {
                scan(findings);
            }
            catch
            {
                // Each source is optional: registry, WMI and admin-only keys fail softly.
            }
        }

        return Task.FromResult<IReadOnlyList<DeepPersistenceSnapshot>>(findings);
    }

    private static void ScanRunOnceKeys(List<DeepPersistenceSnapshot> findings)
    {
        var entries = new List<StartupEntrySnapshot>();
        // The user hive, the machine hive and the machine's 32-bit view; only entries
        // StartupScanner marks suspicious become findings, each at High.
        StartupScanner.ReadRunKey(entries, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", "HKCU RunOnce");
        StartupScanner.ReadRunKey(entries, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", "HKLM RunOnce");
        StartupScanner.ReadRunKey(entries, Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce", "HKLM WOW6432 RunOnce");

        findings.AddRange(entries
            .Where(e => e.IsSuspicious)
            .Select(e => Finding(e.Name, "RunOnce entry", e.Source, e.Command, "High", e.SuspicionReason,
                "Verify the entry before the next sign-in; it runs once and then deletes itself.")));
    }

    private static void ScanDefenderExclusions(List<DeepPersistenceSnapshot> findings)
    {
        // Pairs each subkey with the word used for it in the reason text.
        foreach (var (kind, item) in new[] { ("Paths", "path"), ("Processes", "process"), ("Extensions", "extension") })
        {
            // OpenSubKey gives null when the subkey does not exist, and that kind is skipped; a
            // denied key throws and ends this source.
            using var key = Registry.LocalMachine.OpenSubKey(DefenderExclusionsKey + @"\" + kind);
            if (key is null)
                continue;

            // Each exclusion is stored as a value name; every one is reported, at Medium unless it
            // is broad.
            foreach (var exclusion in key.GetValueNames())
            {
                // Extensions are normalised to one leading dot, so "exe" and ".exe" both match. A
                // path or process is broad when it points to a user-writable place, looks like a
                // fake system file, or is at most two characters after trimming a trailing
                // backslash, so "C:\" becomes "C:" and counts.
                var broad = kind == "Extensions"
                    ? FileThreatScanner.ExecutableExtensions.Contains("." + exclusion.TrimStart('.'), StringComparer.OrdinalIgnoreCase)
                    : IsRiskyTarget(exclusion) || exclusion.TrimEnd('\\').Length <= 2;
                findings.Add(Finding(exclusion, "Defender exclusion", @"HKLM\" + DefenderExclusionsKey + @"\" + kind, exclusion, broad ? "High" : "Medium",
                    $"Microsoft Defender does not scan this {item}{(broad ? "; the exclusion covers executables, a drive root or a user-writable folder" : "")}.",
                    "Remove the exclusion in Windows Security unless you added it yourself for a known program."));
            }
        }
    }

    private static void ScanWmiEventConsumers(List<DeepPersistenceSnapshot> findings)
    {
        // Command-line consumers come first; if this query fails, script consumers are not read
        // either.
        using (var searcher = new ManagementObjectSearcher(@"root\subscription", "SELECT Name, CommandLineTemplate, ExecutablePath FROM CommandLineEventConsumer"))
        {
            using var commandConsumers = searcher.Get();
            foreach (ManagementObject consumer in commandConsumers)
            using (consumer)
            {
                var name = consumer["Name"]?.ToString() ?? "";
                // The command template is preferred, and the executable path is used only when
                // there is no template.
                var command = consumer["CommandLineTemplate"]?.ToString() ?? consumer["ExecutablePath"]?.ToString() ?? "";
                // The one consumer named BVTConsumer whose command mentions KernCap.vbs is
                // skipped; every other command consumer is reported at High.
                if (name == "BVTConsumer" && command.Contains("KernCap.vbs", StringComparison.OrdinalIgnoreCase))
                    continue;

                findings.Add(Finding(name, "WMI event consumer", @"root\subscription CommandLineEventConsumer", command, "High",
                    "A WMI event subscription runs a program when its event fires; malware uses it for fileless persistence.",
                    "Verify the consumer and remove it with its __EventFilter and __FilterToConsumerBinding if you do not recognise it."));
            }
        }

        using var scripts = new ManagementObjectSearcher(@"root\subscription", "SELECT Name, ScriptFileName, ScriptText FROM ActiveScriptEventConsumer");
        using var scriptConsumers = scripts.Get();
        foreach (ManagementObject consumer in scriptConsumers)
        using (consumer)
        {
            // The script file name is preferred; inline script text is cut to 300 characters for
            // the Command field.
            var script = consumer["ScriptFileName"]?.ToString() ?? consumer["ScriptText"]?.ToString() ?? "";
            findings.Add(Finding(consumer["Name"]?.ToString() ?? "", "WMI event consumer", @"root\subscription ActiveScriptEventConsumer",
                script.Length > 300 ? script[..300] : script, "High",
                "A WMI event subscription runs a script when its event fires; malware uses it for fileless persistence.",
                "Verify the consumer and remove it with its __EventFilter and __FilterToConsumerBinding if you do not recognise it."));
        }
    }

    private static void ScanProgramDataRoot(List<DeepPersistenceSnapshot> findings)
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // No ProgramData path or no such folder means nothing to report.
        if (programData.Length == 0 || !Directory.Exists(programData))
            return;

        // Only files directly in the folder; subfolders are not searched.
        foreach (var path in Directory.EnumerateFiles(programData, "*", SearchOption.TopDirectoryOnly))
        {
            var info = new FileInfo(path);
            if (!FileThreatScanner.ExecutableExtensions.Contains(info.Extension, StringComparer.OrdinalIgnoreCase))
                continue;

            var threat = FileThreatScanner.AnalyzeFile(path);
            // A file is skipped only when the analysis finds nothing and its publisher is
            // recognised; an unflagged file without one is still reported at Medium, and a flagged
            // file uses the analyzer's risk, reason and advice.
            if (!threat.IsSuspicious && FileThreatScanner.ReadFileMetadata(info).HasTrustedPublisher)
                continue;

            findings.Add(Finding(info.Name, "ProgramData executable", programData, "", threat.IsSuspicious ? threat.RiskLevel : "Medium",
                threat.IsSuspicious ? threat.Reason : "An executable or script sits directly in the ProgramData root, where installers rarely put files.",
                threat.IsSuspicious ? threat.Recommendation : $"Check which program placed it there and scan it with Microsoft Defender. Path: {path}",
                path));
        }
    }

    private static void ScanPowerShellHistory(List<DeepPersistenceSnapshot> findings)
    {
        // The current user's PSReadLine console history.
        var history = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "PowerShell", "PSReadLine", "ConsoleHost_history.txt");
        if (!File.Exists(history))
            return;

        findings.AddRange(File.ReadAllLines(history)
            .Select((line, index) => (Line: line.Trim(), Number: index + 1, Analysis: FileThreatScanner.AnalyzeScriptText(line.ToLowerInvariant(), ".ps1")))
            .Where(entry => entry.Analysis.HasHighSignal)
            .DistinctBy(entry => entry.Line, StringComparer.OrdinalIgnoreCase)
            .TakeLast(MaxHistoryFindings)
            .Select(entry => Finding($"History line {entry.Number}", "PowerShell history", history, entry.Line,
                entry.Analysis.Score >= 45 ? "High" : "Medium",
                "A command in the PowerShell history has high-signal execution or persistence behavior: " + entry.Analysis.Reason,
                "This shows what was run, not what is active. Check the matching files, startup entries, services and tasks; clear the history after review.",
                history)));
    }

    private static bool IsRiskyTarget(string value)
    {
        // Environment variables are expanded first, so "%TEMP%\tool" is checked as the real folder
        // path.
        var lower = Environment.ExpandEnvironmentVariables(value).ToLowerInvariant();
        return ServiceScanner.IsUserWritableLocation(lower) ||
               FileThreatScanner.LooksLikeFakeSystemFile(Path.GetFileName(lower.Trim('"')), lower);
    }

    /// <summary>
    /// Every finding is marked suspicious; filePath stays empty for sources that point at a key or
    /// consumer rather than a file.
    /// </summary>
    private static DeepPersistenceSnapshot Finding(
        string name, string type, string location, string command, string risk, string reason, string recommendation, string filePath = "")
    {
        return new DeepPersistenceSnapshot
        {
            Name = name,
            Type = type,
            Location = location,
            Command = command,
            FilePath = filePath,
            RiskLevel = risk,
            IsSuspicious = true,
            Reason = reason,
            Recommendation = recommendation
        };
    }
}
