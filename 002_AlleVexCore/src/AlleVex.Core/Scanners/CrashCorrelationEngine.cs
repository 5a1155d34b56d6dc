/*
 * Turns Windows crash evidence into time-grouped incidents and ranked cause assessments. Analyze
 * merges the caller's stability events with relevant events read directly from the last seven days
 * of several logs. It moves EventLog 6008 records to their parsed shutdown time and removes
 * duplicates. Anchor events are clustered by time, and each cluster becomes an incident with a
 * timeline, weighted evidence, a type and a confidence. The newest incident feeds the top-level
 * facts, and together with WMI reliability records and dump files on disk it drives the cause
 * scores and recommendations. All state is local to one Analyze call except the read-only event-id
 * sets.
 */
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

public sealed class CrashCorrelationEngine
{
    /// <summary>
    /// Event ids that make a Disk, NTFS or Storport event relevant even at informational level;
    /// IsRelevantStorageFailureEvent also accepts any warning, error or critical event from these
    /// providers.
    /// </summary>
    private static readonly HashSet<int> StorageDiskEventIds = new() { 7, 11, 15, 51, 129, 153, 157 };
    private static readonly HashSet<int> StorageNtfsEventIds = new() { 55, 98, 130, 137, 140 };
    private static readonly HashSet<int> StorageStorportEventIds = new() { 129, 153, 5612 };

    /// <summary>
    /// Mutable accumulator for BuildIncidentClusters. IncidentTime tracks the earliest anchor time
    /// and RecordTime the latest anchor TimeCreated. Both come from TimeCreated, which for 6008
    /// events is already the normalized shutdown time.
    /// </summary>
    private sealed class IncidentCluster
    {
        public DateTime IncidentTime { get; set; }
        public DateTime RecordTime { get; set; }
        public List<EventLogSnapshot> Anchors { get; set; } = [];
    }

    /// <summary>
    /// Runs the whole synchronous pipeline on a thread-pool thread; any exception from Analyze
    /// surfaces through the returned task, and there is no cancellation.
    /// </summary>
    public Task<CrashInvestigationSnapshot> AnalyzeAsync(
        IReadOnlyList<EventLogSnapshot> stabilityEvents,
        IReadOnlyList<BsodDumpSnapshot> bsodDumps,
        IReadOnlyList<TemperatureSnapshot> temperatures,
        IReadOnlyList<DriverIssueSnapshot> driverIssues,
        IReadOnlyList<PhysicalDiskSnapshot> physicalDisks)
    {
        return Task.Run(() => Analyze(stabilityEvents, bsodDumps, temperatures, driverIssues, physicalDisks));
    }

    private static CrashInvestigationSnapshot Analyze(
        IReadOnlyList<EventLogSnapshot> stabilityEvents,
        IReadOnlyList<BsodDumpSnapshot> bsodDumps,
        IReadOnlyList<TemperatureSnapshot> temperatures,
        IReadOnlyList<DriverIssueSnapshot> driverIssues,
        IReadOnlyList<PhysicalDiskSnapshot> physicalDisks)
    {
        // The order of the chain matters: NormalizeEvent runs before GroupBy, so a 6008 event's
        // identity uses its shifted time. Because caller events are concatenated first, g.First()
        // keeps the caller's copy when the same event was also read here.
        var focusedEvents = ReadFocusedEvents();
        var allEvents = stabilityEvents
            .Concat(focusedEvents)
            .Where(IsCrashCorrelationRelevant)
            .Select(NormalizeEvent)
            .GroupBy(GetEventIdentity)
            .Select(g => g.First())
            .OrderByDescending(e => e.TimeCreated)
            .ToList();

        var reliability = ReadReliabilityEvents();
        var dumps = FindDumpFiles();

        // Anchors are sorted newest first; BuildIncidentClusters is a greedy single pass, so this
        // order decides which cluster an anchor joins.
        var anchors = allEvents
            .Where(IsIncidentAnchor)
            .OrderByDescending(GetIncidentTime)
            .ToList();

        // Fallback only when no event qualifies as an anchor. Each timed dump becomes a synthetic
        // anchor in bsodDumps order, without re-sorting. These synthetic anchors are not added to
        // allEvents, so they reach an incident only through cluster.Anchors. Because their
        // provider is not BugCheck, BSOD classification comes from the dump time falling within 15
        // minutes.
        if (anchors.Count == 0 && bsodDumps.Count > 0)
        {
            foreach (var dump in bsodDumps.Where(d => d.TimeCreated.HasValue))
            {
                anchors.Add(new EventLogSnapshot
                {
                    TimeCreated = dump.TimeCreated!.Value,
                    ProviderName = "Dump file",
                    EventId = 1001,
                    LogName = "Dump",
                    Level = "Information",
                    Message = $"Crash dump exists: {dump.DumpPath}",
                    IsStabilityRisk = true,
                    RiskReason = "Dump file available"
                });
            }
        }

        // Incidents are ordered newest first, so FirstOrDefault below picks the most recent one as
        // primary. With no anchors the list is empty and primary is null.
        var incidents = BuildIncidentClusters(anchors)
            .Select(cluster => BuildIncident(cluster, allEvents, bsodDumps, temperatures, physicalDisks))
            .OrderByDescending(i => i.TimeCreated)
            .ToList();

        // Assessments read the primary incident's time to find nearby events, so they must run
        // after incidents are built and sorted.
        var assessments = BuildCauseAssessments(incidents, allEvents, reliability, bsodDumps, temperatures, driverIssues, physicalDisks, dumps);
        var primary = incidents.FirstOrDefault();

        var observed = new List<string>();
        var correlated = new List<string>();
        var inferred = new List<string>();

        // Only the primary incident's evidence becomes the top-level fact lists; Distinct in the
        // result removes repeated detail strings.
        if (primary is not null)
        {
            observed.AddRange(primary.Observed.Select(e => e.Detail));
            correlated.AddRange(primary.Correlated.Select(e => e.Detail));
            inferred.AddRange(primary.Inferred.Select(e => e.Detail));
        }

        var recommendations = BuildRecommendations(assessments, incidents);
        var unableToVerify = new List<string>();

        // An empty list here covers both a failed WMI query (swallowed in ReadReliabilityEvents)
        // and a query that matched nothing relevant.
        if (reliability.Count == 0)
            unableToVerify.Add("Reliability Monitor data was unavailable or empty. AlleVex attempted Win32_ReliabilityRecords through WMI.");

        if (dumps.Count == 0)
            unableToVerify.Add("No dump files were found in MEMORY.DMP, Minidump, LiveKernelReports, or WER locations.");

        return new CrashInvestigationSnapshot
        {
            PrimaryIncident = primary,
            Incidents = incidents,
            CauseAssessments = assessments,
            ReliabilityEvents = reliability,
            DumpFiles = dumps,
            ObservedFacts = observed.Distinct().ToList(),
            CorrelatedFacts = correlated.Distinct().ToList(),
            InferredConclusions = inferred.Distinct().ToList(),
            RecommendedNextSteps = recommendations,
            UnableToVerify = unableToVerify
        };
    }

    /// <summary>
    /// Returns the event unchanged unless it is a 6008 whose message yields a shutdown time.
    /// Otherwise it returns a copy with that time as TimeCreated and the original record time
    /// appended to the message. Example: a record logged at 08:05:12 whose text names 23:41:00 the
    /// night before moves to 23:41:00, so it clusters with events from before the reset.
    /// </summary>
    private static EventLogSnapshot NormalizeEvent(EventLogSnapshot e)
    {
        if (!IsEventLog6008(e))
            return e;

        var actualTime = TryParseEvent6008ActualShutdownTime(e.Message, e.TimeCreated);
        if (!actualTime.HasValue)
            return e;

        return new EventLogSnapshot
        {
            TimeCreated = actualTime.Value,
            LogName = e.LogName,
            EventId = e.EventId,
            ProviderName = e.ProviderName,
            Level = e.Level,
            Message = $"{e.Message} [AlleVex: Event record time was {e.TimeCreated:yyyy-MM-dd HH:mm:ss}; actual previous shutdown time parsed as {actualTime.Value:yyyy-MM-dd HH:mm:ss}.]",
            AffectedAppName = e.AffectedAppName,
            IsStabilityRisk = e.IsStabilityRisk,
            RiskReason = e.RiskReason
        };
    }

    /// <summary>
    /// Truncates the time to whole seconds, so copies that differ only in sub-second precision
    /// collapse. The message hash keeps distinct texts apart when log, provider, id and second
    /// match.
    /// </summary>
    private static string GetEventIdentity(EventLogSnapshot e)
    {
        var second = new DateTime(e.TimeCreated.Year, e.TimeCreated.Month, e.TimeCreated.Day, e.TimeCreated.Hour, e.TimeCreated.Minute, e.TimeCreated.Second);
        return $"{e.LogName}|{e.ProviderName}|{e.EventId}|{second:O}|{StableMessageHash(e.Message)}";
    }

    /// <summary>
    /// Tries three patterns in order: a year-first date followed by a time, then a time followed by
    /// a date, then a bare time anchored to the record date. Returns null when the message is blank
    /// or nothing usable parses.
    /// </summary>
    private static DateTime? TryParseEvent6008ActualShutdownTime(string message, DateTime recordTime)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        // Replaces left-to-right and right-to-left marks, directional embedding controls and
        // non-breaking spaces with plain spaces. Localized messages can place these around dates,
        // and they would otherwise stop the digit patterns and DateTime parsing from matching.
        var normalized = message
            .Replace('\u200E', ' ')
            .Replace('\u200F', ' ')
            .Replace('\u202A', ' ')
            .Replace('\u202C', ' ')
            .Replace('\u00A0', ' ');

        // Matches a date starting with 20 and a four-digit year, with any separator of -, / or .,
        // followed by a time within 80 characters. Both are joined and parsed with the current
        // culture.
        var isoDateTime = Regex.Match(normalized, @"(?<date>20\d{2}[-/\.]\d{1,2}[-/\.]\d{1,2}).{0,80}?(?<time>\d{1,2}:\d{2}:\d{2})");
        if (isoDateTime.Success && DateTime.TryParse($"{isoDateTime.Groups["date"].Value} {isoDateTime.Groups["time"].Value}", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var isoParsed))
            return isoParsed;

        // Handles messages where the time comes first, with an optional AM/PM, and a date in
        // either day/month/year or year-first form within 100 characters.
        var dateAfterTime = Regex.Match(normalized, @"(?<time>\d{1,2}:\d{2}:\d{2})(?:\s*(?<ampm>AM|PM))?.{0,100}?(?<date>\d{1,2}[/\-\.]\d{1,2}[/\-\.]20\d{2}|20\d{2}[/\-\.]\d{1,2}[/\-\.]\d{1,2})", RegexOptions.IgnoreCase);
        if (dateAfterTime.Success)
        {
            var candidate = $"{dateAfterTime.Groups["date"].Value} {dateAfterTime.Groups["time"].Value} {dateAfterTime.Groups["ampm"].Value}".Trim();
            // Tries the current culture, then en-US, then sv-SE; an ambiguous day/month order is
            // settled by whichever culture parses first.
            if (DateTime.TryParse(candidate, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var parsed) ||
                DateTime.TryParse(candidate, System.Globalization.CultureInfo.GetCultureInfo("en-US"), System.Globalization.DateTimeStyles.AllowWhiteSpaces, out parsed) ||
                DateTime.TryParse(candidate, System.Globalization.CultureInfo.GetCultureInfo("sv-SE"), System.Globalization.DateTimeStyles.AllowWhiteSpaces, out parsed))
                return parsed;
        }

        // Last resort: a bare time is placed on the record's date. If that lands more than 5
        // minutes after the record, it is moved back one day.
        var timeOnly = Regex.Match(normalized, @"(?<time>\d{1,2}:\d{2}:\d{2})");
        if (timeOnly.Success && TimeSpan.TryParse(timeOnly.Groups["time"].Value, out var ts))
        {
            var candidate = recordTime.Date + ts;
            if (candidate > recordTime.AddMinutes(5))
                candidate = candidate.AddDays(-1);

            // A time within 10 minutes of the record is rejected, so the event keeps its record
            // time. Example: record 08:05, text 23:40 → 23:40 the previous day, 505 minutes apart,
            // returned; text 08:02 → 3 minutes apart, null.
            if (Math.Abs((recordTime - candidate).TotalMinutes) > 10)
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Each anchor joins the first existing cluster that matches, otherwise it starts a new one.
    /// Since IncidentTime moves earlier as anchors join, a cluster can chain. Example, newest
    /// first: 10:20 starts a cluster; 10:14 is 6 minutes away, joins, and IncidentTime becomes
    /// 10:14; 10:02 is 12 minutes from 10:14, so it starts a second cluster unless the power-loss
    /// rule applies.
    /// </summary>
    private static List<IncidentCluster> BuildIncidentClusters(IReadOnlyList<EventLogSnapshot> anchors)
    {
        var clusters = new List<IncidentCluster>();

        foreach (var anchor in anchors)
        {
            var incidentTime = GetIncidentTime(anchor);

            // Two ways to match: incident times within 10 minutes, or both the anchor and the
            // cluster contain a Kernel-Power 41/6008 anchor and the cluster's latest record time
            // is within 5 minutes of this anchor's time.
            var cluster = clusters.FirstOrDefault(c =>
                Math.Abs((c.IncidentTime - incidentTime).TotalMinutes) <= 10.0 ||
                (IsPowerLossAnchor(anchor) && c.Anchors.Any(IsPowerLossAnchor) && Math.Abs((c.RecordTime - anchor.TimeCreated).TotalMinutes) <= 5.0));

            if (cluster is null)
            {
                clusters.Add(new IncidentCluster
                {
                    IncidentTime = incidentTime,
                    RecordTime = anchor.TimeCreated,
                    Anchors = [anchor]
                });
            }
            else
            {
                cluster.Anchors.Add(anchor);
                if (incidentTime < cluster.IncidentTime) cluster.IncidentTime = incidentTime;
                if (anchor.TimeCreated > cluster.RecordTime) cluster.RecordTime = anchor.TimeCreated;
            }
        }

        // Re-sorted newest first by earliest anchor time, since joins can move a cluster's
        // IncidentTime.
        return clusters
            .OrderByDescending(c => c.IncidentTime)
            .ToList();
    }

    /// <summary>
    /// Anchors are a strict subset of relevant events. Application, .NET, storage and boot-only
    /// events count only as context around an anchor. The LiveKernel check looks at message text
    /// regardless of provider or id.
    /// </summary>
    private static bool IsIncidentAnchor(EventLogSnapshot e)
    {
        return
            IsKernelPower41(e) ||
            IsEventLog6008(e) ||
            IsBugCheck1001(e) ||
            IsWheaEvent(e) ||
            IsDisplayResetEvent(e) ||
            IsReliabilityLiveKernelText(e.Message);
    }

    /// <summary>
    /// WindowsUpdateClient events are dropped before any other test, even when their text would
    /// match a crash predicate, so the WindowsUpdateClient log read in ReadFocusedEvents
    /// contributes nothing.
    /// </summary>
    private static bool IsCrashCorrelationRelevant(EventLogSnapshot e)
    {
        if (e.ProviderName.Contains("WindowsUpdateClient", StringComparison.OrdinalIgnoreCase))
            return false;

        return
            IsKernelPower41(e) ||
            IsEventLog6008(e) ||
            IsBugCheck1001(e) ||
            IsWheaEvent(e) ||
            IsDisplayRelatedEvent(e) ||
            IsRelevantStorageFailureEvent(e) ||
            IsApplicationCrashEvent(e) ||
            IsDotNetCrashEvent(e) ||
            IsBootOrRecoveryEvent(e);
    }

    /// <summary>
    /// All provider tests below are case-insensitive substring matches, so any provider whose name
    /// contains the fragment qualifies.
    /// </summary>
    private static bool IsKernelPower41(EventLogSnapshot e)
        => e.EventId == 41 && e.ProviderName.Contains("Kernel-Power", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any 6008 in the System log counts, whatever its provider name.
    /// </summary>
    private static bool IsEventLog6008(EventLogSnapshot e)
        => e.EventId == 6008 && (e.ProviderName.Contains("EventLog", StringComparison.OrdinalIgnoreCase) || e.LogName.Equals("System", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A 1001 counts as a bug check if either the provider or the message text mentions it; other
    /// 1001 events, such as application error reports, do not.
    /// </summary>
    private static bool IsBugCheck1001(EventLogSnapshot e)
        => e.EventId == 1001 && (e.ProviderName.Contains("BugCheck", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("bugcheck", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every event from a WHEA provider counts, whatever its id or level.
    /// </summary>
    private static bool IsWheaEvent(EventLogSnapshot e)
        => e.ProviderName.Contains("WHEA", StringComparison.OrdinalIgnoreCase);

    private static bool IsDisplayResetEvent(EventLogSnapshot e)
        => e.EventId == 4101 && e.ProviderName.Contains("Display", StringComparison.OrdinalIgnoreCase);

    private static bool IsApplicationCrashEvent(EventLogSnapshot e)
        => e.EventId == 1000 && e.ProviderName.Contains("Application Error", StringComparison.OrdinalIgnoreCase);

    private static bool IsDotNetCrashEvent(EventLogSnapshot e)
        => e.EventId == 1026 && e.ProviderName.Contains(".NET Runtime", StringComparison.OrdinalIgnoreCase);

    private static bool IsPowerLossAnchor(EventLogSnapshot e)
        => IsKernelPower41(e) || IsEventLog6008(e);

    /// <summary>
    /// The incident time is the anchor's TimeCreated, which for a 6008 is already the parsed
    /// shutdown time set by NormalizeEvent.
    /// </summary>
    private static DateTime GetIncidentTime(EventLogSnapshot anchor)
    {
        return anchor.TimeCreated;
    }

    /// <summary>
    /// Collects events from 10 minutes before to 5 minutes after the incident time, plus
    /// boot/recovery events from 2 minutes before to 8 minutes after the latest anchor record.
    /// Example: incident 10:00, record 10:03 → any event 09:50–10:05, plus boot events 10:01–10:11.
    /// </summary>
    private static CrashIncidentSnapshot BuildIncident(
        IncidentCluster cluster,
        IReadOnlyList<EventLogSnapshot> allEvents,
        IReadOnlyList<BsodDumpSnapshot> bsodDumps,
        IReadOnlyList<TemperatureSnapshot> temperatures,
        IReadOnlyList<PhysicalDiskSnapshot> physicalDisks)
    {
        var incidentTime = cluster.IncidentTime;
        var bootRecordTime = cluster.RecordTime;
        var incidentWindowFrom = incidentTime.AddMinutes(-10);
        var incidentWindowTo = incidentTime.AddMinutes(5);
        var bootWindowFrom = bootRecordTime.AddMinutes(-2);
        var bootWindowTo = bootRecordTime.AddMinutes(8);

        var related = allEvents
            .Where(e =>
                (e.TimeCreated >= incidentWindowFrom && e.TimeCreated <= incidentWindowTo) ||
                (e.TimeCreated >= bootWindowFrom && e.TimeCreated <= bootWindowTo && IsBootOrRecoveryEvent(e)))
            .GroupBy(GetEventIdentity)
            .Select(g => g.First())
            .OrderBy(e => e.TimeCreated)
            .ToList();

        // Timeline entries are Observed when their identity matches one of the cluster's anchors;
        // all other related events are Context.
        var timeline = related.Select(e => new CrashTimelineEvent
        {
            TimeCreated = e.TimeCreated,
            Phase = ClassifyPhase(e.TimeCreated, incidentTime, bootRecordTime),
            Source = e.LogName,
            EventId = e.EventId,
            Provider = e.ProviderName,
            Summary = SummarizeEvent(e),
            EvidenceKind = cluster.Anchors.Any(a => GetEventIdentity(a) == GetEventIdentity(e))
                ? EvidenceKind.Observed
                : EvidenceKind.Context
        }).ToList();

        // Prefers a 6008, then a Kernel-Power 41. Ordering by bool descending puts true first, and
        // the stable sort keeps the cluster's insertion order, newest anchor first, among ties.
        var primaryAnchor = cluster.Anchors
            .OrderByDescending(IsEventLog6008)
            .ThenByDescending(IsKernelPower41)
            .First();

        var observed = new List<EvidenceRecord>
        {
            new()
            {
                Kind = EvidenceKind.Observed,
                Source = primaryAnchor.ProviderName,
                Title = $"{primaryAnchor.ProviderName} Event {primaryAnchor.EventId}",
                Detail = IsEventLog6008(primaryAnchor)
                    ? $"EventLog 6008 indicates the previous shutdown happened at {incidentTime:yyyy-MM-dd HH:mm:ss}. The event record itself was logged later during boot/recovery."
                    : SummarizeEvent(primaryAnchor),
                TimeCreated = incidentTime,
                Weight = 30
            }
        };

        var correlated = new List<EvidenceRecord>();
        var inferred = new List<EvidenceRecord>();

        // More than one anchor means several shutdown/recovery records were merged into this
        // incident.
        if (cluster.Anchors.Count > 1)
        {
            correlated.Add(new EvidenceRecord
            {
                Kind = EvidenceKind.Correlated,
                Source = "Incident clustering",
                Title = "Related shutdown/recovery events grouped",
                Detail = $"{cluster.Anchors.Count} shutdown/recovery anchor event(s) were grouped into one incident cluster instead of separate crashes.",
                TimeCreated = incidentTime,
                Weight = 20
            });
        }

        if (related.Any(IsDisplayRelatedEvent))
        {
            correlated.Add(new EvidenceRecord
            {
                Kind = EvidenceKind.Correlated,
                Source = "Event Log",
                Title = "Display driver/device evidence",
                Detail = "A display/GPU-related driver or device event occurred near the incident or boot/recovery window.",
                TimeCreated = incidentTime,
                Weight = 12
            });
        }

        if (related.Any(IsWheaEvent))
        {
            correlated.Add(new EvidenceRecord
            {
                Kind = EvidenceKind.Correlated,
                Source = "WHEA",
                Title = "Hardware error evidence",
                Detail = "A WHEA hardware event occurred near the incident.",
                TimeCreated = incidentTime,
                Weight = 35
            });
        }

        if (related.Any(IsRelevantStorageFailureEvent))
        {
            correlated.Add(new EvidenceRecord
            {
                Kind = EvidenceKind.Correlated,
                Source = "Storage events",
                Title = "Storage failure correlation",
                Detail = "Relevant Disk, NTFS or Storport warning/error evidence appeared near the incident.",
                TimeCreated = incidentTime,
                Weight = 25
            });
        }

        // Power-loss inference requires a Kernel-Power 41/6008 anchor, no BugCheck 1001 in the
        // window and no dump timed within 15 minutes of the incident. This is the same 15-minute
        // rule that ClassifyIncident uses for BSOD.
        if (cluster.Anchors.Any(IsPowerLossAnchor) && !related.Any(IsBugCheck1001) && !bsodDumps.Any(d => d.TimeCreated.HasValue && Math.Abs((d.TimeCreated.Value - incidentTime).TotalMinutes) <= 15))
        {
            inferred.Add(new EvidenceRecord
            {
                Kind = EvidenceKind.Inferred,
                Source = "Correlation",
                Title = "No BSOD evidence",
                Detail = "Windows reported an unclean shutdown/restart, but no BugCheck or dump was temporally correlated. This supports sudden reset/power-loss style failure but does not prove PSU failure.",
                TimeCreated = incidentTime,
                Weight = 20
            });
        }

        // Classification first, then confidence, because the base confidence depends on the chosen
        // type.
        var type = ClassifyIncident(cluster, related, bsodDumps);
        var confidence = CalculateIncidentConfidence(type, cluster, related, bsodDumps);

        return new CrashIncidentSnapshot
        {
            TimeCreated = incidentTime,
            IncidentType = type,
            Confidence = confidence,
            Summary = BuildIncidentSummary(type, primaryAnchor, confidence),
            Timeline = timeline,
            Observed = observed,
            Correlated = correlated,
            Inferred = inferred
        };
    }

    /// <summary>
    /// Ids 12, 13 and 219 count only from Kernel-Boot, Kernel-PnP or DriverFrameworks providers;
    /// Kernel-Power 41 and 6008 always count.
    /// </summary>
    private static bool IsBootOrRecoveryEvent(EventLogSnapshot e)
    {
        return IsKernelPower41(e) ||
               IsEventLog6008(e) ||
               ((e.EventId == 12 || e.EventId == 13 || e.EventId == 219) &&
                (e.ProviderName.Contains("Kernel-Boot", StringComparison.OrdinalIgnoreCase) ||
                 e.ProviderName.Contains("Kernel-PnP", StringComparison.OrdinalIgnoreCase) ||
                 e.ProviderName.Contains("DriverFrameworks", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Broader than IsDisplayResetEvent: any provider containing Display, LiveKernelEvent 141/117
    /// text, a ROOT\DISPLAY device path, or a WUDFRd load failure that mentions display.
    /// </summary>
    private static bool IsDisplayRelatedEvent(EventLogSnapshot e)
    {
        return IsDisplayResetEvent(e) ||
               e.ProviderName.Contains("Display", StringComparison.OrdinalIgnoreCase) ||
               e.Message.Contains("LiveKernelEvent 141", StringComparison.OrdinalIgnoreCase) ||
               e.Message.Contains("LiveKernelEvent 117", StringComparison.OrdinalIgnoreCase) ||
               e.Message.Contains("ROOT\\DISPLAY", StringComparison.OrdinalIgnoreCase) ||
               (e.Message.Contains("WUDFRd failed to load", StringComparison.OrdinalIgnoreCase) && e.Message.Contains("display", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Provider checks run in order Storport, Ntfs, Disk, so an event is judged only by the first
    /// family its provider name matches. Any provider containing Disk, such as DiskDiagnostic,
    /// falls into the last case.
    /// </summary>
    private static bool IsRelevantStorageFailureEvent(EventLogSnapshot e)
    {
        var provider = e.ProviderName;
        if (provider.Contains("Storport", StringComparison.OrdinalIgnoreCase))
            return StorageStorportEventIds.Contains(e.EventId) || IsWarningOrError(e);

        if (provider.Contains("Ntfs", StringComparison.OrdinalIgnoreCase))
            return StorageNtfsEventIds.Contains(e.EventId) || IsWarningOrError(e);

        return provider.Contains("Disk", StringComparison.OrdinalIgnoreCase) && (StorageDiskEventIds.Contains(e.EventId) || IsWarningOrError(e));
    }

    /// <summary>
    /// Compares the level display text with English words, so a level whose text contains none of
    /// them counts as neither warning nor error.
    /// </summary>
    private static bool IsWarningOrError(EventLogSnapshot e)
        => e.Level.Contains("Warning", StringComparison.OrdinalIgnoreCase) ||
           e.Level.Contains("Error", StringComparison.OrdinalIgnoreCase) ||
           e.Level.Contains("Critical", StringComparison.OrdinalIgnoreCase);

    private static bool IsReliabilityLiveKernelText(string text)
    {
        return text.Contains("LiveKernelEvent", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("BlueScreen", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("Hardware error", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first matching rule wins. Example: a Kernel-Power 41 cluster with a WHEA event in its
    /// window becomes WheaHardwareEvent, not SuddenPowerLoss. Application and .NET crash types are
    /// reached only when no power-loss anchor, storage, GPU, WHEA or BSOD evidence applies.
    /// </summary>
    private static CrashIncidentType ClassifyIncident(IncidentCluster cluster, IReadOnlyList<EventLogSnapshot> related, IReadOnlyList<BsodDumpSnapshot> bsodDumps)
    {
        var incidentTime = cluster.IncidentTime;

        if (related.Any(IsBugCheck1001) || bsodDumps.Any(d => d.TimeCreated.HasValue && Math.Abs((d.TimeCreated.Value - incidentTime).TotalMinutes) <= 15))
            return CrashIncidentType.BSOD;

        if (related.Any(IsWheaEvent))
            return CrashIncidentType.WheaHardwareEvent;

        if (related.Any(e => e.Message.Contains("LiveKernelEvent 141", StringComparison.OrdinalIgnoreCase) ||
                             e.Message.Contains("LiveKernelEvent 117", StringComparison.OrdinalIgnoreCase) ||
                             IsDisplayResetEvent(e)))
            return CrashIncidentType.GpuReset;

        if (cluster.Anchors.Any(IsPowerLossAnchor))
            return CrashIncidentType.SuddenPowerLoss;

        if (related.Any(IsRelevantStorageFailureEvent))
            return CrashIncidentType.StorageFailure;

        if (related.Any(IsApplicationCrashEvent))
            return CrashIncidentType.ApplicationCrash;

        if (related.Any(IsDotNetCrashEvent))
            return CrashIncidentType.DotNetCrash;

        return CrashIncidentType.Unknown;
    }

    /// <summary>
    /// Base score by type plus bonuses, capped at 95. Example: SuddenPowerLoss 58, two anchors +6,
    /// five related events +4 = 68. A BSOD with a timed dump is 75+12 = 87, and +6 and +4 bring it
    /// to 97, clamped to 95.
    /// </summary>
    private static int CalculateIncidentConfidence(CrashIncidentType type, IncidentCluster cluster, IReadOnlyList<EventLogSnapshot> related, IReadOnlyList<BsodDumpSnapshot> bsodDumps)
    {
        var confidence = type switch
        {
            CrashIncidentType.BSOD => 75,
            CrashIncidentType.GpuReset => 70,
            CrashIncidentType.WheaHardwareEvent => 80,
            CrashIncidentType.StorageFailure => 70,
            CrashIncidentType.SuddenPowerLoss => 58,
            _ => 35
        };

        if (cluster.Anchors.Count > 1) confidence += 6;
        if (related.Count > 3) confidence += 4;
        if (bsodDumps.Any(d => d.TimeCreated.HasValue && Math.Abs((d.TimeCreated.Value - cluster.IncidentTime).TotalMinutes) <= 15))
            confidence += 12;

        return Math.Clamp(confidence, 0, 95);
    }


    /// <summary>
    /// Scores five candidate causes additively, each with its own clamp, then sorts by confidence.
    /// The stable sort keeps the order GPU, RAM, PSU, Unknown, Storage on ties. Nearby means within
    /// ten minutes either side of the primary incident, and it is empty when there are no
    /// incidents.
    /// </summary>
    private static List<CauseAssessmentSnapshot> BuildCauseAssessments(
        IReadOnlyList<CrashIncidentSnapshot> incidents,
        IReadOnlyList<EventLogSnapshot> events,
        IReadOnlyList<ReliabilityEventSnapshot> reliability,
        IReadOnlyList<BsodDumpSnapshot> bsodDumps,
        IReadOnlyList<TemperatureSnapshot> temperatures,
        IReadOnlyList<DriverIssueSnapshot> driverIssues,
        IReadOnlyList<PhysicalDiskSnapshot> physicalDisks,
        IReadOnlyList<DumpFileSnapshot> dumpFiles)
    {
        var assessments = new List<CauseAssessmentSnapshot>();
        var primaryTime = incidents.FirstOrDefault()?.TimeCreated;
        var nearby = primaryTime is null
            ? new List<EventLogSnapshot>()
            : events.Where(e => Math.Abs((e.TimeCreated - primaryTime.Value).TotalMinutes) <= 10).ToList();

        var gpuSupport = 0;
        var gpuSupporting = new List<string>();
        var gpuAgainst = new List<string>();
        // Counts every reliability record whose summary or identifier contains the digits
        // anywhere, with no limit to the incident window.
        var liveKernel141 = reliability.Count(r => r.Summary.Contains("141", StringComparison.OrdinalIgnoreCase) || r.EventIdentifier.Contains("141", StringComparison.OrdinalIgnoreCase));
        var liveKernel117 = reliability.Count(r => r.Summary.Contains("117", StringComparison.OrdinalIgnoreCase) || r.EventIdentifier.Contains("117", StringComparison.OrdinalIgnoreCase));
        var displayReset = nearby.Count(IsDisplayResetEvent);
        var displayRelated = nearby.Count(IsDisplayRelatedEvent);

        // Example: one 141 record and one nearby display reset give 35+25 = 60, which reaches the
        // "Likely" conclusion below.
        if (liveKernel141 > 0) { gpuSupport += 35; gpuSupporting.Add($"LiveKernelEvent 141 appeared {liveKernel141} time(s)."); }
        if (liveKernel117 > 0) { gpuSupport += 30; gpuSupporting.Add($"LiveKernelEvent 117 appeared {liveKernel117} time(s)."); }
        if (displayReset > 0) { gpuSupport += 25; gpuSupporting.Add($"Display driver reset events appeared {displayReset} time(s) near the incident."); }
        if (displayReset == 0 && displayRelated > 0)
        {
            gpuSupport += 12;
            gpuSupporting.Add($"Display-related device/driver event appeared {displayRelated} time(s) near the incident, but no Display 4101/LiveKernelEvent 141/117 was confirmed.");
        }
        if (temperatures.Any(t => t.Source.Contains("GPU", StringComparison.OrdinalIgnoreCase) && t.IsCritical)) { gpuSupport += 20; gpuSupporting.Add("A critical GPU temperature was observed."); }
        // The WHEA check spans all events, not only the nearby ones.
        if (!events.Any(IsWheaEvent)) gpuAgainst.Add("No WHEA PCIe/hardware event was found in the sampled events.");
        if (displayReset == 0 && liveKernel141 == 0 && liveKernel117 == 0) gpuAgainst.Add("No Display 4101 or LiveKernelEvent 141/117 was found.");
        // All returns true on an empty sequence, so this note is also added when no GPU
        // temperature readings exist.
        if (temperatures.Where(t => t.Source.Contains("GPU", StringComparison.OrdinalIgnoreCase)).All(t => !t.IsWarning && !t.IsCritical))
            gpuAgainst.Add("Available GPU temperatures did not indicate overheating.");

        assessments.Add(new CauseAssessmentSnapshot { Cause = "GPU driver or GPU stability", Confidence = Math.Clamp(gpuSupport, 0, 95), SupportingEvidence = gpuSupporting, EvidenceAgainst = gpuAgainst, Conclusion = gpuSupport >= 60 ? "Likely if crashes occur under GPU load or gaming." : "Possible, but current evidence is limited." });

        var memorySupport = 0;
        var memorySupporting = new List<string>();
        var memoryAgainst = new List<string>();
        var memoryWheaEvents = events.Count(e => IsWheaEvent(e) && (e.Message.Contains("memory", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("cache", StringComparison.OrdinalIgnoreCase)));
        if (memoryWheaEvents > 0) { memorySupport += 30; memorySupporting.Add($"Memory/cache related WHEA evidence appeared {memoryWheaEvents} time(s)."); }
        if (memoryWheaEvents == 0) memoryAgainst.Add("No explicit memory/controller WHEA event was found.");
        memoryAgainst.Add("Application crashes are treated as software-specific unless multiple unrelated apps correlate with the same incident window.");
        assessments.Add(new CauseAssessmentSnapshot { Cause = "RAM/XMP instability", Confidence = Math.Clamp(memorySupport, 0, 90), SupportingEvidence = memorySupporting, EvidenceAgainst = memoryAgainst, Conclusion = memorySupport >= 50 ? "Worth testing by disabling XMP/EXPO temporarily and running memory tests." : "Not strongly supported by current evidence." });

        // PSU scoring: +20 for any SuddenPowerLoss/Unknown incident, +8 if no dump is timed near
        // the primary incident, +4 if nothing is critical, -25 for any WHEA and -20 for GPU reset
        // evidence, clamped to 0–70. Example: one power-loss incident, no dump, no WHEA, calm
        // temperatures → 32.
        var psuSupport = 0;
        var psuSupporting = new List<string>();
        var psuAgainst = new List<string>();
        if (incidents.Count(i => i.IncidentType is CrashIncidentType.SuddenPowerLoss or CrashIncidentType.Unknown) > 0) { psuSupport += 20; psuSupporting.Add($"{incidents.Count(i => i.IncidentType is CrashIncidentType.SuddenPowerLoss or CrashIncidentType.Unknown)} grouped sudden power-loss/unexpected restart incident cluster(s) found."); }
        if (!bsodDumps.Any(d => primaryTime.HasValue && d.TimeCreated.HasValue && Math.Abs((d.TimeCreated.Value - primaryTime.Value).TotalMinutes) <= 15) && incidents.Count(i => i.IncidentType is CrashIncidentType.SuddenPowerLoss or CrashIncidentType.Unknown) > 0) { psuSupport += 8; psuSupporting.Add("No temporally correlated BSOD dump was found for the sudden shutdown evidence."); }
        // Like the GPU check above, this is true when the temperature list is empty.
        if (temperatures.All(t => !t.IsCritical)) { psuSupport += 4; psuSupporting.Add("Available temperatures did not show critical overheating."); }
        if (events.Any(IsWheaEvent)) { psuSupport -= 25; psuAgainst.Add("WHEA evidence exists, which can point to CPU/RAM/PCIe/hardware instability instead of PSU by exclusion."); }
        if (displayReset > 0 || liveKernel141 > 0 || liveKernel117 > 0) { psuSupport -= 20; psuAgainst.Add("Clear Display/LiveKernel GPU reset evidence exists, which may explain the incident better than PSU."); }
        if (displayRelated > 0 && displayReset == 0 && liveKernel141 == 0 && liveKernel117 == 0)
            psuAgainst.Add("A display-related driver/device event exists, so PSU should stay an inference rather than the primary conclusion.");
        psuAgainst.Add("No voltage telemetry or Monitoring Mode load data was available, so this remains inference by exclusion.");
        assessments.Add(new CauseAssessmentSnapshot { Cause = "PSU or power delivery", Confidence = Math.Clamp(psuSupport, 0, 70), SupportingEvidence = psuSupporting, EvidenceAgainst = psuAgainst, Conclusion = "This is an inference by exclusion, not confirmation of a faulty PSU." });

        // A flat 35 whenever any SuddenPowerLoss/Unknown incident exists. In the example above
        // Unknown (35) outranks PSU (32), so Unknown becomes the top assessment.
        var unknownSupport = incidents.Count(i => i.IncidentType is CrashIncidentType.SuddenPowerLoss or CrashIncidentType.Unknown) > 0 ? 35 : 0;
        var unknownSupporting = new List<string>();
        var unknownAgainst = new List<string>();
        if (incidents.Any(i => i.IncidentType is CrashIncidentType.SuddenPowerLoss or CrashIncidentType.Unknown)) { unknownSupporting.Add("Windows recorded an unclean shutdown/restart cluster, but current evidence does not isolate one confirmed component."); unknownSupporting.Add("Monitoring Mode was not available for load/temperature/foreground-process context before the incident."); }
        if (displayReset > 0 || liveKernel141 > 0 || liveKernel117 > 0) unknownAgainst.Add("Clear GPU reset evidence would make a GPU path more likely than Unknown.");
        assessments.Add(new CauseAssessmentSnapshot { Cause = "Unknown system hang/reset", Confidence = Math.Clamp(unknownSupport, 0, 70), SupportingEvidence = unknownSupporting, EvidenceAgainst = unknownAgainst, Conclusion = "Use Monitoring Mode and another incident sample to reduce uncertainty." });

        // Nearby storage events add 25 and disk health warnings add 30; only both together (55)
        // cross the 50 threshold in the conclusion.
        var storageSupport = 0;
        var storageSupporting = new List<string>();
        var storageAgainst = new List<string>();
        var relevantStorageEvents = nearby.Where(IsRelevantStorageFailureEvent).ToList();
        if (relevantStorageEvents.Count > 0) { storageSupport += 25; storageSupporting.Add($"Relevant Disk/NTFS/Storport warning/error events appeared {relevantStorageEvents.Count} time(s) within +/-10 minutes of a real incident anchor. Informational storage events are ignored."); }
        if (physicalDisks.Any(d => d.IsWarning)) { storageSupport += 30; storageSupporting.Add("Physical disk health warnings are present."); }
        if (relevantStorageEvents.Count == 0 && !physicalDisks.Any(d => d.IsWarning)) storageAgainst.Add("No relevant storage warning/error event near the incident and no physical disk warning was detected.");
        assessments.Add(new CauseAssessmentSnapshot { Cause = "Storage or NVMe/controller problem", Confidence = Math.Clamp(storageSupport, 0, 90), SupportingEvidence = storageSupporting, EvidenceAgainst = storageAgainst, Conclusion = storageSupport >= 50 ? "Storage should be investigated before replacing other hardware." : "Storage is not strongly implicated by available evidence." });

        return assessments.OrderByDescending(a => a.Confidence).ToList();
    }

    /// <summary>
    /// Three generic steps always come first and a caution always comes last. Cause-specific steps
    /// depend only on a substring of the top assessment's cause. With the Unknown-over-PSU example
    /// above, no PSU step is added.
    /// </summary>
    private static List<string> BuildRecommendations(IReadOnlyList<CauseAssessmentSnapshot> assessments, IReadOnlyList<CrashIncidentSnapshot> incidents)
    {
        var result = new List<string>();
        var top = assessments.FirstOrDefault();

        result.Add("Enable Monitoring Mode before trying to reproduce the crash so AlleVex can capture the last 30-60 minutes of telemetry.");
        result.Add("Temporarily disable CPU/GPU overclock or undervolt while testing stability.");
        result.Add("Temporarily disable XMP/EXPO for one test cycle if random resets continue.");

        if (top?.Cause.Contains("GPU", StringComparison.OrdinalIgnoreCase) == true)
            result.Add("Clean-install or roll back the GPU driver, then check whether LiveKernelEvent/Display reset events stop appearing.");

        if (top?.Cause.Contains("PSU", StringComparison.OrdinalIgnoreCase) == true)
            result.Add("Reseat GPU/PSU power cables and test under load with Monitoring Mode enabled. Test another PSU only if failures repeat.");

        if (top?.Cause.Contains("RAM", StringComparison.OrdinalIgnoreCase) == true)
            result.Add("Run Windows Memory Diagnostic, MemTest86 or TestMem5. Test modules individually if errors appear.");

        result.Add("Do not delete files, remove drivers, or change BIOS settings based on inference alone. Preserve evidence and verify before repair.");
        // Distinct keeps the first occurrence of each string, so the order stays intact.
        return result.Distinct().ToList();
    }

    private static string BuildIncidentSummary(CrashIncidentType type, EventLogSnapshot anchor, int confidence)
    {
        return type switch
        {
            CrashIncidentType.SuddenPowerLoss => $"Sudden power loss / hardware-level reset style incident. Confidence {confidence}%. Kernel-Power/EventLog confirms an unclean shutdown, not a confirmed PSU fault.",
            CrashIncidentType.GpuReset => $"GPU driver reset / LiveKernelEvent style incident. Confidence {confidence}%.",
            CrashIncidentType.BSOD => $"BSOD or crash dump-backed incident. Confidence {confidence}%.",
            CrashIncidentType.WheaHardwareEvent => $"WHEA hardware error incident. Confidence {confidence}%.",
            CrashIncidentType.StorageFailure => $"Storage or controller-related incident. Confidence {confidence}%.",
            _ => $"Incident classified as {type}. Confidence {confidence}%."
        };
    }

    /// <summary>
    /// Checks run in order: within 60 seconds either side is Incident, then the before-bands, then
    /// up to 5 minutes after, then the boot window, then Context. Example: an event 3 minutes early
    /// is "Last 5 minutes before incident"; one 7 minutes after, with a record time 3 minutes after
    /// the incident, falls in the boot window.
    /// </summary>
    private static string ClassifyPhase(DateTime time, DateTime incidentTime, DateTime bootRecordTime)
    {
        if (Math.Abs((time - incidentTime).TotalSeconds) <= 60) return "Incident";
        if (time < incidentTime)
        {
            var before = incidentTime - time;
            if (before.TotalMinutes <= 1) return "Last 60 seconds before incident";
            if (before.TotalMinutes <= 5) return "Last 5 minutes before incident";
            if (before.TotalMinutes <= 10) return "Last 10 minutes before incident";
        }
        if (time > incidentTime && time <= incidentTime.AddMinutes(5)) return "After incident";
        if (time >= bootRecordTime.AddMinutes(-2) && time <= bootRecordTime.AddMinutes(8)) return "First boot/recovery after incident";
        return "Context";
    }

    /// <summary>
    /// Falls back to RiskReason when the message is blank, flattens Environment.NewLine sequences
    /// to spaces and truncates to 180 characters plus an ellipsis.
    /// </summary>
    private static string SummarizeEvent(EventLogSnapshot e)
    {
        var msg = string.IsNullOrWhiteSpace(e.Message) ? e.RiskReason : e.Message;
        msg = msg.Replace(Environment.NewLine, " ").Trim();
        if (msg.Length > 180) msg = msg[..180] + "...";
        return $"{e.ProviderName} / {e.LogName} / Event {e.EventId}: {msg}";
    }

    /// <summary>
    /// Reads each log separately so a missing or inaccessible log is skipped by the empty catch
    /// without stopping the others.
    /// </summary>
    private static List<EventLogSnapshot> ReadFocusedEvents()
    {
        var results = new List<EventLogSnapshot>();

        var logs = new[]
        {
            "System",
            "Application",
            "Microsoft-Windows-WHEA-Logger/Operational",
            "Microsoft-Windows-Kernel-Power/Thermal-Operational",
            "Microsoft-Windows-Kernel-Boot/Operational",
            "Microsoft-Windows-Kernel-PnP/Configuration",
            "Microsoft-Windows-DriverFrameworks-UserMode/Operational",
            "Microsoft-Windows-Storage-Storport/Operational",
            "Microsoft-Windows-Ntfs/Operational",
            "Microsoft-Windows-DiskDiagnostic/Operational",
            "Microsoft-Windows-WindowsUpdateClient/Operational",
            "Microsoft-Windows-WER-SystemErrorReporting/Operational"
        };

        foreach (var log in logs)
        {
            try
            {
                // The XPath keeps events from the last 604800000 ms (seven days); ReverseDirection
                // returns newest first, so the 250-record cap below keeps the most recent records.
                using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, "*[System[TimeCreated[timediff(@SystemTime) <= 604800000]]]") { ReverseDirection = true });
                // The cap counts records read, not kept; irrelevant records still use up the 250.
                for (var i = 0; i < 250; i++)
                {
                    using var record = reader.ReadEvent();
                    if (record is null) break;

                    var msg = "";
                    // A failing message format leaves the message empty rather than dropping the
                    // record.
                    try { msg = record.FormatDescription() ?? ""; } catch { }

                    var snapshot = new EventLogSnapshot
                    {
                        TimeCreated = record.TimeCreated ?? DateTime.MinValue,
                        ProviderName = record.ProviderName ?? "",
                        EventId = record.Id,
                        LogName = log,
                        Level = record.LevelDisplayName ?? "",
                        Message = msg,
                        IsStabilityRisk = true,
                        RiskReason = "Focused crash-correlation event"
                    };

                    if (!IsCrashCorrelationRelevant(snapshot))
                        continue;

                    results.Add(snapshot);
                }
            }
            catch
            {
            }
        }

        // Records without a timestamp were given DateTime.MinValue above and are removed here.
        return results.Where(e => e.TimeCreated > DateTime.MinValue).ToList();
    }

    /// <summary>
    /// Queries every Win32_ReliabilityRecords entry through WMI and disposes each object. A record
    /// whose TimeGenerated fails DMTF conversion keeps a null time. Any query failure returns an
    /// empty list, which Analyze reports as unavailable.
    /// </summary>
    private static List<ReliabilityEventSnapshot> ReadReliabilityEvents()
    {
        var results = new List<ReliabilityEventSnapshot>();

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ReliabilityRecords");
            using var records = searcher.Get();
            foreach (ManagementObject mo in records)
            using (mo)
            {
                var message = mo["Message"]?.ToString() ?? "";
                var product = mo["ProductName"]?.ToString() ?? "";
                var source = mo["SourceName"]?.ToString() ?? "";
                var id = mo["EventIdentifier"]?.ToString() ?? "";

                DateTime? time = null;
                try
                {
                    var raw = mo["TimeGenerated"]?.ToString() ?? "";
                    time = ManagementDateTimeConverter.ToDateTime(raw);
                }
                catch
                {
                }

                if (IsReliabilityRelevant(source, product, message, id))
                {
                    results.Add(new ReliabilityEventSnapshot
                    {
                        TimeCreated = time,
                        SourceName = source,
                        ProductName = product,
                        EventIdentifier = id,
                        Summary = string.IsNullOrWhiteSpace(message) ? product : message
                    });
                }
            }
        }
        catch
        {
        }

        // Null times sort as DateTime.MinValue, so undated records come last.
        return results.OrderByDescending(r => r.TimeCreated ?? DateTime.MinValue).ToList();
    }

    /// <summary>
    /// Keyword match over source, product, message and identifier combined; the numeric keywords
    /// match any text containing those digits.
    /// </summary>
    private static bool IsReliabilityRelevant(string source, string product, string message, string id)
    {
        var text = $"{source} {product} {message} {id}";
        return new[] { "LiveKernelEvent", "BlueScreen", "AppHang", "AppCrash", "Hardware error", "Windows failure", "117", "124", "141", "193" }
            .Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Candidates are stored as "path|kind" strings. Because Windows paths cannot contain '|', the
    /// split below recovers the path as the first part. Distinct compares the whole string
    /// case-insensitively.
    /// </summary>
    internal static List<DumpFileSnapshot> FindDumpFiles()
    {
        var candidates = new List<string>();

        var memoryDump = @"C:\Windows\MEMORY.DMP";
        if (File.Exists(memoryDump)) candidates.Add(memoryDump + "|Kernel memory dump");

        AddDumps(@"C:\Windows\Minidump", "*.dmp", "Minidump", candidates);
        AddDumps(@"C:\Windows\LiveKernelReports", "*.dmp", "LiveKernelReport", candidates);
        AddDumps(@"C:\ProgramData\Microsoft\Windows\WER", "*.dmp", "WER dump", candidates);

        return candidates
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(item =>
            {
                var parts = item.Split('|');
                var path = parts[0];
                var kind = parts.Length > 1 ? parts[1] : "Dump";
                var fi = new FileInfo(path);

                var correlationStatus = "Historical dump metadata detected. It only affects the current incident when timestamp or WER/failure-bucket correlation matches.";
                // The size threshold is 1 GiB (1073741824 bytes).
                if (fi.Exists && fi.Length >= 1024L * 1024L * 1024L)
                    correlationStatus = "Large dump detected. AlleVex reads metadata only; debugger analysis should be explicit and should not load the whole file into memory.";

                // A WATCHDOG path overrides the size message, so the check order sets which status
                // wins.
                if (path.Contains("WATCHDOG", StringComparison.OrdinalIgnoreCase))
                    correlationStatus = "Large LiveKernel WATCHDOG dump detected. Debugger analysis is strongly recommended, but AlleVex reads metadata only by default. Treat as historical unless temporally correlated.";

                return new DumpFileSnapshot
                {
                    Path = path,
                    ModifiedAt = fi.Exists ? fi.LastWriteTime : null,
                    SizeBytes = fi.Exists ? fi.Length : 0,
                    DumpKind = kind,
                    CorrelationStatus = correlationStatus
                };
            })
            .OrderByDescending(d => d.ModifiedAt ?? DateTime.MinValue)
            .ToList();
    }

    /// <summary>
    /// Hashes the trimmed UTF-8 text with SHA-256 and keeps the first 6 bytes as 12 hex characters.
    /// Unlike string.GetHashCode, this stays the same across processes. A blank message gives an
    /// empty string.
    /// </summary>
    private static string StableMessageHash(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return "";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(message.Trim()));
        return Convert.ToHexString(bytes.AsSpan(0, 6));
    }

    /// <summary>
    /// Enumerates recursively and lazily; if access fails midway, the catch ends that directory and
    /// the files already added stay in candidates.
    /// </summary>
    private static void AddDumps(string directory, string pattern, string kind, List<string> candidates)
    {
        try
        {
            if (!Directory.Exists(directory)) return;

            foreach (var file in Directory.EnumerateFiles(directory, pattern, SearchOption.AllDirectories))
            {
                candidates.Add(file + "|" + kind);
            }
        }
        catch
        {
        }
    }
}
