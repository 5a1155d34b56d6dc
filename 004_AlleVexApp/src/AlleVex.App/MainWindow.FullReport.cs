/*
 * Turns one collected HealthReport into a single plain-text report: a score header, a verdict,
 * root causes, hardware and event sections, security and persistence checks, then issues and next
 * steps. BuildFullReport writes every section in a fixed order into one StringBuilder. Many
 * sections are handed to Append... helpers, which take the same builder and report and write at
 * the point where they are called. Some lists are capped at a fixed count, so a very large report
 * still gives bounded output.
 */
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using AlleVex.Core.Models;
using AlleVex.Core.Services;

namespace AlleVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads only from the report argument and returns the finished text. Because it is static, no
    /// window state is read or changed, and calling it twice on the same report gives the same
    /// header and ordering.
    /// </summary>
    private static string BuildFullReport(HealthReport report)
    {
        StringBuilder builder = new();

        builder.AppendLine("ALLEVEX SUMMARY");
        builder.AppendLine("===========================");
        // Uses a 24-hour timestamp with seconds, while the later per-item times use minutes only.
        builder.AppendLine($"Created: {report.CreatedAt:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"Overall Health: {report.Scores.OverallHealth}/100");
        builder.AppendLine($"Stability: {report.Scores.Stability}/100");
        builder.AppendLine($"Hardware: {report.Scores.Hardware}/100");
        builder.AppendLine($"Security: {report.Scores.Security}/100");
        builder.AppendLine($"Storage: {report.Scores.Storage}/100");
        builder.AppendLine($"Drivers: {report.Scores.Drivers}/100");
        builder.AppendLine($"Windows Integrity: {report.Scores.WindowsIntegrity}/100");
        // The self-test score line depends on HasSelfTestEvidence. When it returns false, the
        // SelfTestDetection value is not printed at all and "N/A" appears instead.
        builder.AppendLine(HasSelfTestEvidence(report)
            ? $"Self-test Detection Score: {report.Scores.SelfTestDetection}/100"
            : "Self-test Detection Score: N/A (Self-test not run)");
        // Makes three separate passes over Issues, one per severity. With 2 critical and 1 warning
        // issue the line reads "2 critical, 1 warnings, 0 info". An issue with any other severity
        // value is counted in none of the three numbers.
        builder.AppendLine($"Issues: {report.Issues.Count(i => i.Severity == HealthSeverity.Critical)} critical, {report.Issues.Count(i => i.Severity == HealthSeverity.Warning)} warnings, {report.Issues.Count(i => i.Severity == HealthSeverity.Info)} info");
        builder.AppendLine();
        AppendPrimaryDiagnosticSummary(builder, report);
        builder.AppendLine();
        builder.AppendLine("QUICK VERDICT");
        builder.AppendLine("-------------");
        builder.AppendLine(BuildVerdict(report));
        builder.AppendLine();
        AppendDiagnosticInsights(builder, report);
        builder.AppendLine();
        builder.AppendLine("LIKELY ROOT CAUSES");
        builder.AppendLine("------------------");

        // Root causes print in list order with no cap. If the list is empty, the header is
        // followed directly by the SYSTEM section.
        foreach (RootCauseSnapshot cause in report.RootCauses)
        {
            builder.AppendLine($"[{cause.Confidence}] {cause.Category}");
            builder.AppendLine($"Summary: {cause.Summary}");
            builder.AppendLine($"Evidence: {cause.Evidence}");
            builder.AppendLine($"Recommended action: {cause.RecommendedAction}");
            builder.AppendLine();
        }

        builder.AppendLine("SYSTEM");
        builder.AppendLine("------");
        builder.AppendLine(BuildSystemInfo(report));
        builder.AppendLine();
        // No blank line is added between these helpers or before the BSOD header. The spacing
        // around these sections therefore depends on what each helper appends.
        AppendCrashInvestigation(builder, report);
        AppendHardwareDiagnostics(builder, report);
        AppendWindowsIntegrity(builder, report);
        AppendMonitoringMode(builder, report);

        builder.AppendLine("BSOD / BUGCHECK ANALYSIS");
        builder.AppendLine("------------------------");
        // An empty dump list gets an explicit message so the section never appears blank.
        if (report.BsodDumps.Count == 0)
        {
            builder.AppendLine("No BSOD BugCheck events or dump files detected.");
        }
        else
        {
            // Only the first 30 entries in list order are printed; any others are left out without
            // a note.
            foreach (BsodDumpSnapshot bsod in report.BsodDumps.Take(30))
            {
                // A missing event time prints as "Unknown" rather than an empty value.
                builder.AppendLine($"Time: {bsod.TimeCreated?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"}");
                builder.AppendLine($"Source: {bsod.Source}");
                builder.AppendLine($"BugCheck: {bsod.BugCheckCode} {bsod.BugCheckName}");
                builder.AppendLine($"Parameters: {bsod.BugCheckParameters}");
                builder.AppendLine($"Category: {bsod.ProbableCategory}");
                builder.AppendLine($"Probable cause: {bsod.ProbableCause}");
                builder.AppendLine($"Recommended action: {bsod.RecommendedAction}");
                builder.AppendLine($"Dump path: {bsod.DumpPath}");
                builder.AppendLine($"Dump exists: {bsod.DumpFileExists}");
                builder.AppendLine();
            }
        }

        builder.AppendLine();
        builder.AppendLine("SECURITY STATUS");
        builder.AppendLine("---------------");
        builder.AppendLine($"Defender available: {report.SecurityStatus.IsDefenderAvailable}");
        // These fields go through FormatBool, while "Defender available" above is printed with the
        // default bool text.
        builder.AppendLine($"Defender service: {FormatBool(report.SecurityStatus.DefenderServiceEnabled)}");
        builder.AppendLine($"Antivirus enabled: {FormatBool(report.SecurityStatus.AntivirusEnabled)}");
        builder.AppendLine($"Real-time protection: {FormatBool(report.SecurityStatus.RealTimeProtectionEnabled)}");
        builder.AppendLine($"Behavior monitor: {FormatBool(report.SecurityStatus.BehaviorMonitorEnabled)}");
        builder.AppendLine($"Tamper protection: {FormatBool(report.SecurityStatus.TamperProtectionEnabled)}");
        builder.AppendLine($"Firewall Domain: {FormatBool(report.SecurityStatus.FirewallDomainEnabled)}");
        builder.AppendLine($"Firewall Private: {FormatBool(report.SecurityStatus.FirewallPrivateEnabled)}");
        builder.AppendLine($"Firewall Public: {FormatBool(report.SecurityStatus.FirewallPublicEnabled)}");
        builder.AppendLine($"Signature updated: {report.SecurityStatus.AntivirusSignatureLastUpdated?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"}");
        builder.AppendLine();

        builder.AppendLine("TEMPERATURES");
        builder.AppendLine("------------");
        if (report.Temperatures.Count == 0)
        {
            builder.AppendLine("No temperature sensors were available through supported APIs.");
            builder.AppendLine("Note: CPU temperature often requires LibreHardwareMonitor/vendor APIs and may not be exposed by Windows.");
        }
        else
        {
            foreach (TemperatureSnapshot temp in report.Temperatures)
            {
                // The "0.#" format keeps at most one decimal, so 45.0 prints as "45" and 45.67 as
                // "45.7". A null reading prints "Unknown" before the C suffix.
                builder.AppendLine($"{temp.Source} | {temp.SensorName} | {temp.TemperatureCelsius?.ToString("0.#") ?? "Unknown"}C | Warning: {temp.IsWarning} | Critical: {temp.IsCritical} | {temp.StatusText}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("LOGICAL DISKS");
        builder.AppendLine("-------------");
        // Drives that are not ready are filtered out before the cap. This means up to 30 ready
        // drives are listed and unready ones never appear, not even as a count.
        foreach (DiskSnapshot disk in report.Disks.Where(d => d.IsReady).Take(30))
        {
            builder.AppendLine($"{disk.Name} | Free: {disk.FreeSpaceGb:0.##} GB / {disk.TotalSizeGb:0.##} GB | Used: {disk.UsedSpaceGb:0.##} GB | Free percent: {disk.FreeSpacePercent:0.##}% | Format: {disk.DriveFormat} | Type: {disk.DriveType}");
        }

        builder.AppendLine();
        builder.AppendLine("PHYSICAL DISKS");
        builder.AppendLine("--------------");
        // This list has no empty-case message; with no physical disks the header is followed by a
        // blank line.
        foreach (PhysicalDiskSnapshot physical in report.PhysicalDisks.Take(30))
        {
            builder.AppendLine($"{physical.FriendlyName} | Health: {physical.HealthStatus} | Operational: {physical.OperationalStatus} | Media: {physical.MediaType} | Bus: {physical.BusType} | Size: {physical.SizeGb:0.##} GB | Serial: {physical.SerialNumber}");
            // The extra warning line appears only for disks flagged IsWarning, so healthy disks
            // take one line each.
            if (physical.IsWarning)
            {
                builder.AppendLine($"Warning: {physical.WarningReason}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("DRIVER / DEVICE ISSUES");
        builder.AppendLine("----------------------");
        if (report.DriverIssues.Count == 0)
        {
            builder.AppendLine("No Device Manager driver/device issues detected.");
        }
        else
        {
            // The cap here is 50, higher than the other lists. Each device takes four lines
            // including the trailing blank.
            foreach (DriverIssueSnapshot driver in report.DriverIssues.Take(50))
            {
                builder.AppendLine($"{driver.Name} | Manufacturer: {driver.Manufacturer} | Status: {driver.Status} | Error: {driver.ConfigManagerErrorCode}");
                builder.AppendLine($"Reason: {driver.WarningReason}");
                builder.AppendLine($"Device ID: {driver.DeviceId}");
                builder.AppendLine();
            }
        }

        builder.AppendLine();
        builder.AppendLine("WINDOWS UPDATE");
        builder.AppendLine("--------------");
        builder.AppendLine($"Service status: {report.WindowsUpdate.UpdateServiceStatus}");
        builder.AppendLine($"Service running: {report.WindowsUpdate.IsUpdateServiceRunning}");
        builder.AppendLine($"Last update install: {report.WindowsUpdate.LastSuccessfulUpdateTime?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"}");
        builder.AppendLine($"Last update search: {report.WindowsUpdate.LastSearchSuccessTime?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"}");
        builder.AppendLine($"Available: {report.WindowsUpdate.IsAvailable}");
        // The Error line is always written, even when no error was recorded.
        builder.AppendLine($"Error: {report.WindowsUpdate.Error}");

        builder.AppendLine();
        builder.AppendLine("MALWARE / PERSISTENCE CHECKS");
        builder.AppendLine("----------------------------");
        // Every persistence helper writes into the same builder in this order. Reordering these
        // calls changes the order of the subsections in the output.
        AppendSuspiciousFiles(builder, report);
        AppendMalwareArtifacts(builder, report);
        AppendSecurityWatchAlerts(builder, report);
        AppendDeepPersistence(builder, report);
        AppendSuspiciousProcesses(builder, report);
        AppendSuspiciousStartup(builder, report);
        AppendSuspiciousServices(builder, report);
        AppendSuspiciousScheduledTasks(builder, report);
        AppendSuspiciousNetwork(builder, report);
        AppendSuspiciousHosts(builder, report);

        // No blank line precedes this header; separation relies on whatever AppendSuspiciousHosts
        // wrote last.
        builder.AppendLine("STABILITY EVENTS");
        builder.AppendLine("----------------");
        AppendStabilitySummary(builder, report);

        builder.AppendLine("SCORE NOTES");
        builder.AppendLine("-----------");
        // Score notes print as dash-prefixed lines in the order they are stored.
        foreach (string note in report.Scores.ScoreNotes)
        {
            builder.AppendLine($"- {note}");
        }

        builder.AppendLine();
        builder.AppendLine("ISSUES");
        builder.AppendLine("------");
        // Up to 120 issues are written. Description and recommendation each go through SafeTrim
        // with a limit of 900, which bounds the text per issue.
        foreach (HealthIssue issue in report.Issues.Take(120))
        {
            builder.AppendLine($"[{issue.Severity}] {issue.Title}");
            builder.AppendLine(SafeTrim(issue.Description, 900));
            builder.AppendLine($"Recommendation: {SafeTrim(issue.Recommendation, 900)}");
            builder.AppendLine();
        }

        builder.AppendLine("NEXT DEBUGGING STEPS");
        builder.AppendLine("--------------------");
        // The next-steps text closes the report; nothing follows it before the builder is turned
        // into the returned string.
        builder.AppendLine(BuildNextSteps(report));

        return builder.ToString();
    }
}
