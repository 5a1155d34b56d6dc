/*
 * Turns the findings of one analysis into six category scores and a weighted overall score. Each
 * category starts at 100 and loses points through deductions that are capped separately. Calculate
 * is the only public entry, and the private predicates decide which events, processes, files and
 * persistence entries count, including filtering out the product's own crashes and self-test
 * simulation traces. Each category is clamped to 0..100 before weighting. A separate self-test
 * score and explanatory notes are returned alongside the scores.
 */
using AlleVex.Core.Models;

namespace AlleVex.Core.Services;

/// <summary>
/// Calculates separate category scores instead of one opaque number.
/// Every deduction is capped so a single repeated finding cannot destroy the overall score.
/// </summary>
public sealed class DiagnosticScoreEngine
{
    public DiagnosticScoresSnapshot Calculate(
        IReadOnlyList<HealthIssue> issues,
        IReadOnlyList<EventLogSnapshot> stabilityEvents,
        IReadOnlyList<PhysicalDiskSnapshot> physicalDisks,
        IReadOnlyList<DriverIssueSnapshot> driverIssues,
        IReadOnlyList<FileThreatSnapshot> fileThreats,
        IReadOnlyList<MalwareArtifactSnapshot> artifacts,
        IReadOnlyList<DeepPersistenceSnapshot> persistence,
        IReadOnlyList<ProcessSnapshot> processes,
        SecurityStatusSnapshot security,
        CrashInvestigationSnapshot crash,
        WindowsIntegritySnapshot integrity)
    {
        var notes = new List<string>();
        int stability = 100, hardware = 100, storage = 100, drivers = 100, securityScore = 100, windowsIntegrity = 100;

        // Each crash cluster incident costs 12 stability points, capped at 22, so two clusters
        // already reach the cap (24 becomes 22).
        var crashIncidentClusters = crash.Incidents.Count(i => i.IncidentType is CrashIncidentType.CrashCluster or CrashIncidentType.GameCrashCluster);
        // Fault events 1000 and 1026 from other software are grouped case-insensitively by
        // affected app, or by provider name when the app name is blank. Only apps with two or more
        // faults form a group. Example: three faults from one app and one from another give 1
        // group, costing 2 points.
        var applicationFaultGroups = stabilityEvents
            .Where(e => e.EventId is 1000 or 1026)
            .Where(e => !IsInternalProductCrash(e))
            .Select(e => string.IsNullOrWhiteSpace(e.AffectedAppName) ? e.ProviderName : e.AffectedAppName)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .Count(g => g.Count() >= 2);

        stability -= Math.Min(22, crashIncidentClusters * 12);
        stability -= Math.Min(12, applicationFaultGroups * 2);

        if (crash.PrimaryIncident is { IncidentType: not CrashIncidentType.None } primary &&
            DateTime.Now - primary.TimeCreated <= TimeSpan.FromDays(14))
        {
            // Only a typed primary incident from the last 14 days counts. Each full 5 points of
            // confidence above 50 costs one point, capped at 10. Example: confidence 78 gives 28 /
            // 5 = 5 points with integer division, and 50 or less gives 0.
            stability -= Math.Min(10, Math.Max(0, primary.Confidence - 50) / 5);
        }

        // Takes the highest confidence among cause assessments whose text contains RAM, GPU or
        // PSU, matched as case-insensitive substrings. The nullable cast makes Max return null
        // when nothing matches, so the result falls back to 0 instead of throwing.
        var topHardwareConfidence = crash.CauseAssessments
            .Where(a => a.Cause.Contains("RAM", StringComparison.OrdinalIgnoreCase) ||
                        a.Cause.Contains("GPU", StringComparison.OrdinalIgnoreCase) ||
                        a.Cause.Contains("PSU", StringComparison.OrdinalIgnoreCase))
            .Max(a => (int?)a.Confidence) ?? 0;

        // Confidence 90 or more hits the cap of 18. Driver issues also cost hardware 2 each, up to
        // 12, so they count here and again in the drivers score.
        hardware -= Math.Min(18, topHardwareConfidence / 5);
        hardware -= Math.Min(12, driverIssues.Count * 2);

        // Each warning disk costs 15, capped at 35, so a third warning disk adds only 5 more.
        storage -= Math.Min(35, physicalDisks.Count(d => d.IsWarning) * 15);
        storage -= Math.Min(
            12,
            stabilityEvents.Count(IsRelevantStorageEvent) * 2);

        // Each driver issue costs 5, up to 30. Display-related events (provider containing
        // Display, or ID 4101) cost 4 each, up to 15, so four such events reach the cap.
        drivers -= Math.Min(30, driverIssues.Count * 5);
        drivers -= Math.Min(15, stabilityEvents.Count(e => e.ProviderName.Contains("Display", StringComparison.OrdinalIgnoreCase) || e.EventId == 4101) * 4);

        // Counts strong, current security signals. Each costs 7 points, capped at 24, so four or
        // more indicators have the same effect as four.
        var activeHighRiskIndicators = 0;

        // A file threat counts only when it is suspicious, rated High, not of Low confidence and
        // outside the known simulation paths.
        activeHighRiskIndicators += fileThreats.Count(f =>
            f.IsSuspicious &&
            f.RiskLevel.Equals("High", StringComparison.OrdinalIgnoreCase) &&
            !f.SuspicionConfidence.Equals("Low", StringComparison.OrdinalIgnoreCase) &&
            !IsKnownSimulationPath(f.FilePath));

        activeHighRiskIndicators += processes.Count(p =>
            p.IsSuspicious &&
            !IsKnownSimulation(p));

        // Historical command entries are left out here. They are counted separately below at 1
        // point each, capped at 4.
        activeHighRiskIndicators += persistence.Count(p =>
            p.IsSuspicious &&
            p.RiskLevel.Equals("High", StringComparison.OrdinalIgnoreCase) &&
            !IsHistoricalCommand(p));

        // Defender events are deduplicated by affected process plus the path text taken from the
        // message, so repeated reports of one detection count once. Events whose message has no
        // Path: label group by process alone.
        var defenderThreatResources = stabilityEvents
            .Where(IsDefenderThreatEvent)
            .GroupBy(e => new
            {
                Process = e.AffectedAppName,
                Resource = ExtractDefenderResource(e.Message)
            })
            .Count();

        activeHighRiskIndicators += defenderThreatResources;

        var historicalCommandFindings = persistence.Count(IsHistoricalCommand);

        // Only known AlleVex self-test traces are excluded;
        // actual malware must continue to reduce the score.
        var hasKnownSimulation =
            artifacts.Any(IsKnownSimulationArtifact) ||
            processes.Any(IsKnownSimulation) ||
            fileThreats.Any(f => IsKnownSimulationPath(f.FilePath));

        securityScore -= Math.Min(24, activeHighRiskIndicators * 7);
        securityScore -= Math.Min(4, historicalCommandFindings);

        // Each check compares against false, so a null state costs nothing and only an explicit
        // disabled state deducts. All seven deductions together remove 103 points, which Clamp
        // then floors at 0.
        if (security.RealTimeProtectionEnabled == false)
        {
            securityScore -= 20;
        }

        if (security.DefenderServiceEnabled == false)
        {
            securityScore -= 20;
        }

        if (security.AntivirusEnabled == false)
        {
            securityScore -= 20;
        }

        if (security.BehaviorMonitorEnabled == false)
        {
            securityScore -= 10;
        }

        if (security.FirewallDomainEnabled == false)
        {
            securityScore -= 8;
        }

        if (security.FirewallPrivateEnabled == false)
        {
            securityScore -= 10;
        }

        if (security.FirewallPublicEnabled == false)
        {
            securityScore -= 15;
        }

        // Any executed integrity check with a non-zero exit code costs a flat 20, however many
        // fail. Checks that never ran are ignored.
        if (integrity.Checks.Any(c => c.WasExecuted && c.ExitCode != 0)) windowsIntegrity -= 20;

        // Clamping happens before weighting, so the overall score sees each category within 0..100
        // even when its deductions exceed 100.
        stability = Clamp(stability);
        hardware = Clamp(hardware);
        storage = Clamp(storage);
        drivers = Clamp(drivers);
        securityScore = Clamp(securityScore);
        windowsIntegrity = Clamp(windowsIntegrity);

        // The weights sum to 1.00. Example: all categories at 100 except security at 60 gives 100
        // - 40 × 0.20 = 92. Math.Round uses banker's rounding by default, so an exact .5 goes to
        // the even integer.
        var overall = Clamp((int)Math.Round(
            stability * 0.24 +
            hardware * 0.18 +
            securityScore * 0.20 +
            storage * 0.14 +
            drivers * 0.14 +
            windowsIntegrity * 0.10));

        // The self-test score is 100 when any simulation trace is seen and 0 otherwise. It does
        // not enter the overall weighting.
        var selfDetection = hasKnownSimulation ? 100 : 0;

        notes.Add($"Stability score deductions: incident clusters={crashIncidentClusters}, distinct non-Garreto application crash groups={applicationFaultGroups}.");
        notes.Add(
            $"Security score inputs: active strong indicators={activeHighRiskIndicators}, Defender threat events={defenderThreatResources}, historical command groups={historicalCommandFindings} with small capped impact, " +
            $"real-time={security.RealTimeProtectionEnabled?.ToString() ?? "Unavailable"}, Defender service={security.DefenderServiceEnabled?.ToString() ?? "Unavailable"}, firewall D/P/P=" +
            $"{security.FirewallDomainEnabled?.ToString() ?? "Unavailable"}/{security.FirewallPrivateEnabled?.ToString() ?? "Unavailable"}/{security.FirewallPublicEnabled?.ToString() ?? "Unavailable"}.");
        notes.Add("Scores use capped category deductions so duplicate findings do not repeatedly destroy the total.");
        notes.Add("Known AlleVex self-test simulation has its own Self-test Detection Score and minimal impact on Overall Health.");
        notes.Add("Historical PowerShell command risk has limited Security impact unless correlated with an active process, persistence entry, Defender detection, or suspicious file.");

        return new DiagnosticScoresSnapshot
        {
            OverallHealth = overall,
            Stability = stability,
            Hardware = hardware,
            Security = securityScore,
            Storage = storage,
            Drivers = drivers,
            WindowsIntegrity = windowsIntegrity,
            SelfTestDetection = selfDetection,
            ScoreNotes = notes
        };
    }

    /// <summary>
    /// Providers are tested in the order Storport, Ntfs, Disk, and the first match decides. A
    /// provider name containing both Ntfs and Disk therefore follows the Ntfs rules. Within a
    /// provider, any warning, error or critical level counts, and so do the listed event IDs at any
    /// level.
    /// </summary>
    private static bool IsRelevantStorageEvent(EventLogSnapshot e)
    {
        var warningLevel =
            e.Level.Contains("Warning", StringComparison.OrdinalIgnoreCase) ||
            e.Level.Contains("Error", StringComparison.OrdinalIgnoreCase) ||
            e.Level.Contains("Critical", StringComparison.OrdinalIgnoreCase);

        if (e.ProviderName.Contains("Storport", StringComparison.OrdinalIgnoreCase))
        {
            return warningLevel ||
                   e.EventId is 129 or 153 or 524 or 549 or 5612;
        }

        if (e.ProviderName.Contains("Ntfs", StringComparison.OrdinalIgnoreCase))
        {
            // Ntfs event 98 is dropped when the message says healthy or any event data value is
            // exactly "0". This applies even when its level is warning or error.
            if (e.EventId == 98)
            {
                var healthyInformation =
                    e.Message.Contains("healthy", StringComparison.OrdinalIgnoreCase) ||
                    e.EventData.Values.Any(v => v == "0");

                if (healthyInformation)
                {
                    return false;
                }
            }

            return warningLevel ||
                   e.EventId is 55 or 130 or 137 or 140;
        }

        if (e.ProviderName.Contains("Disk", StringComparison.OrdinalIgnoreCase))
        {
            return warningLevel ||
                   e.EventId is 7 or 11 or 15 or 51 or 129 or 153 or 157;
        }

        return false;
    }

    /// <summary>
    /// A process is treated as simulation by its path, or by a suspicion reason containing
    /// threat-simulation.
    /// </summary>
    private static bool IsKnownSimulation(ProcessSnapshot p) =>
        IsKnownSimulationPath(p.FilePath) ||
        p.SuspicionReason.Contains("threat-simulation", StringComparison.OrdinalIgnoreCase);

    private static bool IsKnownSimulationArtifact(MalwareArtifactSnapshot artifact) =>
        IsKnownSimulationPath(artifact.FilePath) ||
        artifact.ArtifactType.Contains("Historical Simulator", StringComparison.OrdinalIgnoreCase) ||
        artifact.ArtifactType.Contains("Self-test", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches on type text or on a reason mentioning history. Any PowerShell or Command
    /// persistence entry is therefore treated as historical, whatever its risk level.
    /// </summary>
    private static bool IsHistoricalCommand(DeepPersistenceSnapshot finding) =>
        finding.Type.Contains("PowerShell", StringComparison.OrdinalIgnoreCase) ||
        finding.Type.Contains("Command", StringComparison.OrdinalIgnoreCase) ||
        finding.Reason.Contains("history", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are case-insensitive substring checks, so a marker appearing anywhere in the path,
    /// including a parent folder name, excludes the item.
    /// </summary>
    private static bool IsKnownSimulationPath(string path) =>
        path.Contains("AlleVex-SelfTest", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("AlleVex_SafeThreatSimulator", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("AlleVex_SafeMalwareSimulator", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("AlleVexThreatSimulator", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("AlleVexSafeSimulator", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("AlleVex-SelfTest", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("AlleVex_SafeThreatSimulator", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("AlleVex_SafeMalwareSimulator", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("AlleVexThreatSimulator", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("AlleVexSafeSimulator", StringComparison.OrdinalIgnoreCase);

    private static int Clamp(int value) => Math.Clamp(value, 0, 100);

    /// <summary>
    /// Requires both a Defender source (the operational log name or a Defender provider name) and
    /// one of event IDs 1116 through 1119.
    /// </summary>
    private static bool IsDefenderThreatEvent(EventLogSnapshot e)
    {
        var defenderLog =
            e.LogName.Equals(
                "Microsoft-Windows-Windows Defender/Operational",
                StringComparison.OrdinalIgnoreCase) ||
            e.ProviderName.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) ||
            e.ProviderName.Contains("Microsoft Defender", StringComparison.OrdinalIgnoreCase);

        return defenderLog && e.EventId is 1116 or 1117 or 1118 or 1119;
    }

    /// <summary>
    /// Returns the trimmed text after the first Path: label, up to Detection Origin: or the end of
    /// the message. It returns empty when the message is blank or has no Path: label. Example:
    /// "Path: C:\x.exe Detection Origin: Local" gives "C:\x.exe".
    /// </summary>
    private static string ExtractDefenderResource(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "";
        }

        var pathIndex = message.IndexOf("Path:", StringComparison.OrdinalIgnoreCase);

        if (pathIndex < 0)
        {
            return "";
        }

        pathIndex += "Path:".Length;

        var endIndex = message.IndexOf(
            "Detection Origin:",
            pathIndex,
            StringComparison.OrdinalIgnoreCase);

        return (endIndex < 0
            ? message[pathIndex..]
            : message[pathIndex..endIndex]).Trim();
    }

    /// <summary>
    /// Joins the app name, the message and all event data values, then looks for any product name
    /// as a case-insensitive substring. A hit anywhere in that text excludes the event from the
    /// application fault groups.
    /// </summary>
    private static bool IsInternalProductCrash(EventLogSnapshot item)
    {
        var text = item.AffectedAppName + " " +
                   item.Message + " " +
                   string.Join(" ", item.EventData.Values);

        string[] productNames =
        {
            "AlleVex",
            "AlleVex",
            "AlleVex.App",
            "AlleVex.MonitorService",
            "AlleVex.SessionAgent",
            "AlleVex",
            "ValidationWorker"
        };

        return productNames.Any(name => text.Contains(name, StringComparison.OrdinalIgnoreCase));
    }
}
