/*
 * Collects recent stability-related events from the System, Application and Windows Defender
 * operational logs and turns each kept event into an EventLogSnapshot. ScanAsync reads each log
 * through ReadLog, which runs an XPath filter built by BuildQuery, turns each record into a
 * snapshot with CreateSnapshot and keeps those that AnalyzeEvent flags as risks. If the query
 * reader throws, ReadLog tries the classic EventLog API through ReadLogFallback. If that finds
 * nothing, it records a placeholder snapshot that describes the failure. Affected application or
 * threat names come first from the event's XML data fields and then from labelled text in the
 * formatted message.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

public sealed class EventLogScanner
{
    /// <summary>
    /// The same channel name serves as the query path and as the value that
    /// IsDefenderOperationalLog compares against, ignoring case.
    /// </summary>
    private const string DefenderOperationalLog = "Microsoft-Windows-Windows Defender/Operational";

    /// <summary>
    /// All three reads run synchronously on the caller's thread, and the finished list is wrapped
    /// in a completed task, so awaiting it does not move the work elsewhere. Each log is read on
    /// its own, so a failure in one log only changes that log's rows.
    /// </summary>
    public Task<IReadOnlyList<EventLogSnapshot>> ScanAsync()
    {
        var results = new List<EventLogSnapshot>();

        results.AddRange(ReadLog("System", daysBack: 7));
        results.AddRange(ReadLog("Application", daysBack: 7));
        results.AddRange(ReadLog(DefenderOperationalLog, daysBack: 7));

        // Sorting by TimeCreated interleaves the three logs; placeholder rows carry the time of
        // the failure.
        return Task.FromResult<IReadOnlyList<EventLogSnapshot>>(results.OrderByDescending(e => e.TimeCreated).ToList());
    }

    /// <summary>
    /// If an exception occurs partway through reading, any fallback rows replace the snapshots
    /// already collected. If the fallback finds no rows, the placeholder is added after the partial
    /// results instead.
    /// </summary>
    private static List<EventLogSnapshot> ReadLog(string logName, int daysBack)
    {
        var results = new List<EventLogSnapshot>();

        try
        {
            // ReverseDirection makes the reader return newest events first, and
            // TolerateQueryErrors lets the query keep retrieving events when part of it has an
            // error.
            var query = new EventLogQuery(
                logName,
                PathType.LogName,
                BuildQuery(logName, daysBack))
            {
                ReverseDirection = true,
                TolerateQueryErrors = true
            };

            using var reader = new EventLogReader(query);

            while (true)
            {
                // ReadEvent returns null once the query is exhausted. Each record is disposed
                // after its snapshot is built, so CreateSnapshot copies values out rather than
                // keeping the record.
                using var eventRecord = reader.ReadEvent();
                if (eventRecord is null)
                {
                    break;
                }

                var snapshot = CreateSnapshot(logName, eventRecord);
                if (snapshot.IsStabilityRisk)
                {
                    results.Add(snapshot);
                }
            }
        }
        catch (Exception ex)
        {
            // An empty fallback result cannot be told apart from a failed fallback, so both lead
            // to the placeholder.
            var fallback = TryReadLogFallback(logName, daysBack);
            if (fallback.Count > 0)
            {
                return fallback;
            }

            results.Add(new EventLogSnapshot
            {
                TimeCreated = DateTime.Now,
                LogName = logName,
                ProviderName = "AlleVex",
                Level = "Unavailable",
                RiskReason = $"{logName} event log access failed. Other scan sections can still be valid.",
                CollectionError = ex.Message
            });
        }

        return results;
    }

    private static string BuildQuery(string logName, int daysBack)
    {
        // For 7 days this is 604800000 ms, and timediff(@SystemTime) is the event's age in
        // milliseconds, so only events no older than that match.
        var ms = (long)TimeSpan.FromDays(daysBack).TotalMilliseconds;

        if (IsDefenderOperationalLog(logName))
        {
            // The Defender channel is filtered by event ID rather than level, and the IDs are the
            // ones AnalyzeEvent's Defender rules recognise.
            return $"*[System[(EventID=1116 or EventID=1117 or EventID=1118 or EventID=1119) and TimeCreated[timediff(@SystemTime) <= {ms}]]]";
        }

        // Levels 1, 2 and 3 are Critical, Error and Warning in the Windows event schema, so
        // Information and Verbose entries are never returned.
        return $"*[System[(Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= {ms}]]]";
    }

    /// <summary>
    /// ToList forces the iterator here, so errors raised during enumeration are caught too and
    /// produce an empty list.
    /// </summary>
    private static List<EventLogSnapshot> TryReadLogFallback(string logName, int daysBack)
    {
        try
        {
            return ReadLogFallback(logName, daysBack).ToList();
        }
        catch
        {
            return new List<EventLogSnapshot>();
        }
    }

    private static IEnumerable<EventLogSnapshot> ReadLogFallback(string logName, int daysBack)
    {
        // Defender rows never come from this path, so a failed Defender query always ends with the
        // placeholder.
        if (IsDefenderOperationalLog(logName))
        {
            yield break;
        }

        var cutoff = DateTime.Now.AddDays(-daysBack);
        using var log = new EventLog(logName);
        const int maxSnapshots = 2500;
        var count = 0;

        // Walks from the highest index downward so newer entries come first. The cutoff check ends
        // the walk at the first older entry, and the 2500 cap counts only risk entries. Entries
        // that throw on access are skipped.
        for (var i = log.Entries.Count - 1; i >= 0 && count < maxSnapshots; i--)
        {
            EventLogEntry entry;
            try
            {
                entry = log.Entries[i];
            }
            catch
            {
                continue;
            }

            if (entry.TimeGenerated < cutoff)
            {
                yield break;
            }

            var eventId = NormalizeEventId((int)entry.InstanceId);
            var provider = entry.Source ?? "";
            var message = entry.Message ?? "";
            var risk = AnalyzeEvent(logName, eventId, provider, message);
            if (!risk.IsRisk)
            {
                continue;
            }

            count++;
            yield return new EventLogSnapshot
            {
                TimeCreated = entry.TimeGenerated,
                LogName = logName,
                EventId = eventId,
                ProviderName = provider,
                Level = entry.EntryType.ToString(),
                Message = CleanMessage(message),
                AffectedAppName = ExtractAffectedAppName(eventId, provider, message, new Dictionary<string, string>()),
                IsStabilityRisk = true,
                RiskReason = risk.Reason
            };
        }
    }

    /// <summary>
    /// Builds a snapshot for any record, risk or not, and leaves filtering to the caller.
    /// LevelDisplayName can throw; then the numeric level text stays and the reason goes into
    /// CollectionError. A missing TimeCreated becomes the current time.
    /// </summary>
    internal static EventLogSnapshot CreateSnapshot(string logName, EventRecord entry)
    {
        var eventId = entry.Id;
        var providerName = entry.ProviderName ?? "";
        var levelText = entry.Level?.ToString() ?? "Unknown";
        var levelDescriptionError = "";
        try
        {
            levelText = entry.LevelDisplayName ?? levelText;
        }
        catch (Exception ex)
        {
            levelDescriptionError = $"Localized level description unavailable: {ex.Message}";
        }

        var message = SafeDescription(entry);
        var rawXml = SafeXml(entry);
        var eventData = ParseEventData(rawXml);
        // Events from the Defender channel, or from a Defender provider in another log, get a
        // threat name instead of an application name.
        var affectedAppName = IsDefenderEvent(logName, providerName)
            ? ExtractDefenderThreatName(message, eventData)
            : ExtractAffectedAppName(eventId, providerName, message, eventData);
        var risk = AnalyzeEvent(logName, eventId, providerName, message);

        return new EventLogSnapshot
        {
            TimeCreated = entry.TimeCreated ?? DateTime.Now,
            LogName = logName,
            EventId = eventId,
            ProviderName = providerName,
            Level = levelText,
            Message = CleanMessage(message),
            AffectedAppName = affectedAppName,
            IsStabilityRisk = risk.IsRisk,
            RiskReason = risk.Reason,
            EventRecordId = entry.RecordId,
            EventData = eventData,
            RawXml = rawXml,
            CollectionError = levelDescriptionError
        };
    }

    /// <summary>
    /// Keeps the low 16 bits of the classic InstanceId, which can carry extra high bits; for
    /// example 1073747832 becomes 6008.
    /// </summary>
    private static int NormalizeEventId(int eventId) => eventId & 0xFFFF;

    /// <summary>
    /// Rules are checked in order and the first match wins. A System event 41 from kernel-power
    /// whose message mentions a display driver reports the unclean reboot, not the display issue.
    /// Provider and message are compared as lowercase substrings.
    /// </summary>
    private static RiskResult AnalyzeEvent(string logName, int eventId, string providerName, string message)
    {
        var provider = providerName.ToLowerInvariant();
        var text = message.ToLowerInvariant();

        if (logName.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            if (eventId == 41 && provider.Contains("kernel-power"))
            {
                return new RiskResult(true, "Windows detected that the system rebooted without a clean shutdown.");
            }

            if (eventId == 6008)
            {
                return new RiskResult(true, "Windows reports that the previous shutdown was unexpected.");
            }

            if (eventId == 1001 && provider.Contains("bugcheck"))
            {
                return new RiskResult(true, "Windows recorded a bugcheck/crash condition.");
            }

            // IDs 18, 19 and 47 match here whatever the provider is.
            if (provider.Contains("whea") || eventId is 18 or 19 or 47)
            {
                return new RiskResult(true, "Hardware-level WHEA error detected.");
            }

            if (provider.Contains("display") || text.Contains("display driver") ||
                text.Contains("nvlddmkm") || text.Contains("amdwddmg") || text.Contains("atikmdag"))
            {
                return new RiskResult(true, "Display driver stability issue detected.");
            }

            if (provider.Contains("disk") || provider.Contains("storahci") || provider.Contains("stornvme") ||
                provider.Contains("iastor") || text.Contains("bad block") || text.Contains("controller error"))
            {
                return new RiskResult(true, "Storage or storage-controller warning detected.");
            }
        }

        if (logName.Equals("Application", StringComparison.OrdinalIgnoreCase))
        {
            // Any Application event with ID 1000 counts whatever its provider, but ID 1026 also
            // needs a .NET Runtime provider.
            if (eventId == 1000 || provider.Contains("application error"))
            {
                return new RiskResult(true, "Application crash detected.");
            }

            if (eventId == 1026 && provider.Contains(".net runtime"))
            {
                return new RiskResult(true, ".NET runtime crash detected.");
            }
        }

        // This check is reached for every log, so a Defender provider writing to System or
        // Application is classified here when no earlier rule matched.
        if (IsDefenderEvent(logName, providerName))
        {
            if (eventId == 1116)
            {
                return new RiskResult(true, "Microsoft Defender detected malware or potentially unwanted software.");
            }

            if (eventId == 1117)
            {
                return new RiskResult(true, "Microsoft Defender applied a remediation action to a detected threat.");
            }

            if (eventId is 1118 or 1119)
            {
                return new RiskResult(true, "Microsoft Defender reported a threat remediation problem.");
            }
        }

        // An empty reason goes with every non-risk result.
        return new RiskResult(false, "");
    }

    private static bool IsDefenderOperationalLog(string logName) =>
        logName.Equals(DefenderOperationalLog, StringComparison.OrdinalIgnoreCase);

    private static bool IsDefenderEvent(string logName, string providerName) =>
        IsDefenderOperationalLog(logName) ||
        providerName.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) ||
        providerName.Contains("Microsoft Defender", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Named data fields are tried in order, then a "Name:" label in the message, and then a fixed
    /// label, so the result is never empty.
    /// </summary>
    private static string ExtractDefenderThreatName(string message, Dictionary<string, string> eventData)
    {
        foreach (var key in new[] { "Threat Name", "ThreatName", "Name" })
        {
            if (eventData.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        var inlineName = ExtractAfterPrefix(message, "Name:");
        if (!string.IsNullOrWhiteSpace(inlineName))
        {
            return inlineName;
        }

        return "Microsoft Defender threat";
    }

    /// <summary>
    /// Lookup order is XML data fields, then labelled lines in the message, then any .exe token for
    /// crash events; it returns an empty string when nothing fits. The .exe fallbacks accept either
    /// the ID or the provider, unlike AnalyzeEvent.
    /// </summary>
    private static string ExtractAffectedAppName(int eventId, string providerName, string message, Dictionary<string, string> eventData)
    {
        var provider = providerName.ToLowerInvariant();

        foreach (var key in new[]
                 {
                     "FaultingApplicationName",
                     "Faulting application name",
                     "ExecutableName",
                     "ExeFileName",
                     "AppName",
                     "ApplicationName",
                     "WER AppName"
                 })
        {
            if (eventData.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                // A value that CleanAppName rejects, such as a long hex identifier, does not stop
                // the search; the next key is tried.
                var cleaned = CleanAppName(value);
                if (!string.IsNullOrWhiteSpace(cleaned))
                {
                    return cleaned;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            return "";
        }

        foreach (var prefix in new[] { "Faulting application name:", "Application:", "Program:", "Faulting package full name:" })
        {
            var value = ExtractAfterPrefix(message, prefix);
            if (!string.IsNullOrWhiteSpace(value))
            {
                var cleaned = CleanAppName(value);
                if (!string.IsNullOrWhiteSpace(cleaned))
                {
                    return cleaned;
                }
            }
        }

        if (eventId == 1000 || provider.Contains("application error"))
        {
            if (TryFindExeName(message, out var exeName))
            {
                return exeName;
            }
        }

        if (eventId == 1026 || provider.Contains(".net runtime"))
        {
            if (TryFindExeName(message, out var exeName))
            {
                return exeName;
            }
        }

        return "";
    }

    /// <summary>
    /// Matches the first occurrence, ignoring case. For "Faulting application name: app.exe,
    /// version: 1.0" with that prefix, the value runs to the comma and gives "app.exe".
    /// </summary>
    private static string ExtractAfterPrefix(string message, string prefix)
    {
        var index = message.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return "";
        }

        var valueStart = index + prefix.Length;
        var value = message[valueStart..].Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var stopChars = new[] { ',', '\r', '\n' };
        var stopIndex = value.IndexOfAny(stopChars);
        return (stopIndex >= 0 ? value[..stopIndex] : value).Trim();
    }

    private static bool TryFindExeName(string message, out string exeName)
    {
        exeName = "";
        // Splitting on spaces breaks paths that contain spaces, but the last piece still ends in
        // .exe. For example, "Files\\x.exe" gives "x.exe".
        var tokens = message.Split(new[] { ' ', ',', '\r', '\n', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var token in tokens)
        {
            var candidate = token.Trim('"', '\'', '.', ':', '[', ']', '(', ')');
            if (candidate.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                exeName = Path.GetFileName(candidate);
                return true;
            }
        }

        return false;
    }

    private static string CleanAppName(string value)
    {
        // Strips wrapping quotes, brackets and punctuation, then reduces a path to its file name.
        // A quoted "C:\\Tools\\app.exe." becomes "app.exe".
        var cleaned = Path.GetFileName(value.Trim().Trim('"', '\'', '.', ':', '[', ']', '(', ')'));
        if (string.IsNullOrWhiteSpace(cleaned) || LooksLikeEventIdentifier(cleaned))
        {
            return "";
        }

        return cleaned;
    }

    private static bool LooksLikeEventIdentifier(string value)
    {
        var cleaned = value.Trim();
        // Rejects "0x" followed by 8 or more hex digits, or 16 or more bare hex digits, so
        // identifiers are not reported as app names. Names containing a dot, like "notepad.exe",
        // never match.
        return Regex.IsMatch(cleaned, "^0x[a-f0-9]{8,}$", RegexOptions.IgnoreCase) ||
               Regex.IsMatch(cleaned, "^[a-f0-9]{16,}$", RegexOptions.IgnoreCase);
    }

    private static string CleanMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "";
        }

        // One Replace pass can leave doubled spaces, since four spaces become two, so the loop
        // repeats until a single space remains.
        message = message.Replace("\r", " ").Replace("\n", " ");
        while (message.Contains("  "))
        {
            message = message.Replace("  ", " ");
        }

        return message;
    }

    private static Dictionary<string, string> ParseEventData(string xml)
    {
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(xml))
        {
            return data;
        }

        try
        {
            var document = XDocument.Parse(xml);
            var index = 0;

            // Data elements are matched by local name, so the event XML namespace does not matter.
            // Unnamed elements get keys Data0, Data1 and so on, with the counter advancing only
            // for them, and a repeated name keeps its last value.
            foreach (var node in document.Descendants().Where(e => e.Name.LocalName == "Data"))
            {
                var name = node.Attribute("Name")?.Value ?? $"Data{index++}";
                data[name] = node.Value;
            }
        }
        catch
        {
            // Keep the scan resilient; structured data is optional.
        }

        return data;
    }

    /// <summary>
    /// Returns an empty string on any exception, so a record without message metadata still yields
    /// a snapshot.
    /// </summary>
    private static string SafeDescription(EventRecord record)
    {
        try
        {
            return record.FormatDescription() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// An empty result makes ParseEventData return an empty dictionary.
    /// </summary>
    private static string SafeXml(EventRecord record)
    {
        try
        {
            return record.ToXml();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Carries the risk flag together with the reason that AnalyzeEvent stores in the snapshot.
    /// </summary>
    private sealed record RiskResult(bool IsRisk, string Reason);
}
