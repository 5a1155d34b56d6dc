/*
 * Turns a HealthReport into plain-text report sections and a one-paragraph verdict. The Append
 * methods write into a StringBuilder supplied by the caller, and each ends its section with a
 * blank line. Small formatters keep missing or weak values readable. BuildVerdict tests conditions
 * in a fixed priority order and returns the first message that matches. Items matched by
 * IsKnownSimulationPath, by "threat-simulation" reasons or by self-test types are kept out of the
 * security count that drives the verdict.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AlleVex.Core.Models;
using AlleVex.Core.Services;

namespace AlleVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes the monitoring summary. The detailed sample lines appear only when a sample from
    /// before shutdown exists, so a report with no sample shows just the flags, the path and the
    /// notes.
    /// </summary>
    private static void AppendMonitoringMode(StringBuilder builder, HealthReport report)
    {
        var monitoring = report.Monitoring;
        builder.AppendLine("MONITORING MODE");
        builder.AppendLine("---------------");
        builder.AppendLine($"Backend configured: {monitoring.IsConfigured}");
        builder.AppendLine($"Telemetry ended abruptly: {monitoring.TelemetryEndedAbruptly}");
        builder.AppendLine($"Storage path: {monitoring.StoragePath}");
        builder.AppendLine("UI controls: Install/enable autostart, start service, stop service, clear history, open log folder, interval status, latest sample, buffer size and service status are available on the Monitoring page.");
        if (monitoring.LastSampleBeforeShutdown is not null)
        {
            var last = monitoring.LastSampleBeforeShutdown;
            builder.AppendLine($"Last sample: {last.Timestamp:yyyy-MM-dd HH:mm:ss}");
            // If TopExternalCpuProcess is null or blank, TopCpuProcess is shown instead, and a
            // null overhead value prints "Unavailable".
            builder.AppendLine($"RAM usage: {last.RamUsageGb:0.##} GB | Foreground: {last.ForegroundProcess} | Top external CPU process: {ValueOr(last.TopExternalCpuProcess, last.TopCpuProcess)} | Garreto monitoring overhead: {last.GarretoMonitoringOverheadPercent?.ToString("0.##") ?? "Unavailable"} | Top memory: {last.TopMemoryProcess}");
            builder.AppendLine($"GPU usage: {FormatNullable(last.GpuUsagePercent, "%")} | GPU temp: {FormatNullable(last.GpuTemperatureCelsius, "C")} | Hotspot: {FormatNullable(last.GpuHotspotTemperatureCelsius, "C")} | VRAM temp: {FormatNullable(last.GpuMemoryJunctionTemperatureCelsius, "C")} | GPU clock: {FormatNullable(last.GpuClockMhz, " MHz")} | GPU power: {FormatNullable(last.GpuPowerUsageWatts, " W")}");
        }
        foreach (var note in monitoring.Notes) builder.AppendLine($"Note: {note}");
        builder.AppendLine();
    }

    /// <summary>
    /// Incidents older than 14 days get a long "Historical" header with a confidence band instead
    /// of a percent; for example, a 20-day-old incident at 60% shows "Age: 20 days" and "Medium".
    /// The age is taken from local DateTime.Now, so a TimeCreated in the future gives a negative
    /// age and the short header.
    /// </summary>
    private static string FormatIncidentHeader(CrashIncidentSnapshot incident)
    {
        var age = DateTime.Now - incident.TimeCreated;
        if (age > TimeSpan.FromDays(14))
            return $"Historical {incident.IncidentType} detected | Last occurrence: {incident.TimeCreated:yyyy-MM-dd} | Age: {age.TotalDays:0} days | Incident classification confidence: {ClassifyIncidentConfidence(incident.Confidence)} | Current relevance: Low";
        return $"{incident.IncidentType} - Confidence {incident.Confidence}%";
    }

    /// <summary>
    /// Bands are 75 and above High, 45 to 74 Medium, 1 to 44 Low, and 0 or negative "Unable to
    /// classify".
    /// </summary>
    private static string ClassifyIncidentConfidence(int confidence)
    {
        if (confidence >= 75) return "High";
        if (confidence >= 45) return "Medium";
        if (confidence > 0) return "Low";
        return "Unable to classify";
    }

    /// <summary>
    /// Both conditions must hold: a cause at 5% with one supporting item still prints its percent.
    /// </summary>
    private static string FormatCauseHeader(CauseAssessmentSnapshot cause)
    {
        if (cause.Confidence < 10 && cause.SupportingEvidence.Count == 0)
            return $"{cause.Cause} | Supporting evidence: None | Status: Unable to evaluate with current telemetry";
        return $"{cause.Cause} - Confidence {cause.Confidence}%";
    }

    /// <summary>
    /// Returns true as soon as any one of three sources matches: a suspicious artifact on a
    /// simulation path, a suspicious process on a simulation path or with a "threat-simulation"
    /// reason, or a root cause whose category contains "Self-test".
    /// </summary>
    private static bool HasSelfTestEvidence(HealthReport report)
    {
        return report.MalwareArtifacts.Any(a => a.IsSuspicious && IsKnownSimulationPath(a.FilePath))
            || report.Processes.Any(p => p.IsSuspicious && (IsKnownSimulationPath(p.FilePath) || p.SuspicionReason.Contains("threat-simulation", StringComparison.OrdinalIgnoreCase)))
            || report.RootCauses.Any(c => c.Category.Contains("Self-test", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null, empty or whitespace-only value counts as missing and yields the fallback.
    /// </summary>
    private static string ValueOr(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// Prints up to two decimals and appends the unit directly, so 71.456 with "C" gives "71.46C";
    /// callers add a leading space to the unit where they want one.
    /// </summary>
    private static string FormatNullable(double? value, string unit)
    {
        return value.HasValue ? $"{value.Value:0.##}{unit}" : "Unavailable";
    }

    /// <summary>
    /// Checks are ordered by priority and the first match returns. A recent crash incident comes
    /// first, then BSOD dumps, critical issues, shutdowns without hardware proof, security
    /// findings, warnings, and finally an old incident.
    /// </summary>
    private static string BuildVerdict(HealthReport report)
    {
        // Only dumps with a non-blank bug check code count as BSOD evidence.
        var bsodCount = report.BsodDumps.Count(b => !string.IsNullOrWhiteSpace(b.BugCheckCode));
        // A primary incident no older than 14 days outranks every other finding.
        if (report.CrashInvestigation.PrimaryIncident is { } incident && DateTime.Now - incident.TimeCreated <= TimeSpan.FromDays(14))
            return $"Crash analysis classified the primary incident as {incident.IncidentType} with {incident.Confidence}% confidence. Review the findings and timeline before changing hardware or drivers.";
        if (bsodCount > 0)
            return "BSOD evidence was found. Review the BSOD / BugCheck section first, then correlate it with WHEA, driver, disk, GPU, temperature, and malware persistence findings.";

        var critical = report.Issues.Count(i => i.Severity == HealthSeverity.Critical);
        var warning = report.Issues.Count(i => i.Severity == HealthSeverity.Warning);
        // Event IDs 41 and 6008 are counted as unexpected shutdowns.
        var unexpectedShutdowns = report.StabilityEvents.Count(e => e.EventId is 41 or 6008);
        // An event counts as WHEA if its provider name contains "WHEA" or its ID is 18, 19 or 47.
        var whea = report.StabilityEvents.Count(e => e.ProviderName.Contains("WHEA", StringComparison.OrdinalIgnoreCase) || e.EventId is 18 or 19 or 47);
        var disks = report.PhysicalDisks.Count(d => d.IsWarning);
        var temps = report.Temperatures.Count(t => t.IsWarning);
        // Sums suspicious items across seven collections. It leaves out low-confidence or low-risk
        // entries, simulation and self-test items, and PowerShell or Command persistence findings.
        // AppendDeepPersistence lists those findings as historical commands instead, so they alone
        // never trigger the security verdict.
        var security = report.FileThreats.Count(f => f.IsSuspicious && !f.SuspicionConfidence.Equals("Low", StringComparison.OrdinalIgnoreCase) && !IsKnownSimulationPath(f.FilePath))
            + report.MalwareArtifacts.Count(a => a.IsSuspicious && !a.RiskLevel.Equals("Low", StringComparison.OrdinalIgnoreCase) && !a.ArtifactType.Contains("Self-test", StringComparison.OrdinalIgnoreCase) && !a.ArtifactType.Contains("Historical Simulator", StringComparison.OrdinalIgnoreCase))
            + report.DeepPersistenceFindings.Count(f => f.IsSuspicious && !f.Type.Contains("PowerShell", StringComparison.OrdinalIgnoreCase) && !f.Type.Contains("Command", StringComparison.OrdinalIgnoreCase))
            + report.Processes.Count(p => p.IsSuspicious && !IsKnownSimulationPath(p.FilePath) && !p.SuspicionReason.Contains("threat-simulation", StringComparison.OrdinalIgnoreCase))
            + report.StartupEntries.Count(s => s.IsSuspicious)
            + report.Services.Count(s => s.IsSuspicious)
            + report.ScheduledTasks.Count(t => t.IsSuspicious);
        // Null when there is no primary incident, which skips the historical-incident check
        // further down.
        var incidentAge = report.CrashInvestigation.PrimaryIncident is { } primaryIncident ? DateTime.Now - primaryIncident.TimeCreated : (TimeSpan?)null;

        // This check runs before the shutdown-specific one, so any critical issue hides the
        // power-delivery advice.
        if (critical > 0)
            return "Serious findings exist. Prioritize critical items first, especially hardware, disk, WHEA, Defender, or repeated shutdown findings.";
        // Runs only when no WHEA, disk or temperature warning exists. Two event-41 entries plus
        // one WHEA event fall through to the security check instead.
        if (unexpectedShutdowns > 0 && whea == 0 && disks == 0 && temps == 0)
            return "The system has unexpected shutdown evidence, but no strong WHEA/disk/temperature proof was found. If the PC randomly powers off without BSOD, PSU, RAM/XMP, GPU load, motherboard, or power delivery remain likely suspects.";
        if (security > 0)
            return "Suspicious persistence indicators were found. Verify paths, publishers, startup entries, services, scheduled tasks, and run offline malware scans.";
        if (warning > 0)
            return "The system has warnings, but no single catastrophic indicator was found. Review root causes and repeat the scan after fixing the top warnings.";
        // By this point a recent incident has already returned, so any age found here is over 14
        // days.
        if (incidentAge is { } age && age > TimeSpan.FromDays(14))
            return $"A historical crash incident exists, but it is about {age.TotalDays:0} days old. Treat it as context unless the same symptom is still happening; keep Monitoring Mode enabled for fresh evidence.";
        return "No obvious issue was found from available Windows signals.";
    }

    private static void AppendMalwareArtifacts(StringBuilder builder, HealthReport report)
    {
        // At most 80 suspicious artifacts are listed. "None detected." appears only when none are
        // suspicious at all.
        var artifacts = report.MalwareArtifacts.Where(a => a.IsSuspicious).Take(80).ToList();
        builder.AppendLine("Malware/simulator artifacts:");
        if (artifacts.Count == 0)
            builder.AppendLine("None detected.");

        foreach (var item in artifacts)
        {
            builder.AppendLine($"- [{item.RiskLevel}] {item.ArtifactType}: {item.Name}");
            builder.AppendLine($"  Path: {item.FilePath}");
            builder.AppendLine($"  Size: {item.SizeBytes} bytes");
            // Missing creation or modification times print as "Unknown".
            builder.AppendLine($"  Created: {item.CreatedAt?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"} | Modified: {item.ModifiedAt?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"}");
            builder.AppendLine($"  Reason: {item.Reason}");
            builder.AppendLine($"  Recommendation: {item.Recommendation}");
        }
        builder.AppendLine();
    }

    private static void AppendSecurityWatchAlerts(StringBuilder builder, HealthReport report)
    {
        // Monitoring alerts are capped at 40, independently of the Defender events.
        var alerts = report.SecurityWatchAlerts.Take(40).ToList();
        // Defender events are grouped by app name (with a fixed fallback) and by the resource
        // taken from the message. Only the newest event in each group is kept, and the result is
        // sorted newest first and capped at 20, so repeated detections of the same item appear
        // once.
        var defenderEvents = report.StabilityEvents
            .Where(IsDefenderThreatEvent)
            .GroupBy(e => new { Key = ValueOr(e.AffectedAppName, "Microsoft Defender threat"), Resource = ExtractDefenderResource(e.Message) })
            .Select(g => g.OrderByDescending(e => e.TimeCreated).First())
            .OrderByDescending(e => e.TimeCreated)
            .Take(20)
            .ToList();
        builder.AppendLine("Live malware warnings:");
        // The "None recorded" line is written only when both lists are empty.
        if (alerts.Count == 0 && defenderEvents.Count == 0)
            builder.AppendLine("None recorded by Monitoring Mode or Microsoft Defender event logs.");

        // Defender events are printed before the monitoring alerts.
        foreach (var evt in defenderEvents)
        {
            builder.AppendLine($"- [Defender] {ValueOr(evt.AffectedAppName, "Microsoft Defender threat")} | Event: {evt.EventId} | Time: {evt.TimeCreated:yyyy-MM-dd HH:mm:ss}");
            builder.AppendLine($"  Resource: {ValueOr(ExtractDefenderResource(evt.Message), "Unavailable")}");
            builder.AppendLine($"  Reason: {evt.RiskReason}");
        }

        foreach (var alert in alerts)
        {
            builder.AppendLine($"- [{alert.Severity}] {alert.ProcessName} | Active: {alert.IsActive} | Seen: {alert.SeenCount}");
            builder.AppendLine($"  First seen: {alert.FirstSeen:yyyy-MM-dd HH:mm:ss} | Last seen: {alert.LastSeen:yyyy-MM-dd HH:mm:ss}");
            builder.AppendLine($"  PID: {alert.ProcessId} | Parent: {alert.ParentProcessName}");
            builder.AppendLine($"  Path: {alert.FilePath}");
            // The command line is written only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(alert.CommandLine))
                builder.AppendLine($"  Command: {alert.CommandLine}");
            builder.AppendLine($"  Reason: {alert.Reason}");
        }
        builder.AppendLine();
    }

    private static void AppendDeepPersistence(StringBuilder builder, HealthReport report)
    {
        // A finding counts as a historical command if it is suspicious and its type mentions
        // PowerShell or Command, or its reason mentions "history". This list is not capped, so the
        // empty check below uses the full count.
        var historicalCommands = report.DeepPersistenceFindings
            .Where(f => f.IsSuspicious && (f.Type.Contains("PowerShell", StringComparison.OrdinalIgnoreCase) || f.Type.Contains("Command", StringComparison.OrdinalIgnoreCase) || f.Reason.Contains("history", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Suspicious findings already placed in historicalCommands are left out, so no finding is
        // listed under both headings; the rest are capped at 40.
        var active = report.DeepPersistenceFindings.Where(f => f.IsSuspicious && !historicalCommands.Contains(f)).Take(40).ToList();
        builder.AppendLine("Historical command risk:");
        if (historicalCommands.Count == 0)
            builder.AppendLine("None detected.");
        // Output is capped at 40 here, even though the full list decides whether "None detected."
        // is shown.
        foreach (var item in historicalCommands.Take(40))
        {
            builder.AppendLine($"- [Historical] {item.Name}");
            builder.AppendLine($"  Command: {item.Command}");
            // These three status lines are fixed text and are written the same for every
            // historical item.
            builder.AppendLine("  Current active evidence: None detected by this scan.");
            builder.AppendLine("  Persistence created: Not detected unless a matching startup/service/task is also listed.");
            builder.AppendLine("  Downloaded payload still present: Unknown unless a matching suspicious file is listed.");
            builder.AppendLine($"  Reason: {item.Reason}");
            builder.AppendLine($"  Recommendation: {item.Recommendation}");
        }
        builder.AppendLine();
        builder.AppendLine("Deep persistence findings:");
        // The administrator flag is printed even when no active findings follow.
        builder.AppendLine($"Running as administrator: {report.IsRunningAsAdministrator}");
        if (active.Count == 0)
            builder.AppendLine("None detected.");

        foreach (var item in active)
        {
            builder.AppendLine($"- [{item.RiskLevel}] {item.Type}: {item.Name}");
            builder.AppendLine($"  Location: {item.Location}");
            builder.AppendLine($"  Command: {item.Command}");
            builder.AppendLine($"  File path: {item.FilePath}");
            builder.AppendLine($"  Reason: {item.Reason}");
            builder.AppendLine($"  Recommendation: {item.Recommendation}");
        }
        builder.AppendLine();
    }
}
