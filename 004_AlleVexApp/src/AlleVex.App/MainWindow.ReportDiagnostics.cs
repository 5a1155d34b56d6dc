/*
 * Formats the diagnostic parts of a HealthReport into plain-text report sections, each written
 * into a StringBuilder that the caller passes in. Each static method writes a titled block from
 * one area of the report: insights, primary summary, crash analysis, hardware, and Windows
 * integrity. Long lists are capped with Take, and long free text is shortened with SafeTrim.
 * Several empty collections print a fixed fallback line instead. The methods share no state except
 * the builder, so the caller decides the order of the sections.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Text.Json;
using AlleVex.Core.Models;

namespace AlleVex.App;

public partial class MainWindow
{
    /// <summary>
    /// Writes the insights block: trend, cards, action plan, timeline, startup impact, network
    /// safety and resource spikes. Unlike most other sections, it does not end with a blank line
    /// after its last list.
    /// </summary>
    private static void AppendDiagnosticInsights(StringBuilder builder, HealthReport report)
    {
        var insights = report.DiagnosticInsights;
        builder.AppendLine("DIAGNOSTIC INSIGHTS");
        builder.AppendLine("-------------------");
        builder.AppendLine($"Trend: {insights.Trend.Summary}");
        // Without a previous scan, only the trend summary line is printed, and the date, delta and
        // issue counts are skipped.
        if (insights.Trend.HasPreviousScan)
        {
            builder.AppendLine($"Previous scan: {insights.Trend.PreviousScanAt:yyyy-MM-dd HH:mm}");
            // Only non-negative deltas get an explicit "+". A delta of 0 prints "+0" and 5 prints
            // "+5", while -3 prints "-3" because the number carries its own sign.
            builder.AppendLine($"Score delta: {(insights.Trend.ScoreDelta >= 0 ? "+" : "")}{insights.Trend.ScoreDelta}");
            builder.AppendLine($"New issues: {insights.Trend.NewCriticalIssues} critical, {insights.Trend.NewWarningIssues} warning. Resolved: {insights.Trend.ResolvedIssues}.");
        }
        builder.AppendLine();

        builder.AppendLine("Insight cards:");
        // Cards are printed without a cap and without an empty-list fallback. No cards leaves the
        // heading followed directly by a blank line.
        foreach (var card in insights.DashboardCards)
        {
            builder.AppendLine($"- [{card.Severity}] {card.Title}: {card.Status}");
            builder.AppendLine($"  {card.Detail}");
            builder.AppendLine($"  Action: {card.Action}");
        }
        builder.AppendLine();

        builder.AppendLine("Action plan:");
        // At most 18 action-plan items are printed, and both Reason and Action are limited to 500
        // characters by SafeTrim.
        foreach (var item in insights.ActionPlan.Take(18))
        {
            builder.AppendLine($"- [{item.Bucket} / {item.Severity}] {item.Title}");
            builder.AppendLine($"  Reason: {SafeTrim(item.Reason, 500)}");
            builder.AppendLine($"  Action: {SafeTrim(item.Action, 500)}");
        }
        builder.AppendLine();

        builder.AppendLine("Recent timeline:");
        if (insights.Timeline.Count == 0)
        {
            builder.AppendLine("- No recent timeline signals found.");
        }
        else
        {
            foreach (var item in insights.Timeline.Take(24))
            {
                // Time is nullable, and a missing time is labelled "Current scan". Up to 24
                // entries are shown, with Detail limited to 260 characters.
                builder.AppendLine($"- [{item.Severity}] {item.Time?.ToString("yyyy-MM-dd HH:mm") ?? "Current scan"} | {item.Category} | {item.Title} | {SafeTrim(item.Detail, 260)}");
            }
        }
        builder.AppendLine();

        builder.AppendLine("Startup impact:");
        if (insights.StartupImpact.Count == 0)
        {
            builder.AppendLine("- No suspicious or high-impact startup surface summarized.");
        }
        else
        {
            // Up to 18 startup entries are shown. Command gets a larger limit (1600) than Reason
            // (900), so long command lines keep more of their text.
            foreach (var item in insights.StartupImpact.Take(18))
            {
                builder.AppendLine($"- [{item.Impact}] {item.Name} ({item.Source})");
                builder.AppendLine($"  Reason: {SafeTrim(item.Reason, 900)}");
                builder.AppendLine($"  Command: {SafeTrim(item.Command, 1600)}");
            }
        }
        builder.AppendLine();

        builder.AppendLine("Network safety:");
        // An empty DNS list prints "Unknown". Otherwise the servers are comma-joined, so two
        // servers give "a, b".
        builder.AppendLine($"DNS: {(insights.NetworkSafety.DnsServers.Count == 0 ? "Unknown" : string.Join(", ", insights.NetworkSafety.DnsServers))}");
        builder.AppendLine($"Proxy: {insights.NetworkSafety.ProxySummary}");
        builder.AppendLine($"Suspicious connections: {insights.NetworkSafety.SuspiciousConnectionCount}");
        builder.AppendLine($"Listening ports summarized: {insights.NetworkSafety.ListeningPortCount}");
        builder.AppendLine($"Suspicious hosts entries: {insights.NetworkSafety.SuspiciousHostsEntries}");
        // Network notes are printed in full with no cap, and nothing is printed when there are
        // none.
        foreach (var note in insights.NetworkSafety.Notes)
        {
            builder.AppendLine($"- {note}");
        }
        builder.AppendLine();

        builder.AppendLine("Monitoring spikes:");
        if (insights.ResourceSpikes.Count == 0)
        {
            builder.AppendLine("- No recent monitor samples crossed spike thresholds.");
        }
        else
        {
            // Up to 20 spikes are printed, each with a timestamp down to the second.
            foreach (var spike in insights.ResourceSpikes.Take(20))
            {
                builder.AppendLine($"- [{spike.Severity}] {spike.Time:yyyy-MM-dd HH:mm:ss} | {spike.Category} {spike.Value} | {spike.ProcessName} | {spike.Detail}");
            }
        }
    }

    /// <summary>
    /// Writes a short headline summary: primary incident, up to three likely causes, a count of
    /// confirmed threats, and a count of self-test indicators.
    /// </summary>
    private static void AppendPrimaryDiagnosticSummary(StringBuilder builder, HealthReport report)
    {
        var incident = report.CrashInvestigation.PrimaryIncident;

        builder.AppendLine("Primary incident:");
        builder.AppendLine(incident is null ? "No crash incident could be classified from available evidence." : FormatIncidentHeader(incident));
        builder.AppendLine();

        builder.AppendLine("Most likely causes:");
        // A cause is kept if its confidence is at least 10 or it has any supporting evidence. The
        // first three are taken in list order. For example, confidence 5 with one evidence item
        // passes, while confidence 9 with none is dropped.
        var causes = report.CrashInvestigation.CauseAssessments
            .Where(c => c.Confidence >= 10 || c.SupportingEvidence.Count > 0)
            .Take(3)
            .ToList();
        if (causes.Count == 0)
        {
            builder.AppendLine("No likely cause exceeded the reporting threshold.");
        }
        else
        {
            for (var i = 0; i < causes.Count; i++)
            {
                // Causes are numbered from 1 by adding one to the zero-based loop index.
                builder.AppendLine($"{i + 1}. {FormatCauseHeader(causes[i])}");
            }
        }
        builder.AppendLine();

        builder.AppendLine("Confirmed threats:");
        // Counts Critical issues whose title contains "threat", ignoring case. A zero count prints
        // "None" instead of "0".
        var confirmedThreats = report.Issues.Count(i => i.Severity == HealthSeverity.Critical && i.Title.Contains("threat", StringComparison.OrdinalIgnoreCase));
        builder.AppendLine(confirmedThreats == 0 ? "None" : confirmedThreats.ToString());
        builder.AppendLine();

        builder.AppendLine("Self-test items:");
        // Adds every suspicious malware artifact to the suspicious processes whose reason mentions
        // threat-simulation. For example, 2 artifacts and 1 matching process print "3 known
        // AlleVex self-test/simulator indicator(s)".
        var simulatorIndicators = report.MalwareArtifacts.Count(a => a.IsSuspicious)
                                  + report.Processes.Count(p => p.IsSuspicious && p.SuspicionReason.Contains("threat-simulation", StringComparison.OrdinalIgnoreCase));
        builder.AppendLine(simulatorIndicators == 0 ? "None" : $"{simulatorIndicators} known AlleVex self-test/simulator indicator(s)");
    }

    /// <summary>
    /// Writes the full crash analysis. The incident details, fact lists and incident timeline
    /// appear only when a primary incident exists. Causes, reliability records, dumps and next
    /// steps are written in every case.
    /// </summary>
    private static void AppendCrashInvestigation(StringBuilder builder, HealthReport report)
    {
        var crashInvestigation = report.CrashInvestigation;
        builder.AppendLine("CRASH ANALYSIS");
        builder.AppendLine("--------------------------");
        builder.AppendLine($"Engine: {crashInvestigation.EngineName}");

        if (crashInvestigation.PrimaryIncident is null)
        {
            builder.AppendLine("No primary incident classified.");
        }
        else
        {
            builder.AppendLine($"Primary incident: {crashInvestigation.PrimaryIncident.IncidentType}");
            // Age is measured from the local clock. An incident more than 14 days old gets the
            // historical block with a confidence label from ClassifyIncidentConfidence instead of
            // a raw percent. At exactly 14 days the comparison is false, so the percent is shown.
            var age = DateTime.Now - crashInvestigation.PrimaryIncident.TimeCreated;
            if (age > TimeSpan.FromDays(14))
            {
                builder.AppendLine($"Historical {crashInvestigation.PrimaryIncident.IncidentType} detected");
                builder.AppendLine($"Last occurrence: {crashInvestigation.PrimaryIncident.TimeCreated:yyyy-MM-dd}");
                // The "0" format rounds the day count, so 20.6 days prints as 21.
                builder.AppendLine($"Age: {age.TotalDays:0} days");
                builder.AppendLine($"Incident classification confidence: {ClassifyIncidentConfidence(crashInvestigation.PrimaryIncident.Confidence)}");
                builder.AppendLine("Current relevance: Low unless the same symptom is still happening.");
            }
            else
            {
                builder.AppendLine($"Confidence: {crashInvestigation.PrimaryIncident.Confidence}%");
            }
            builder.AppendLine(crashInvestigation.PrimaryIncident.Summary);
            builder.AppendLine();

            builder.AppendLine("Observed:");
            // Each of the three fact lists shows at most 8 items. The fallback tests the full
            // Count, so it appears only when the list is completely empty.
            foreach (var item in crashInvestigation.ObservedFacts.Take(8))
            {
                builder.AppendLine($"- {item}");
            }
            if (crashInvestigation.ObservedFacts.Count == 0)
            {
                builder.AppendLine("- None captured.");
            }
            builder.AppendLine();

            builder.AppendLine("Correlated:");
            foreach (var item in crashInvestigation.CorrelatedFacts.Take(8))
            {
                builder.AppendLine($"- {item}");
            }
            if (crashInvestigation.CorrelatedFacts.Count == 0)
            {
                builder.AppendLine("- None captured.");
            }
            builder.AppendLine();

            builder.AppendLine("Inferred:");
            foreach (var item in crashInvestigation.InferredConclusions.Take(8))
            {
                builder.AppendLine($"- {item}");
            }
            if (crashInvestigation.InferredConclusions.Count == 0)
            {
                builder.AppendLine("- None captured.");
            }
            builder.AppendLine();

            builder.AppendLine("Incident timeline:");
            // Up to 30 incident events are shown. Only the time of day is printed, so events from
            // different days are not told apart here.
            foreach (var timelineEvent in crashInvestigation.PrimaryIncident.Timeline.Take(30))
            {
                builder.AppendLine($"{timelineEvent.TimeCreated:HH:mm:ss} [{timelineEvent.Phase}] {timelineEvent.Provider} {timelineEvent.EventId}: {SafeTrim(timelineEvent.Summary, 220)}");
            }
            builder.AppendLine();
        }

        builder.AppendLine("Likely causes:");
        // This threshold is looser than the summary's: any positive confidence or any supporting
        // evidence qualifies, up to 8 entries. Confidence 5 with no evidence appears here but not
        // in the primary summary.
        foreach (var assessment in crashInvestigation.CauseAssessments.Where(c => c.Confidence > 0 || c.SupportingEvidence.Count > 0).Take(8))
        {
            builder.AppendLine($"- {FormatCauseHeader(assessment)}");
            // DefaultIfEmpty puts a single placeholder into an empty sequence, so empty evidence
            // lists print "None" or "None captured." rather than nothing.
            builder.AppendLine($"  Supporting: {string.Join("; ", assessment.SupportingEvidence.DefaultIfEmpty("None"))}");
            builder.AppendLine($"  Against: {string.Join("; ", assessment.EvidenceAgainst.DefaultIfEmpty("None captured."))}");
            builder.AppendLine($"  Conclusion: {assessment.Conclusion}");
        }
        // The fallback uses the same predicate as the loop above, so it prints only when the loop
        // wrote no cause.
        if (!crashInvestigation.CauseAssessments.Any(c => c.Confidence > 0 || c.SupportingEvidence.Count > 0))
        {
            builder.AppendLine("- No likely-cause checks exceeded the reporting threshold.");
        }
        builder.AppendLine();

        builder.AppendLine("Reliability Monitor / WER:");
        // Up to 12 reliability records are shown, and a record without a time prints "Unknown".
        foreach (var item in crashInvestigation.ReliabilityEvents.Take(12))
        {
            builder.AppendLine($"- {item.TimeCreated?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"} | {item.SourceName} | {item.ProductName} | {SafeTrim(item.Summary, 220)}");
        }
        if (crashInvestigation.ReliabilityEvents.Count == 0)
        {
            builder.AppendLine("- No relevant Reliability Monitor records found or available.");
        }
        builder.AppendLine();

        builder.AppendLine("Dump locations:");
        foreach (var dump in crashInvestigation.DumpFiles.Take(12))
        {
            // Up to 12 dumps are shown, with the size printed as a raw byte count without unit
            // conversion.
            builder.AppendLine($"- {dump.DumpKind} | {dump.ModifiedAt?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"} | {dump.SizeBytes} bytes | {dump.Path} | {dump.CorrelationStatus}");
        }
        if (crashInvestigation.DumpFiles.Count == 0)
        {
            builder.AppendLine("- No dump files found in the checked locations.");
        }
        builder.AppendLine();

        builder.AppendLine("Recommended diagnostic steps:");
        // At most 10 steps are printed, and nothing marks an empty list.
        foreach (var step in crashInvestigation.RecommendedNextSteps.Take(10))
        {
            builder.AppendLine($"- {step}");
        }
        builder.AppendLine();
    }

    /// <summary>
    /// Writes the hardware section: BIOS, memory modules, per-component risk confidences with their
    /// evidence, and a power-delivery block whose shape depends on whether power evidence exists.
    /// </summary>
    private static void AppendHardwareDiagnostics(StringBuilder builder, HealthReport report)
    {
        var hardware = report.HardwareDiagnostics;
        builder.AppendLine("HARDWARE DIAGNOSTICS");
        builder.AppendLine("--------------------");
        builder.AppendLine($"BIOS: {hardware.BiosVersion} | Release: {hardware.BiosReleaseDate}");
        // The count covers every module, but the loop below lists only the first 8.
        builder.AppendLine($"Memory modules: {hardware.MemoryModules.Count}");
        foreach (var module in hardware.MemoryModules.Take(8))
        {
            builder.AppendLine($"- {module.BankLabel} | {module.Manufacturer} {module.PartNumber} | {module.CapacityGb:0.##} GB | Reported speed: {module.SpeedMhz} MT/s | Configured speed: {module.ConfiguredClockSpeedMhz} MT/s");
            // The note is printed once per module, and only when its part number is non-blank and
            // contains at least one digit.
            if (!string.IsNullOrWhiteSpace(module.PartNumber))
            {
                if (module.PartNumber.Any(char.IsDigit))
                {
                    builder.AppendLine("  Note: WMI memory speed can show configured/base values. XMP/EXPO profile support is unable to verify from standard Windows APIs.");
                }
            }
        }
        builder.AppendLine();
        builder.AppendLine($"RAM/XMP general hardware-risk confidence: {hardware.RamInstabilityConfidence}%");
        // Each component's confidence percentage is printed even when its evidence list is empty.
        // At most 6 evidence items are listed per component.
        foreach (var item in hardware.RamEvidence.Take(6))
        {
            builder.AppendLine($"- {item}");
        }
        builder.AppendLine($"CPU general hardware-risk confidence: {hardware.CpuInstabilityConfidence}%");
        foreach (var item in hardware.CpuEvidence.Take(6))
        {
            builder.AppendLine($"- {item}");
        }
        builder.AppendLine($"GPU general hardware-risk confidence: {hardware.GpuInstabilityConfidence}%");
        foreach (var item in hardware.GpuEvidence.Take(6))
        {
            builder.AppendLine($"- {item}");
        }
        builder.AppendLine($"Storage general hardware-risk confidence: {hardware.StorageInstabilityConfidence}%");
        foreach (var item in hardware.StorageEvidence.Take(6))
        {
            builder.AppendLine($"- {item}");
        }
        // With no power evidence, PowerDeliveryConfidence is not printed, and a fixed "unable to
        // evaluate" block is written instead.
        if (hardware.PowerEvidence.Count == 0)
        {
            builder.AppendLine("PSU / power delivery");
            builder.AppendLine("Supporting evidence: None");
            builder.AppendLine("Status: Unable to evaluate with current telemetry");
            builder.AppendLine("Additional evidence required: voltage/load correlation");
        }
        else
        {
            builder.AppendLine($"PSU/power-delivery confidence: {hardware.PowerDeliveryConfidence}%");
            foreach (var item in hardware.PowerEvidence.Take(6))
            {
                builder.AppendLine($"- {item}");
            }
        }
        // Evidence against the power supply is printed after either branch, so it can appear under
        // the "unable to evaluate" block.
        foreach (var item in hardware.EvidenceAgainstPower.Take(6))
        {
            builder.AppendLine($"- Evidence against PSU: {item}");
        }
        builder.AppendLine();
    }

    /// <summary>
    /// Lists every integrity check with its execution flag, then every note, with no caps and no
    /// fallback line when either list is empty.
    /// </summary>
    private static void AppendWindowsIntegrity(StringBuilder builder, HealthReport report)
    {
        builder.AppendLine("WINDOWS INTEGRITY");
        builder.AppendLine("-----------------");
        foreach (var check in report.WindowsIntegrity.Checks)
        {
            builder.AppendLine($"- {check.Command} | Executed: {check.WasExecuted} | {check.Summary}");
        }
        foreach (var note in report.WindowsIntegrity.Notes)
        {
            builder.AppendLine($"Note: {note}");
        }
        builder.AppendLine();
    }
}
