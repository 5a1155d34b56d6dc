/*
 * Turns a HealthReport into plain-text report sections and a list of suggested next steps. Each
 * AppendSuspicious method filters one collection by IsSuspicious and caps how many entries it
 * keeps. It then writes a heading, either the entries or "None detected.", and a closing blank
 * line. AppendStabilitySummary sorts stability events into four capped groups, newest first,
 * leaving out events that IsAlleVexEvent ties to the app itself. BuildNextSteps builds its own
 * string from independent checks on the report and falls back to a default line when none applies.
 * All methods are static and only read the report, so section order in the output follows the
 * caller's order of calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using AlleVex.Core.Models;

namespace AlleVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Keeps the first 60 suspicious files in the report's own order; nothing is sorted, so that
    /// order decides which findings are dropped. Each kept file writes eight lines.
    /// </summary>
    private static void AppendSuspiciousFiles(StringBuilder builder, HealthReport report)
    {
        var findings = report.FileThreats.Where(f => f.IsSuspicious).Take(60).ToList();
        builder.AppendLine("Suspicious files:");
        if (findings.Count == 0)
        {
            builder.AppendLine("None detected.");
        }
        else
        {
            foreach (var finding in findings)
            {
                // The impact label is given RiskLevel as the ValueOr fallback, so the file's risk
                // level stands in when PotentialImpact is not usable.
                builder.AppendLine($"- [{ValueOr(finding.PotentialImpact, finding.RiskLevel)} impact / {ValueOr(finding.SuspicionConfidence, "Unknown")} confidence] {finding.FileName}");
                builder.AppendLine($"  Path: {finding.FilePath}");
                builder.AppendLine($"  Size: {finding.SizeBytes} bytes");
                builder.AppendLine($"  Publisher: {ValueOr(finding.Publisher, "Unknown")} | Company: {ValueOr(finding.CompanyName, "Unknown")} | Product: {ValueOr(finding.ProductName, "Unknown")}");
                builder.AppendLine($"  Execution observed: {finding.ExecutionObserved} | Persistence detected: {finding.PersistenceDetected} | Network activity detected: {finding.NetworkActivityDetected}");
                // Both dates are nullable; a missing date prints "Unknown", otherwise a value like
                // "2024-05-01 14:30" in the yyyy-MM-dd HH:mm form.
                builder.AppendLine($"  Created: {finding.CreatedAt?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"} | Modified: {finding.ModifiedAt?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"}");
                builder.AppendLine($"  Reason: {finding.Reason}");
                builder.AppendLine($"  Recommendation: {finding.Recommendation}");
            }
        }
        // This blank line separates this section from whatever the caller appends next; every
        // section below ends the same way.
        builder.AppendLine();
    }

    /// <summary>
    /// Up to 30 suspicious processes, one line each, with fields separated by " | ".
    /// </summary>
    private static void AppendSuspiciousProcesses(StringBuilder builder, HealthReport report)
    {
        var findings = report.Processes.Where(p => p.IsSuspicious).Take(30).ToList();
        builder.AppendLine("Suspicious processes:");
        if (findings.Count == 0)
        {
            builder.AppendLine("None detected.");
        }
        else
        {
            foreach (var finding in findings)
            {
                builder.AppendLine($"- {finding.Name} | PID {finding.ProcessId} | {finding.FilePath} | {finding.SuspicionReason}");
            }
        }
        builder.AppendLine();
    }

    private static void AppendSuspiciousStartup(StringBuilder builder, HealthReport report)
    {
        // Same shape as the process section: at most 30 suspicious startup entries in report
        // order.
        var findings = report.StartupEntries.Where(s => s.IsSuspicious).Take(30).ToList();
        builder.AppendLine("Suspicious startup entries:");
        if (findings.Count == 0)
        {
            builder.AppendLine("None detected.");
        }
        else
        {
            foreach (var finding in findings)
            {
                builder.AppendLine($"- {finding.Name} | {finding.Source} | {finding.Command} | {finding.SuspicionReason}");
            }
        }
        builder.AppendLine();
    }

    private static void AppendSuspiciousServices(StringBuilder builder, HealthReport report)
    {
        // Same shape again, for services; each line shows display name, service name, start mode,
        // path and reason.
        var findings = report.Services.Where(s => s.IsSuspicious).Take(30).ToList();
        builder.AppendLine("Suspicious services:");
        if (findings.Count == 0)
        {
            builder.AppendLine("None detected.");
        }
        else
        {
            foreach (var finding in findings)
            {
                builder.AppendLine($"- {finding.DisplayName} | {finding.Name} | {finding.StartMode} | {finding.FilePath} | {finding.SuspicionReason}");
            }
        }
        builder.AppendLine();
    }

    private static void AppendSuspiciousScheduledTasks(StringBuilder builder, HealthReport report)
    {
        var findings = report.ScheduledTasks.Where(t => t.IsSuspicious).Take(30).ToList();
        builder.AppendLine("Suspicious scheduled tasks:");
        if (findings.Count == 0)
        {
            builder.AppendLine("None detected.");
        }
        else
        {
            foreach (var finding in findings)
            {
                // TaskPath and TaskName are joined with no separator, so a path "\Tasks\" and name
                // "Sync" print as "\Tasks\Sync". An empty Arguments value leaves a trailing space
                // after Command.
                builder.AppendLine($"- {finding.TaskPath}{finding.TaskName} | {finding.Command} {finding.Arguments} | {finding.SuspicionReason}");
            }
        }
        builder.AppendLine();
    }

    private static void AppendSuspiciousNetwork(StringBuilder builder, HealthReport report)
    {
        var findings = report.NetworkConnections.Where(n => n.IsSuspicious).Take(30).ToList();
        builder.AppendLine("Suspicious network connections:");
        if (findings.Count == 0)
        {
            builder.AppendLine("None detected.");
        }
        else
        {
            foreach (var finding in findings)
            {
                builder.AppendLine($"- {finding.ProcessName} PID {finding.ProcessId} | {finding.Protocol} {finding.LocalAddress}:{finding.LocalPort} -> {finding.RemoteAddress}:{finding.RemotePort} | {finding.SuspicionReason}");
            }
        }
        builder.AppendLine();
    }

    private static void AppendSuspiciousHosts(StringBuilder builder, HealthReport report)
    {
        var findings = report.HostsEntries.Where(h => h.IsSuspicious).Take(30).ToList();
        builder.AppendLine("Suspicious hosts file entries:");
        if (findings.Count == 0)
        {
            builder.AppendLine("None detected.");
        }
        else
        {
            foreach (var finding in findings)
            {
                // Each hosts entry prints as host name, then the address it maps to.
                builder.AppendLine($"- {finding.HostName} -> {finding.IpAddress} | {finding.SuspicionReason}");
            }
        }
        builder.AppendLine();
    }

    private static void AppendStabilitySummary(StringBuilder builder, HealthReport report)
    {
        // Events with ID 41 or 6008, which the heading counts as unexpected shutdowns; only the 20
        // newest are kept.
        var shutdowns = report.StabilityEvents
            .Where(e => e.EventId is 41 or 6008)
            .OrderByDescending(e => e.TimeCreated)
            .Take(20)
            .ToList();

        // An event qualifies by a provider name containing "WHEA" (any case) or by ID 18, 19 or
        // 47. The groups are not exclusive: an ID 41 event from a WHEA provider appears here and
        // in the shutdown group.
        var whea = report.StabilityEvents
            .Where(e => e.ProviderName.Contains("WHEA", StringComparison.OrdinalIgnoreCase) || e.EventId is 18 or 19 or 47)
            .OrderByDescending(e => e.TimeCreated)
            .Take(20)
            .ToList();

        // Crashes are ID 1000 events or any event whose provider mentions "Application Error".
        // Events that IsAlleVexEvent matches are removed first, so the app's own crashes never
        // count.
        var crashes = report.StabilityEvents
            .Where(e => !IsAlleVexEvent(e) && (e.EventId == 1000 || e.ProviderName.Contains("Application Error", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(e => e.TimeCreated)
            .Take(30)
            .ToList();

        // Same exclusion as the crash group, but matching ID 1026 or a ".NET Runtime" provider; an
        // event can land in both groups.
        var dotnet = report.StabilityEvents
            .Where(e => !IsAlleVexEvent(e) && (e.EventId == 1026 || e.ProviderName.Contains(".NET Runtime", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(e => e.TimeCreated)
            .Take(30)
            .ToList();

        // The printed count is the size of the capped list. With 50 matching shutdown events this
        // line still says 20.
        builder.AppendLine($"Unexpected shutdowns: {shutdowns.Count}");
        foreach (var logEvent in shutdowns)
        {
            builder.AppendLine($"- {logEvent.TimeCreated:yyyy-MM-dd HH:mm} | {logEvent.ProviderName} | Event {logEvent.EventId} | {logEvent.RiskReason}");
        }

        builder.AppendLine();
        builder.AppendLine($"WHEA/hardware events: {whea.Count}");
        foreach (var logEvent in whea)
        {
            // WHEA lines show the event message, passed through SafeTrim with a limit of 220, in
            // place of RiskReason.
            builder.AppendLine($"- {logEvent.TimeCreated:yyyy-MM-dd HH:mm} | {logEvent.ProviderName} | Event {logEvent.EventId} | {SafeTrim(logEvent.Message, 220)}");
        }

        builder.AppendLine();
        builder.AppendLine($"Application crashes, excluding AlleVex internal crashes: {crashes.Count}");
        foreach (var logEvent in crashes)
        {
            // Crash lines name the affected application instead of the provider.
            builder.AppendLine($"- {logEvent.TimeCreated:yyyy-MM-dd HH:mm} | {logEvent.AffectedAppName} | Event {logEvent.EventId} | {logEvent.RiskReason}");
        }

        builder.AppendLine();
        builder.AppendLine($".NET crashes, excluding AlleVex internal crashes: {dotnet.Count}");
        foreach (var logEvent in dotnet)
        {
            builder.AppendLine($"- {logEvent.TimeCreated:yyyy-MM-dd HH:mm} | {logEvent.AffectedAppName} | Event {logEvent.EventId} | {logEvent.RiskReason}");
        }
        builder.AppendLine();
    }

    /// <summary>
    /// Each check appends at most one advice line, and the order of the checks is the order of the
    /// output. The string is returned rather than written into a shared builder.
    /// </summary>
    private static string BuildNextSteps(HealthReport report)
    {
        var builder = new StringBuilder();

        if (!report.IsRunningAsAdministrator)
        {
            builder.AppendLine("- Re-run AlleVex as administrator for deeper registry, Defender exclusion, WMI, service and protected folder checks.");
        }

        // Only dumps with a non-blank BugCheckCode trigger this line; dumps without a code do not.
        if (report.BsodDumps.Any(b => !string.IsNullOrWhiteSpace(b.BugCheckCode)))
        {
            builder.AppendLine("- BSOD path: check the BugCheck code first, then correlate with WHEA, driver, RAM/XMP, GPU, disk and security findings.");
        }

        // Uses the same IDs as the shutdown section, but over all stability events rather than the
        // capped list.
        if (report.StabilityEvents.Any(e => e.EventId is 41 or 6008))
        {
            builder.AppendLine("- Random power-off/no BSOD path: check PSU, wall power, GPU transient spikes, RAM/XMP, motherboard, CPU/GPU temperatures, and BIOS/chipset drivers.");
        }

        // When there are no readings, the limited-data line is written and the warning check below
        // is skipped.
        if (report.Temperatures.Count == 0)
        {
            builder.AppendLine("- Temperature data was limited. For deeper CPU/GPU thermals, add LibreHardwareMonitor integration later or compare with HWiNFO while stress testing.");
        }
        else if (report.Temperatures.Any(t => t.IsWarning))
        {
            builder.AppendLine("- Temperature warnings exist. Clean dust, check fans, airflow, thermal paste, and load temperatures.");
        }

        if (report.DriverIssues.Count > 0)
        {
            builder.AppendLine("- Device Manager has degraded/problem devices. Fix or disable unnecessary degraded devices before blaming hardware.");
        }

        if (report.PhysicalDisks.Any(d => d.IsWarning))
        {
            builder.AppendLine("- Disk health warning exists. Back up important data and verify with Samsung Magician/vendor SMART tools.");
        }

        // Matches on issue titles by case-insensitive substring, so this line depends on the
        // wording of those titles.
        if (report.Issues.Any(i => i.Title.Contains("Application crashes", StringComparison.OrdinalIgnoreCase) ||
                                   i.Title.Contains(".NET runtime", StringComparison.OrdinalIgnoreCase)))
        {
            builder.AppendLine("- Repeated app/.NET crashes exist. Update/reinstall top crashing apps, disable overlays, repair runtimes, and check if crashes happen before shutdowns.");
        }

        // True only when no startup entry, service or scheduled task is suspicious. Suspicious
        // deep persistence findings are allowed only if their Type mentions PowerShell or Command,
        // or their Reason mentions history.
        var weakPersistenceOnly = !report.StartupEntries.Any(s => s.IsSuspicious) &&
                                  !report.Services.Any(s => s.IsSuspicious) &&
                                  !report.ScheduledTasks.Any(t => t.IsSuspicious) &&
                                  !report.DeepPersistenceFindings.Any(f => f.IsSuspicious && !f.Type.Contains("PowerShell", StringComparison.OrdinalIgnoreCase) && !f.Type.Contains("Command", StringComparison.OrdinalIgnoreCase) && !f.Reason.Contains("history", StringComparison.OrdinalIgnoreCase));

        // A suspicious file or process counts only outside the known simulation paths. Processes
        // whose reason mentions "threat-simulation" are also ignored.
        var activeSecuritySignal = report.FileThreats.Any(f => f.IsSuspicious && !IsKnownSimulationPath(f.FilePath)) ||
                                    report.Processes.Any(p => p.IsSuspicious && !IsKnownSimulationPath(p.FilePath) && !p.SuspicionReason.Contains("threat-simulation", StringComparison.OrdinalIgnoreCase));
        // This is the history-like subset of deep persistence findings that weakPersistenceOnly
        // tolerates.
        var historyOnlySignal = report.DeepPersistenceFindings.Any(f => f.IsSuspicious && (f.Type.Contains("PowerShell", StringComparison.OrdinalIgnoreCase) || f.Type.Contains("Command", StringComparison.OrdinalIgnoreCase) || f.Reason.Contains("history", StringComparison.OrdinalIgnoreCase)));

        // Example: a suspicious PowerShell-history finding alone gives weakPersistenceOnly true,
        // activeSecuritySignal false and historyOnlySignal true, so the history line is written.
        // Add one suspicious service and weakPersistenceOnly turns false, which selects the
        // active-indicator line instead.
        if (!weakPersistenceOnly || activeSecuritySignal)
        {
            builder.AppendLine("- Active security indicators exist. Verify file publishers, paths, startup entries, services and tasks. Run Defender Offline Scan and Malwarebytes if unsure.");
        }
        else if (historyOnlySignal)
        {
            builder.AppendLine("- No active malware persistence was detected. Historical shell commands were found, but no active process, startup entry, service or scheduled task was correlated.");
        }

        // An empty builder means no check above fired, so the default advice is the only line.
        if (builder.Length == 0)
        {
            builder.AppendLine("- No obvious root cause found. Reproduce the issue while logging temperatures and power behavior. If shutdowns continue without logs, PSU/motherboard/RAM/GPU transient load remain likely.");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns true when the path contains any listed name, ignoring case, anywhere in the string,
    /// including folder names.
    /// </summary>
    private static bool IsKnownSimulationPath(string path)
    {
        return path.Contains("AlleVex-SelfTest", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("AlleVex_SafeThreatSimulator", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("AlleVex_SafeMalwareSimulator", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("AlleVexThreatSimulator", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("AlleVexSafeSimulator", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("AlleVex-SelfTest", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("AlleVex_SafeThreatSimulator", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("AlleVex_SafeMalwareSimulator", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("AlleVexThreatSimulator", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("AlleVexSafeSimulator", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAlleVexEvent(EventLogSnapshot logEvent)
    {
        // Values are joined with spaces into one string, so a name found in the app name, message
        // or any event data value is enough.
        var text = logEvent.AffectedAppName + " " + logEvent.Message + " " + string.Join(" ", logEvent.EventData.Values);
        // The plain "AlleVex" entry is contained in several others, so any text holding it
        // matches. For example, an app name of "AlleVex.App.exe" is excluded by the first entry
        // alone.
        return new[]
        {
            "AlleVex",
            AppRunValueName,
            "AlleVex.App",
            MonitorServiceName,
            "AlleVex.SessionAgent",
            "AlleVex",
            "ValidationWorker"
        }.Any(name => text.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsDefenderThreatEvent(EventLogSnapshot logEvent)
    {
        // The log name must equal the Defender operational log exactly, ignoring case, while
        // provider names only need to contain either product name.
        var defender = logEvent.LogName.Equals("Microsoft-Windows-Windows Defender/Operational", StringComparison.OrdinalIgnoreCase) ||
                       logEvent.ProviderName.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) ||
                       logEvent.ProviderName.Contains("Microsoft Defender", StringComparison.OrdinalIgnoreCase);

        // The ID range is inclusive: ID 1117 from a Microsoft Defender provider returns true, and
        // ID 1120 returns false.
        return defender && logEvent.EventId is >= 1116 and <= 1119;
    }
}
