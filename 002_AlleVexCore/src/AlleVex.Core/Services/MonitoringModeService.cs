/*
 * Keeps Monitoring Mode's shared state as files: session.json for the current session,
 * previous-session.json for the one before it, heartbeat.json, and a JSON-lines ring buffer of
 * samples. StartSession rotates the session file and resets the CPU baseline. CaptureSingleSample
 * then measures per-process CPU from time deltas against the last baseline, appends the sample,
 * and bumps the session record and heartbeat. MarkCleanExit flags the record. ReadLastSession and
 * ReadRecentSamples describe the prior session once this process has started its own. A static
 * lock serializes callers within one process, while writes via temp file and move plus shared
 * reads let other processes use the same files.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using AlleVex.Core.HardwareValidation;
using AlleVex.Core.Models;

namespace AlleVex.Core.Services;

/// <summary>
/// One entry of a sample's top-five memory list; CaptureSingleSample fills it in mebibytes rounded
/// to one decimal.
/// </summary>
public sealed class ProcessMemoryEvidence
{
    public int ProcessId { get; init; }
    public string ProcessName { get; init; } = "";
    public double WorkingSetMb { get; init; }
    public double PrivateMemoryMb { get; init; }
}

/// <summary>
/// Monitoring Mode storage: the session record, a bounded ring buffer of samples, the heartbeat, incidents and
/// security-watch alerts under CommonApplicationData/AlleVex/Monitoring. Every process reads and writes the same files.
/// </summary>
public sealed class MonitoringModeService
{
    /// <summary>
    /// Also the basis of the heartbeat staleness limit: 5 × 6 = 30 seconds.
    /// </summary>
    public const int IntervalSeconds = 5;
    /// <summary>
    /// If samples come every IntervalSeconds, 1440 samples cover 7200 s, two hours; the file is
    /// trimmed back to this count once it reaches 1584 lines.
    /// </summary>
    public const int MaxSamples = 1440;
    /// <summary>
    /// A session that has not ended cleanly and has had no signal for longer than this is reported
    /// as ended abruptly.
    /// </summary>
    private static readonly TimeSpan HeartbeatStaleAfter = TimeSpan.FromSeconds(IntervalSeconds * 6);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object Sync = new();
    /// <summary>
    /// Compared case-insensitively with Process.ProcessName, which has no ".exe"; these are left
    /// out of TopExternalCpuProcess only.
    /// </summary>
    private static readonly string[] OwnProcessNames = ["AlleVex.App", "AlleVex.MonitorService", "AlleVex.SessionAgent", "ValidationWorker"];
    // The session this process started; ReadLastSession and ReadRecentSamples describe the one before it.
    private static string? _sessionStartedHere;
    /// <summary>
    /// Total CPU time per process ID at the last baseline sample; an empty map means there is no
    /// baseline yet.
    /// </summary>
    private static Dictionary<int, TimeSpan> _previousCpuTimes = [];
    private static TimeSpan _previousOwnCpu;
    /// <summary>
    /// default means no sample has been taken in this process, which makes the first elapsed time
    /// zero.
    /// </summary>
    private static DateTime _previousSampleAt;

    /// <summary>
    /// Machine-wide folder, so sessions started by different processes and users share one set of
    /// files.
    /// </summary>
    public static string GetBaseFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlleVex");
    public static string GetMonitoringFolder() => Path.Combine(GetBaseFolder(), "Monitoring");
    public static string GetIncidentFolder() => Path.Combine(GetMonitoringFolder(), "Incidents");
    public static string GetRingBufferPath() => Path.Combine(GetMonitoringFolder(), "telemetry-ring.jsonl");
    public static string GetSessionAgentFolder() => Path.Combine(GetMonitoringFolder(), "SessionAgent");
    public static string GetSessionAgentHeartbeatPath() => Path.Combine(GetSessionAgentFolder(), "heartbeat.txt");
    public static string GetSessionAgentRestartMarkerPath() => Path.Combine(GetSessionAgentFolder(), "restart-requested.txt");
    private static string SessionPath => Path.Combine(GetMonitoringFolder(), "session.json");
    private static string PreviousSessionPath => Path.Combine(GetMonitoringFolder(), "previous-session.json");
    private static string HeartbeatPath => Path.Combine(GetMonitoringFolder(), "heartbeat.json");
    /// <summary>
    /// Internal so SecurityProcessWatch can write the alerts file through WriteAllText under the
    /// same folder.
    /// </summary>
    internal static string SecurityWatchAlertsPath => Path.Combine(GetMonitoringFolder(), "security-watch-alerts.json");

    /// <summary>
    /// Reads the current session.json: called before StartSession it tells whether the earlier run
    /// ended without MarkCleanExit; a missing or unreadable record gives false.
    /// </summary>
    public bool WasPreviousSessionAbrupt() => ReadJson<SessionRecord>(SessionPath) is { EndedCleanly: false };

    public void StartSession(string source)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(GetMonitoringFolder());
            // The old record is copied aside before being overwritten, so ReadLastSessionRecord
            // can still report on it.
            if (File.Exists(SessionPath)) File.Copy(SessionPath, PreviousSessionPath, true);
            // The id is cut to 32 characters: "session-yyyyMMdd-HHmmss-" is 24 characters, leaving
            // the first 8 hex digits of the GUID.
            var session = new SessionRecord
            {
                SessionId = $"session-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..32],
                Source = source,
                StartedAt = DateTime.Now,
                ProcessId = Environment.ProcessId,
                ExecutablePath = Environment.ProcessPath ?? "",
                Version = Version
            };
            WriteJson(SessionPath, session);
            // Marks the session as ours, so the read methods turn to previous-session.json instead
            // of this live one.
            _sessionStartedHere = session.SessionId;
            // With an empty map the next sample has no CPU figures but becomes the new baseline,
            // even though _previousSampleAt is not reset.
            _previousCpuTimes = [];
            WriteHeartbeat(session, null);
        }
    }

    /// <summary>
    /// With a lastError and an existing record, the error is also stored in the session; passing ""
    /// clears a stored error. Without a record the heartbeat is written from an empty default
    /// record.
    /// </summary>
    public void WriteHeartbeat(string? lastError = null)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(GetMonitoringFolder());
            var session = ReadJson<SessionRecord>(SessionPath);
            if (session is not null && lastError is not null) { session.LastError = lastError; WriteJson(SessionPath, session); }
            WriteHeartbeat(session ?? new SessionRecord(), lastError);
        }
    }

    /// <summary>
    /// No record means nothing to mark; file errors are swallowed, so an exit path can call this
    /// without handling exceptions.
    /// </summary>
    public void MarkCleanExit()
    {
        try
        {
            lock (Sync)
            {
                if (ReadJson<SessionRecord>(SessionPath) is not { } session) return;
                session.EndedCleanly = true;
                session.EndedAt = DateTime.Now;
                WriteJson(SessionPath, session);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Measures all processes, builds one sample, appends it to the ring buffer and, when a session
    /// record exists, counts it there and refreshes the heartbeat.
    /// </summary>
    public MonitoringTelemetrySnapshot CaptureSingleSample(string source)
    {
        lock (Sync)
        {
            var now = DateTime.Now;
            var session = ReadJson<SessionRecord>(SessionPath) ?? new SessionRecord();
            // Zero on the first call in a process, which makes every per-process percentage 0 and
            // leaves hasBaseline false.
            var elapsed = _previousSampleAt == default ? TimeSpan.Zero : now - _previousSampleAt;
            // Guards the divisions below against a zero processor count.
            var cores = Math.Max(1, Environment.ProcessorCount);
            var cpuTimes = new Dictionary<int, TimeSpan>();
            var processes = new List<(int Id, string Name, double CpuPercent, double WorkingSetMb, double PrivateMb)>();
            var unreadable = 0;
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    // Processes that exit mid-read or deny access throw here; they are counted as
                    // unreadable and left out of all totals and lists.
                    try
                    {
                        var cpu = process.TotalProcessorTime;
                        cpuTimes[process.Id] = cpu;
                        // Share of all cores, e.g. 500 ms of CPU over 5000 ms on 4 cores is 500 /
                        // 5000 / 4 × 100 = 2.5%. A new process ID, or a reused ID with less CPU
                        // time than before, gets 0.
                        var percent = elapsed > TimeSpan.Zero && _previousCpuTimes.TryGetValue(process.Id, out var before) && cpu >= before
                            ? (cpu - before).TotalMilliseconds / elapsed.TotalMilliseconds / cores * 100 : 0;
                        processes.Add((process.Id, process.ProcessName, percent, process.WorkingSet64 / 1048576d, process.PrivateMemorySize64 / 1048576d));
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { unreadable++; }
                }
            }

            using var self = Process.GetCurrentProcess();
            var ownCpu = self.TotalProcessorTime;
            // CPU time deltas over less than a second (two captures at once) say nothing; such a sample keeps the older baseline.
            var hasBaseline = elapsed >= TimeSpan.FromSeconds(1) && _previousCpuTimes.Count > 0;
            // On an empty list these are default tuples whose Name is null, which the null checks
            // below rely on.
            var topCpu = processes.OrderByDescending(p => p.CpuPercent).FirstOrDefault();
            var topExternal = processes.Where(p => !OwnProcessNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).OrderByDescending(p => p.CpuPercent).FirstOrDefault();
            var topMemory = processes.OrderByDescending(p => p.WorkingSetMb).ToList();
            // Memory figures come from TelemetryCollector; any collection failure is passed on
            // through MemoryCollectionError.
            var memory = TelemetryCollector.ReadSystemMemory();
            // The CPU total is the sum of per-process shares, capped at 100 and rounded to one
            // decimal. Without a baseline, CPU figures are null or "", and the overhead percentage
            // uses the same delta formula on this process alone.
            var sample = new MonitoringTelemetrySnapshot
            {
                Timestamp = now,
                SessionId = session.SessionId,
                Source = source,
                CpuUsagePercent = hasBaseline ? Math.Round(Math.Min(100, processes.Sum(p => p.CpuPercent)), 1) : null,
                CpuUsageReliable = hasBaseline && unreadable == 0,
                CpuUsageProvider = "Process CPU time deltas",
                CpuUsageReliabilityDetail = !hasBaseline ? "No earlier sample at least a second old to compare CPU times with yet."
                    : unreadable == 0 ? $"All {processes.Count} processes were readable." : $"{unreadable} of {processes.Count + unreadable} processes could not be read; their CPU time is missing.",
                RamUsageGb = memory.UsedGb,
                AvailableRamGb = memory.AvailableGb,
                CommitLimitGb = memory.CommitLimitGb,
                CommitAvailableGb = memory.CommitAvailableGb,
                CommitUsedGb = memory.CommitLimitGb - memory.CommitAvailableGb,
                MemoryCollectionError = memory.Error,
                TopProcessMemory = topMemory.Take(5).Select(p => new ProcessMemoryEvidence { ProcessId = p.Id, ProcessName = p.Name, WorkingSetMb = Math.Round(p.WorkingSetMb, 1), PrivateMemoryMb = Math.Round(p.PrivateMb, 1) }).ToList(),
                TopCpuProcess = hasBaseline && topCpu.Name is not null ? $"{topCpu.Name} ({topCpu.CpuPercent:0.#}%)" : "",
                TopExternalCpuProcess = hasBaseline && topExternal.Name is not null ? $"{topExternal.Name} ({topExternal.CpuPercent:0.#}%)" : "",
                TopMemoryProcess = topMemory.Count > 0 ? $"{topMemory[0].Name} ({topMemory[0].WorkingSetMb:0} MB)" : "",
                GarretoMonitoringOverheadPercent = hasBaseline ? Math.Round((ownCpu - _previousOwnCpu).TotalMilliseconds / elapsed.TotalMilliseconds / cores * 100, 2) : null,
                SystemUptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
                SampleIntervalMilliseconds = IntervalSeconds * 1000
            };
            // The baseline moves only on a measured sample or when none exists. With captures at 0
            // s, 0.3 s and 5 s, the second has no CPU figures and the third is measured against
            // the first.
            if (hasBaseline || _previousCpuTimes.Count == 0)
            {
                _previousCpuTimes = cpuTimes;
                _previousOwnCpu = ownCpu;
                _previousSampleAt = now;
            }

            Directory.CreateDirectory(GetMonitoringFolder());
            // The sample is appended before the session update, so it reaches the ring buffer even
            // when no session record exists.
            AppendToRingBuffer(JsonSerializer.Serialize(sample));

            // Re-read the record: another process may have marked the session clean meanwhile, and that stays set.
            // With no record (the app's pipeline test before the monitor's first start) the sample only goes into the ring buffer.
            if (ReadJson<SessionRecord>(SessionPath) is not { } current) return sample;
            session = current;
            session.SampleCount++;
            session.LastSuccessfulSample = now;
            WriteJson(SessionPath, session);
            // The heartbeat is built from the freshly saved record, so its sample count matches
            // session.json.
            WriteHeartbeat(session, null);
            return sample;
        }
    }

    // Samples are appended; once the buffer holds a tenth more than MaxSamples it is rewritten with the newest MaxSamples,
    // so the file stays bounded without being rewritten on every sample.
    private static void AppendToRingBuffer(string line)
    {
        var path = GetRingBufferPath();
        var lines = ReadLines(path);
        // With MaxSamples 1440 the limit is 1440 + 144 = 1584 lines; from then on, the new line is
        // added and only the newest 1440 are written back.
        if (lines.Count >= MaxSamples + MaxSamples / 10)
        {
            lines.Add(line);
            WriteAllText(path, string.Join(Environment.NewLine, lines.TakeLast(MaxSamples)) + Environment.NewLine);
            return;
        }

        // Shared modes let other processes keep reading or replacing the file while this append
        // runs.
        using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        var lineStart = "";
        if (stream.Length > 0)
        {
            // A last line cut off by an abrupt end gets its line break, so the new sample stays a line of its own.
            stream.Seek(-1, SeekOrigin.End);
            // Only the final byte is checked; a file ending in "\n", including a CRLF ending,
            // needs no extra break.
            if (stream.ReadByte() != '\n') lineStart = Environment.NewLine;
        }

        // The read above moved the position, so it returns to the end before writing.
        stream.Seek(0, SeekOrigin.End);
        stream.Write(Encoding.UTF8.GetBytes(lineStart + line + Environment.NewLine));
    }

    /// <summary>
    /// Uses the same session that ReadLastSession reports on; with no session at all, sessionId is
    /// null and samples of any session qualify.
    /// </summary>
    public IReadOnlyList<MonitoringTelemetrySnapshot> ReadRecentSamples(int max = 60) => ReadSamples(ReadLastSessionRecord().Session?.SessionId, max);

    private static List<MonitoringTelemetrySnapshot> ReadSamples(string? sessionId, int max)
    {
        // Lines that fail to parse, such as a cut-off last line, are dropped, and so are lines
        // that parse to null. The session filter applies before TakeLast, so max counts matching
        // samples only.
        return ReadLines(GetRingBufferPath())
            .Select(line => { try { return JsonSerializer.Deserialize<MonitoringTelemetrySnapshot>(line); } catch (JsonException) { return null; } })
            .OfType<MonitoringTelemetrySnapshot>()
            .Where(sample => sessionId is null || sample.SessionId == sessionId)
            .TakeLast(max)
            .ToList();
    }

    /// <summary>
    /// Writes a .json and a .txt under the same id; reusing an id replaces both files.
    /// </summary>
    public void SaveIncidentReport(string incidentId, string json, string text)
    {
        Directory.CreateDirectory(GetIncidentFolder());
        WriteAllText(Path.Combine(GetIncidentFolder(), incidentId + ".json"), json);
        WriteAllText(Path.Combine(GetIncidentFolder(), incidentId + ".txt"), text);
    }

    /// <summary>
    /// Judges the last session as absent, ended cleanly, ended abruptly or still running, and
    /// attaches its newest sample.
    /// </summary>
    public MonitoringSnapshot ReadLastSession()
    {
        var (session, superseded) = ReadLastSessionRecord();
        var last = ReadSamples(session?.SessionId, 1).LastOrDefault();
        var notes = new List<string>();
        // The latest of the last sample time, the heartbeat time (only if the heartbeat belongs to
        // this session) and the start time; Max skips nulls.
        var lastSignal = new[] { session?.LastSuccessfulSample, ReadJson<MonitoringHeartbeatSnapshot>(HeartbeatPath) is { } beat && beat.SessionId == session?.SessionId ? beat.Timestamp : null, session?.StartedAt }.Max();
        // Example: not ended cleanly, last signal 45 s ago, limit 30 s, so abrupt. A session
        // superseded by one this process started counts as abrupt regardless of age.
        var abrupt = session is { EndedCleanly: false } && (superseded || DateTime.Now - lastSignal > HeartbeatStaleAfter);
        if (session is null) notes.Add("No monitoring session has been recorded yet.");
        else if (session.EndedCleanly) notes.Add($"Session {session.SessionId} ({session.Source}) ended cleanly at {session.EndedAt:yyyy-MM-dd HH:mm:ss}.");
        else if (abrupt) notes.Add($"Session {session.SessionId} ({session.Source}) ended without a clean stop; its last signal was at {lastSignal:yyyy-MM-dd HH:mm:ss}.");
        else notes.Add($"Session {session.SessionId} ({session.Source}) is running; last signal at {lastSignal:yyyy-MM-dd HH:mm:ss}.");
        if (!string.IsNullOrWhiteSpace(session?.LastError)) notes.Add("Last error: " + session.LastError);
        // Configured once either a session record or a ring buffer file exists.
        return new MonitoringSnapshot
        {
            IsConfigured = session is not null || File.Exists(GetRingBufferPath()),
            StoragePath = GetMonitoringFolder(),
            IntervalSeconds = IntervalSeconds,
            MaxSamples = MaxSamples,
            LastSessionEndedCleanly = session?.EndedCleanly ?? false,
            TelemetryEndedAbruptly = abrupt,
            LastSampleBeforeShutdown = last,
            Notes = notes
        };
    }

    /// <summary>
    /// A missing, locked or malformed alerts file gives an empty list.
    /// </summary>
    public IReadOnlyList<SecurityWatchAlertSnapshot> ReadSecurityWatchAlerts() => ReadJson<List<SecurityWatchAlertSnapshot>>(SecurityWatchAlertsPath) ?? [];

    /// <summary>
    /// Removes the samples, both session records and the heartbeat; incident reports and
    /// security-watch alerts stay. A file that cannot be deleted is skipped and the rest are still
    /// tried.
    /// </summary>
    public void ClearHistory()
    {
        lock (Sync)
        {
            foreach (var path in new[] { GetRingBufferPath(), SessionPath, PreviousSessionPath, HeartbeatPath })
            {
                try { File.Delete(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// If session.json holds the session this process started, the previous record is returned with
    /// Superseded true. Otherwise session.json is returned as is, which may be another process's
    /// live session.
    /// </summary>
    private static (SessionRecord? Session, bool Superseded) ReadLastSessionRecord()
    {
        var current = ReadJson<SessionRecord>(SessionPath);
        return current is not null && current.SessionId == _sessionStartedHere
            ? (ReadJson<SessionRecord>(PreviousSessionPath), true)
            : (current, false);
    }

    private static void WriteHeartbeat(SessionRecord session, string? lastError) => WriteJson(HeartbeatPath, new MonitoringHeartbeatSnapshot
    {
        Timestamp = DateTime.Now,
        ServicePid = Environment.ProcessId,
        ServiceVersion = Version,
        SessionId = session.SessionId,
        SampleCount = session.SampleCount,
        LastSuccessfulSample = session.LastSuccessfulSample,
        LastError = lastError ?? "",
        MonitoringPath = GetMonitoringFolder(),
        ServiceBinaryPath = Environment.ProcessPath ?? ""
    });

    /// <summary>
    /// Empty when there is no entry assembly or it carries no version.
    /// </summary>
    private static string Version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";

    /// <summary>
    /// Null for a missing file, a read or access failure, malformed JSON, or a file whose content
    /// is JSON null.
    /// </summary>
    private static T? ReadJson<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(stream);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private static void WriteJson<T>(string path, T value) => WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));

    // Written beside the target and moved over it, so a reader in another process never sees half a file.
    internal static void WriteAllText(string path, string text)
    {
        // The process id in the temp name keeps two processes writing the same target from sharing
        // one temp file.
        var temp = $"{path}.{Environment.ProcessId}.tmp";
        File.WriteAllText(temp, text);
        // Replacing in one move means readers see either the old or the new content.
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Blank lines are skipped, and a read or access failure gives an empty list instead of an
    /// exception.
    /// </summary>
    private static List<string> ReadLines(string path)
    {
        try
        {
            if (!File.Exists(path)) return [];
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var lines = new List<string>();
            while (reader.ReadLine() is { } line) if (line.Length > 0) lines.Add(line);
            return lines;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// The shape stored in session.json; settable properties let ReadJson fill it and the sampler
    /// update it in place.
    /// </summary>
    private sealed class SessionRecord
    {
        public string SessionId { get; set; } = "";
        public string Source { get; set; } = "";
        public DateTime StartedAt { get; set; }
        public int ProcessId { get; set; }
        public string ExecutablePath { get; set; } = "";
        public string Version { get; set; } = "";
        /// <summary>
        /// False until MarkCleanExit sets it, so a record left by a crashed process still reads as
        /// not ended cleanly.
        /// </summary>
        public bool EndedCleanly { get; set; }
        public DateTime? EndedAt { get; set; }
        public int SampleCount { get; set; }
        /// <summary>
        /// Set only when a sample has been counted in this record; null for a session that never
        /// produced one.
        /// </summary>
        public DateTime? LastSuccessfulSample { get; set; }
        public string LastError { get; set; } = "";
    }
}
