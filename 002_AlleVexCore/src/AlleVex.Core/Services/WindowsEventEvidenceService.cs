/*
 * Reads three Windows event logs incrementally and appends the stability-relevant events to daily
 * JSON Lines files. CollectOnce loads per-log cursors and reads at most one batch per log after
 * each cursor. It then appends the kept events and saves the advanced cursors plus a status file
 * with the check time, per-log errors and a backlog flag. A cursor holds the last record ID and
 * the log's creation time; when that time changes, reading restarts from a seven-day window.
 */
using System.Diagnostics.Eventing.Reader;
using System.Text.Json;
using AlleVex.Core.Models;
using AlleVex.Core.Scanners;

namespace AlleVex.Core.Services;

/// <summary>
/// RecordId 0 means no record has been read yet, so BuildQuery filters by BackfillFrom instead of
/// by record ID.
/// </summary>
public sealed record EventEvidenceCursor(long RecordId, DateTime? LogCreatedAt, DateTime BackfillFrom);

/// <summary>
/// HasMore is true when a full batch was read and another record followed. Warning is empty unless
/// the log was reset.
/// </summary>
public sealed record EventEvidenceBatch(
    IReadOnlyList<EventLogSnapshot> Events,
    EventEvidenceCursor Cursor,
    bool HasMore,
    string Warning = "");

/// <summary>
/// Collects Windows event evidence incrementally: per log, the records after a saved cursor are read in batches,
/// the stability-relevant ones are appended to Monitoring/EventEvidence, and event-evidence-status.json always records
/// when the logs were checked, which logs failed, and whether a backlog remains.
/// </summary>
public sealed class WindowsEventEvidenceService
{
    /// <summary>
    /// This counts records read, not events kept, so a batch may keep few or none while the cursor
    /// still advances past all of them.
    /// </summary>
    private const int BatchSize = 250;
    private static readonly TimeSpan BackfillWindow = TimeSpan.FromDays(7);
    private static readonly string[] LogNames = ["System", "Application", "Microsoft-Windows-Windows Defender/Operational"];
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _monitoringFolder;
    private readonly string _evidenceFolder;

    public WindowsEventEvidenceService(string baseFolder)
    {
        _monitoringFolder = Path.Combine(baseFolder, "Monitoring");
        _evidenceFolder = Path.Combine(_monitoringFolder, "EventEvidence");
    }

    private string CursorPath => Path.Combine(_evidenceFolder, "cursors.json");
    private string StatusPath => Path.Combine(_monitoringFolder, "event-evidence-status.json");

    /// <summary>Returns true while a log still has unread records, so the caller polls again soon.</summary>
    public bool CollectOnce(DateTime now, CancellationToken token)
    {
        // A missing or unreadable cursor file gives an empty map, which makes every log start from
        // the backfill window.
        var cursors = ReadCursors();
        var errors = new Dictionary<string, string>();
        var hasBacklog = false;
        foreach (var logName in LogNames)
        {
            // Cancellation is not caught below, so it ends the run before cursors or status are
            // saved.
            token.ThrowIfCancellationRequested();
            try
            {
                // A failing log only records its error and keeps its old cursor, so the other logs
                // still progress and this one is retried on the next call.
                var batch = ReadBatch(logName, cursors.GetValueOrDefault(logName), now, token);
                if (batch.Events.Count > 0) Append(logName, batch.Events);
                cursors[logName] = batch.Cursor;
                hasBacklog |= batch.HasMore;
                if (batch.Warning.Length > 0) errors[logName] = batch.Warning;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                errors[logName] = ex.Message;
            }
        }

        // Cursors and status are written even when every log failed, so the status file always
        // shows the latest check.
        Directory.CreateDirectory(_evidenceFolder);
        MonitoringModeService.WriteAllText(CursorPath, JsonSerializer.Serialize(cursors, JsonOptions));
        MonitoringModeService.WriteAllText(StatusPath, JsonSerializer.Serialize(new { CheckedAt = now, Errors = errors, HasBacklog = hasBacklog }, JsonOptions));
        return hasBacklog;
    }

    private static EventEvidenceBatch ReadBatch(string logName, EventEvidenceCursor? cursor, DateTime now, CancellationToken token)
    {
        using var session = new EventLogSession();
        (cursor, var warning) = ResolveCursor(logName, cursor, session.GetLogInformation(logName, PathType.LogName).CreationTime, now);
        // The reader shares the session that was opened for the log information.
        using var reader = new EventLogReader(new EventLogQuery(logName, PathType.LogName, BuildQuery(cursor)) { TolerateQueryErrors = true, Session = session });
        var events = new List<EventLogSnapshot>();
        var lastRecordId = cursor.RecordId;
        var read = 0;
        while (read < BatchSize)
        {
            token.ThrowIfCancellationRequested();
            using var record = reader.ReadEvent();
            // At the end of the log, the cursor moves to the highest record ID seen and no backlog
            // is reported.
            if (record is null) return new EventEvidenceBatch(events, cursor with { RecordId = lastRecordId }, false, warning);
            read++;
            // Taking the maximum keeps the cursor from moving backwards; a record without an ID
            // leaves it unchanged.
            lastRecordId = Math.Max(lastRecordId, record.RecordId ?? lastRecordId);
            var snapshot = EventLogScanner.CreateSnapshot(logName, record);
            if (snapshot.IsStabilityRisk) events.Add(snapshot);
        }

        // This extra read only tests for more records and is not processed. The next query starts
        // after lastRecordId, so that record is read again then.
        using var next = reader.ReadEvent();
        return new EventEvidenceBatch(events, cursor with { RecordId = lastRecordId }, next is not null, warning);
    }

    // A first run, or a log whose creation time changed (it was cleared), starts again from the backfill window.
    internal static (EventEvidenceCursor Cursor, string Warning) ResolveCursor(string logName, EventEvidenceCursor? saved, DateTime? logCreatedAt, DateTime now)
    {
        // A saved cursor whose creation time matches belongs to the same log instance and is
        // reused unchanged.
        if (saved is not null && saved.LogCreatedAt == logCreatedAt) return (saved, "");
        // A reset cursor has RecordId 0. The warning is given only when a saved cursor existed,
        // not on a first run.
        return (new EventEvidenceCursor(0, logCreatedAt, now - BackfillWindow),
            saved is null ? "" : $"The {logName} log was cleared or recreated; collection restarted from its retained events.");
    }

    /// <summary>
    /// For example, RecordId 1200 gives *[System[EventRecordID &gt; 1200]]. With RecordId 0, the
    /// backfill time is converted to UTC in round-trip format, matching the UTC SystemTime
    /// attribute.
    /// </summary>
    internal static string BuildQuery(EventEvidenceCursor cursor) => cursor.RecordId > 0
        ? $"*[System[EventRecordID > {cursor.RecordId}]]"
        : $"*[System[TimeCreated[@SystemTime >= '{cursor.BackfillFrom.ToUniversalTime():o}']]]";

    private Dictionary<string, EventEvidenceCursor> ReadCursors()
    {
        try
        {
            return File.Exists(CursorPath)
                ? JsonSerializer.Deserialize<Dictionary<string, EventEvidenceCursor>>(File.ReadAllText(CursorPath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void Append(string logName, IReadOnlyList<EventLogSnapshot> events)
    {
        Directory.CreateDirectory(_evidenceFolder);
        // Each log gets one file per local day. Characters other than letters and digits become
        // hyphens, so the slash in the Defender log name cannot create a subfolder.
        var fileName = $"{string.Concat(logName.Select(c => char.IsLetterOrDigit(c) ? c : '-'))}-{DateTime.Now:yyyyMMdd}.jsonl";
        // Each event is one JSON line, so the file can be appended to without being rewritten.
        File.AppendAllLines(Path.Combine(_evidenceFolder, fileName), events.Select(e => JsonSerializer.Serialize(e)));
    }
}
