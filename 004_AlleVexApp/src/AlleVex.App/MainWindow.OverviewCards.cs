/*
 * Fills the main window's overview cards from a HealthReport and turns diagnostic and crash
 * snapshots into flat row lists for display. UpdateMetricCards reduces the report's collections to
 * counts and writes them into metric text blocks. UpdateSecurityCards writes each protection state
 * through SetSecurityState and builds a multi-line detail text with FormatSecurityValue and
 * FormatSecurityDate. The Build*Rows methods are static projections with no shared state: they
 * format times as strings, and the crash ones shorten text through SafeTrim.
 */
using AlleVex.Core.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlleVex.App;

public partial class MainWindow
{
    /// <summary>
    /// Each card shows a count derived from the report, and nothing is cached between calls, so
    /// calling this again with a new report fully replaces the shown values.
    /// </summary>
    private void UpdateMetricCards(HealthReport report)
    {
        var criticalCount = report.Issues.Count(i => i.Severity == HealthSeverity.Critical);
        var warningCount = report.Issues.Count(i => i.Severity == HealthSeverity.Warning);
        // Suspicious entries are grouped on their identifying fields before counting, so repeats
        // collapse: two startup entries with the same Name, Command and Source count as one, not
        // two.
        var startup = report.StartupEntries.Where(s => s.IsSuspicious).GroupBy(s => new { s.Name, s.Command, s.Source }).Count();
        var services = report.Services.Where(s => s.IsSuspicious).GroupBy(s => new { s.Name, s.FilePath, s.SuspicionReason }).Count();
        var tasks = report.ScheduledTasks.Where(t => t.IsSuspicious).GroupBy(t => new { t.TaskName, t.TaskPath, t.Command, t.Arguments }).Count();
        var network = report.NetworkConnections.Where(n => n.IsSuspicious).GroupBy(n => new { n.ProcessName, n.RemoteAddress, n.RemotePort, n.SuspicionReason }).Count();
        var hosts = report.HostsEntries.Where(h => h.IsSuspicious).GroupBy(h => new { h.HostName, h.IpAddress, h.SuspicionReason }).Count();
        // An alert counts if it is still active or was last seen within the past 24 hours of local
        // time. An inactive alert last seen 30 hours ago is left out.
        var securityAlerts = report.SecurityWatchAlerts.Count(a => a.IsActive || (DateTime.Now - a.LastSeen) <= TimeSpan.FromHours(24));
        // Only the listed event ID and provider pairs count, and the provider match is a
        // case-insensitive substring test.
        var shutdownEvents = report.StabilityEvents.Count(e =>
            (e.EventId == 41 && e.ProviderName.Contains("Kernel-Power", StringComparison.OrdinalIgnoreCase)) ||
            (e.EventId == 6008 && e.ProviderName.Contains("EventLog", StringComparison.OrdinalIgnoreCase)));
        // Events for which IsAlleVexEvent returns true are excluded here and in the .NET count
        // below. Either the event ID or the provider text is enough to match.
        var appCrashes = report.StabilityEvents.Count(e =>
            !IsAlleVexEvent(e) &&
            (e.EventId == 1000 || e.ProviderName.Contains("Application Error", StringComparison.OrdinalIgnoreCase)));
        var dotnetCrashes = report.StabilityEvents.Count(e =>
            !IsAlleVexEvent(e) &&
            (e.EventId == 1026 || e.ProviderName.Contains(".NET Runtime", StringComparison.OrdinalIgnoreCase)));
        // Only dumps that carry a non-blank bug check code are counted.
        var bsods = report.BsodDumps.Count(b => !string.IsNullOrWhiteSpace(b.BugCheckCode));
        // A match on the provider text alone or on one of the listed IDs from any provider counts.
        // Each event is counted once even if it matches both.
        var wheaErrors = report.StabilityEvents.Count(e =>
            e.ProviderName.Contains("WHEA", StringComparison.OrdinalIgnoreCase) ||
            e.EventId is 18 or 19 or 47);
        IssuesMetricText.Text = $"{criticalCount}C / {warningCount}W";
        DrivesMetricText.Text = report.Disks.Count(d => d.IsReady).ToString();
        // File threats and processes are counted per item, without grouping. Items on simulation
        // paths are dropped, as are files of "Low" confidence and processes whose reason mentions
        // threat-simulation. The grouped counts and recent alerts are then added to the total.
        var detections = report.FileThreats.Where(f => f.IsSuspicious && !IsKnownSimulationPath(f.FilePath) && !f.SuspicionConfidence.Equals("Low", StringComparison.OrdinalIgnoreCase)).Count() + report.Processes.Count(p => p.IsSuspicious && !IsKnownSimulationPath(p.FilePath) && !p.SuspicionReason.Contains("threat-simulation", StringComparison.OrdinalIgnoreCase)) + startup + services + tasks + network + hosts + securityAlerts;
        SecurityMetricText.Text = detections.ToString();
        ShutdownMetricText.Text = shutdownEvents.ToString();
        // The crash card is the sum of application crashes, .NET crashes and dumps with a bug
        // check code.
        CrashMetricText.Text = $"{appCrashes + dotnetCrashes + bsods}";
        WheaMetricText.Text = wheaErrors.ToString();
    }

    private void UpdateSecurityCards(HealthReport report)
    {
        var security = report.SecurityStatus;
        // When a provider is not available, null is passed so the card reads "Unknown" instead of
        // a possibly stale ON or OFF.
        SetSecurityState(DefenderStatusText, security.IsDefenderAvailable ? security.DefenderProtectionEnabled : null);
        SetSecurityState(RealTimeStatusText, security.IsDefenderAvailable ? security.RealTimeProtectionEnabled : null);
        SetSecurityState(FirewallStatusText, security.IsFirewallAvailable ? security.FirewallEnabled : null);

        var signatureDate = security.AntivirusSignatureLastUpdated;
        // The signatures count as old only when strictly more than 7 days have passed. A value 8
        // days back gives "Old", while exactly 7.0 days still gives "Current".
        var signatureOld = signatureDate.HasValue && (DateTime.Now - signatureDate.Value).TotalDays > 7;
        SignatureStatusText.Text = !signatureDate.HasValue ? "Unknown" : signatureOld ? "Old" : "Current";
        // Uses the same three colours as SetSecurityState's Unknown, OFF and ON states, in that
        // order.
        SignatureStatusText.Foreground = !signatureDate.HasValue
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 204, 21))
            : signatureOld
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 222, 128));

        var detailLines = new List<string>
        {
            $"Fresh read: {security.CollectedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
            $"Defender service {FormatSecurityValue(security.DefenderServiceEnabled)}, antivirus {FormatSecurityValue(security.AntivirusEnabled)}, behavior {FormatSecurityValue(security.BehaviorMonitorEnabled)}",
            $"Firewall: Domain {FormatSecurityValue(security.FirewallDomainEnabled)}, Private {FormatSecurityValue(security.FirewallPrivateEnabled)}, Public {FormatSecurityValue(security.FirewallPublicEnabled)}",
            "Signatures: " + (security.AntivirusSignatureVersion ?? "Unknown") + " updated " + FormatSecurityDate(security.AntivirusSignatureLastUpdated)
        };
        // Provider error lines are appended only when non-blank, so the detail text has four lines
        // normally and up to six with both errors.
        if (!string.IsNullOrWhiteSpace(security.DefenderError))
        {
            detailLines.Add("Defender provider: " + security.DefenderError);
        }
        if (!string.IsNullOrWhiteSpace(security.FirewallError))
        {
            detailLines.Add("Firewall provider: " + security.FirewallError);
        }
        SecurityStatusDetailText.Text = string.Join(Environment.NewLine, detailLines);
    }

    /// <summary>
    /// Maps the three states to fixed labels and matching colours. Null means the value could not
    /// be read, not that protection is off.
    /// </summary>
    private static void SetSecurityState(System.Windows.Controls.TextBlock text, bool? state)
    {
        text.Text = state switch
        {
            true => "ON",
            false => "OFF",
            null => "Unknown"
        };
        text.Foreground = state switch
        {
            true => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 222, 128)),
            false => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113)),
            null => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 204, 21))
        };
    }

    /// <summary>
    /// Unlike the cards, null renders here as "Unavailable" within the detail lines.
    /// </summary>
    private static string FormatSecurityValue(bool? value)
    {
        return value switch
        {
            true => "ON",
            false => "OFF",
            null => "Unavailable"
        };
    }

    /// <summary>
    /// Formats the date without seconds. No time zone conversion is applied to the value here.
    /// </summary>
    private static string FormatSecurityDate(DateTime? value)
    {
        return value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm") : "Unknown";
    }


    private static List<InsightTimelineRow> BuildInsightTimelineRows(DiagnosticInsightsSnapshot insights)
    {
        return insights.Timeline.Select(item => new InsightTimelineRow
        {
            Time = item.Time,
            Severity = item.Severity,
            Category = item.Category,
            Source = item.Source,
            EventId = item.EventId,
            Message = item.Message,
            LikelyMeaning = item.LikelyMeaning
        }).ToList();
    }

    private static List<InsightSpikeRow> BuildInsightSpikeRows(DiagnosticInsightsSnapshot insights)
    {
        return insights.ResourceSpikes.Select(spike => new InsightSpikeRow
        {
            Time = spike.Time.ToString("yyyy-MM-dd HH:mm:ss"),
            Category = spike.Category,
            Value = spike.Value,
            ProcessName = spike.ProcessName,
            Severity = spike.Severity,
            Detail = spike.Detail
        }).ToList();
    }

    private static List<CrashCauseRow> BuildCrashCauseRows(CrashInvestigationSnapshot crash)
    {
        // A cause is kept if its confidence is above zero or it has at least one piece of
        // evidence. A cause at 0 with no evidence is dropped, and one at 40 shows as "40%".
        return crash.CauseAssessments
            .Where(cause => cause.Confidence > 0 || cause.SupportingEvidence.Count > 0)
            .Select(cause => new CrashCauseRow
            {
                Confidence = $"{cause.Confidence}%",
                Cause = cause.Cause,
                Conclusion = cause.Conclusion
            })
            .ToList();
    }

    private static List<CrashTimelineRow> BuildCrashTimelineRows(CrashInvestigationSnapshot crash)
    {
        var incident = crash.PrimaryIncident;
        // With no primary incident there is nothing to lay out, so an empty list is returned and
        // the grid simply shows no rows.
        if (incident is null)
        {
            return new List<CrashTimelineRow>();
        }

        // Entries are sorted by their DateTime before being turned into strings, which keeps the
        // order chronological.
        return incident.Timeline
            .OrderBy(t => t.TimeCreated)
            .Select(item => new CrashTimelineRow
            {
                Time = item.TimeCreated.ToString("yyyy-MM-dd HH:mm:ss"),
                Phase = item.Phase,
                Provider = SafeTrim(item.Provider, 70),
                EventId = item.EventId.ToString(),
                Summary = SafeTrim(item.Summary, 260)
            })
            .ToList();
    }

    private static List<CrashEvidenceRow> BuildCrashEvidenceRows(CrashInvestigationSnapshot crash)
    {
        var rows = new List<CrashEvidenceRow>();
        // At most 12 dump files and 12 reliability events are taken, so the list holds up to 24
        // rows.
        rows.AddRange(crash.DumpFiles.Take(12).Select(file => new CrashEvidenceRow
        {
            Time = file.ModifiedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "unknown",
            Source = file.DumpKind == "Minidump" ? "minidump" : "dump",
            Evidence = SafeTrim($"{System.IO.Path.GetFileName(file.Path)} | {file.CorrelationStatus}", 160)
        }));
        rows.AddRange(crash.ReliabilityEvents.Take(12).Select(record => new CrashEvidenceRow
        {
            Time = record.TimeCreated?.ToString("yyyy-MM-dd HH:mm:ss") ?? "unknown",
            Source = record.SourceName,
            Evidence = SafeTrim(string.IsNullOrWhiteSpace(record.ProductName) ? record.Summary : record.ProductName, 180)
        }));
        // Sorting is on the time string. The fixed yyyy-MM-dd HH:mm:ss form sorts newest first,
        // and "unknown" sorts above every dated row because letters compare after digits.
        return rows.OrderByDescending(row => row.Time).ToList();
    }

}
