using System.Management;
using AlleVex.Core.Models;
using Microsoft.Win32;

namespace AlleVex.Core.Scanners;

/// <summary>
/// Persistence places beyond the Run keys that StartupScanner reads: RunOnce, Winlogon, IFEO debuggers, Defender
/// exclusions, WMI event consumers, executables at the top of ProgramData, and high-signal lines in the PowerShell history.
/// Only the history findings carry "PowerShell" in their Type: HealthReportService treats those as historical.
/// </summary>
public sealed class DeepPersistenceScanner
{
    private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    private const string IfeoKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
    private const string DefenderExclusionsKey = @"SOFTWARE\Microsoft\Windows Defender\Exclusions";
    private const int MaxHistoryFindings = 20;

    public Task<IReadOnlyList<DeepPersistenceSnapshot>> ScanAsync()
    {
        var findings = new List<DeepPersistenceSnapshot>();

        foreach (var scan in new Action<List<DeepPersistenceSnapshot>>[]
                 {
                     ScanRunOnceKeys, ScanWinlogon, ScanImageFileExecutionOptions, ScanDefenderExclusions,
                     ScanWmiEventConsumers, ScanProgramDataRoot, ScanPowerShellHistory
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
        StartupScanner.ReadRunKey(entries, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", "HKCU RunOnce");
        StartupScanner.ReadRunKey(entries, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", "HKLM RunOnce");
        StartupScanner.ReadRunKey(entries, Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce", "HKLM WOW6432 RunOnce");

        findings.AddRange(entries
            .Where(e => e.IsSuspicious)
            .Select(e => Finding(e.Name, "RunOnce entry", e.Source, e.Command, "High", e.SuspicionReason,
                "Verify the entry before the next sign-in; it runs once and then deletes itself.")));
    }

    private static void ScanWinlogon(List<DeepPersistenceSnapshot> findings)
    {
        using (var machine = Registry.LocalMachine.OpenSubKey(WinlogonKey))
        {
            var shell = machine?.GetValue("Shell")?.ToString() ?? "";
            if (shell.Length > 0 && !shell.Trim().Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(Finding("Shell", "Winlogon value", @"HKLM\" + WinlogonKey, shell, "High",
                    "The Winlogon Shell is not plain explorer.exe, so another program starts with every sign-in.",
                    "Restore Shell to explorer.exe after verifying the extra program."));
            }

            var userinit = machine?.GetValue("Userinit")?.ToString() ?? "";
            var extra = userinit.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(part => !part.EndsWith(@"\userinit.exe", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (extra.Count > 0)
            {
                findings.Add(Finding("Userinit", "Winlogon value", @"HKLM\" + WinlogonKey, userinit, "High",
                    "Winlogon Userinit starts more than userinit.exe: " + string.Join(", ", extra),
                    @"Restore Userinit to C:\Windows\system32\userinit.exe, after verifying the extra program."));
            }
        }

        using var user = Registry.CurrentUser.OpenSubKey(WinlogonKey);
        var userShell = user?.GetValue("Shell")?.ToString() ?? "";
        if (userShell.Length > 0)
        {
            findings.Add(Finding("Shell", "Winlogon value", @"HKCU\" + WinlogonKey, userShell, "High",
                "A per-user Winlogon Shell replaces explorer.exe for this user.",
                "Remove the per-user Shell value after verifying the program."));
        }
    }

    private static void ScanImageFileExecutionOptions(List<DeepPersistenceSnapshot> findings)
    {
        using var ifeo = Registry.LocalMachine.OpenSubKey(IfeoKey);
        if (ifeo is null)
            return;

        foreach (var image in ifeo.GetSubKeyNames())
        {
            using var key = ifeo.OpenSubKey(image);
            var debugger = key?.GetValue("Debugger")?.ToString() ?? "";
            if (debugger.Length == 0)
                continue;

            var risky = IsRiskyTarget(debugger);
            findings.Add(Finding(image, "IFEO debugger", @"HKLM\" + IfeoKey + @"\" + image, debugger, risky ? "High" : "Medium",
                $"Starting {image} launches this debugger instead{(risky ? ", from a user-writable location or under a system-like name" : "")}.",
                "Remove the Debugger value unless you installed a tool that replaces this program on purpose."));
        }
    }

    private static void ScanDefenderExclusions(List<DeepPersistenceSnapshot> findings)
    {
        foreach (var (kind, item) in new[] { ("Paths", "path"), ("Processes", "process"), ("Extensions", "extension") })
        {
            using var key = Registry.LocalMachine.OpenSubKey(DefenderExclusionsKey + @"\" + kind);
            if (key is null)
                continue;

            foreach (var exclusion in key.GetValueNames())
            {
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
        using (var searcher = new ManagementObjectSearcher(@"root\subscription", "SELECT Name, CommandLineTemplate, ExecutablePath FROM CommandLineEventConsumer"))
        {
            foreach (ManagementObject consumer in searcher.Get())
            {
                var name = consumer["Name"]?.ToString() ?? "";
                var command = consumer["CommandLineTemplate"]?.ToString() ?? consumer["ExecutablePath"]?.ToString() ?? "";
                if (name == "BVTConsumer" && command.Contains("KernCap.vbs", StringComparison.OrdinalIgnoreCase))
                    continue;

                findings.Add(Finding(name, "WMI event consumer", @"root\subscription CommandLineEventConsumer", command, "High",
                    "A WMI event subscription runs a program when its event fires; malware uses it for fileless persistence.",
                    "Verify the consumer and remove it with its __EventFilter and __FilterToConsumerBinding if you do not recognise it."));
            }
        }

        using var scripts = new ManagementObjectSearcher(@"root\subscription", "SELECT Name, ScriptFileName, ScriptText FROM ActiveScriptEventConsumer");
        foreach (ManagementObject consumer in scripts.Get())
        {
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
        if (programData.Length == 0 || !Directory.Exists(programData))
            return;

        foreach (var path in Directory.EnumerateFiles(programData, "*", SearchOption.TopDirectoryOnly))
        {
            var info = new FileInfo(path);
            if (!FileThreatScanner.ExecutableExtensions.Contains(info.Extension, StringComparer.OrdinalIgnoreCase))
                continue;

            var threat = FileThreatScanner.AnalyzeFile(path);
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
        var lower = Environment.ExpandEnvironmentVariables(value).ToLowerInvariant();
        return ServiceScanner.IsUserWritableLocation(lower) ||
               FileThreatScanner.LooksLikeFakeSystemFile(Path.GetFileName(lower.Trim('"')), lower);
    }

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
