/*
 * Runs the background monitor: Start creates the data folders, notes whether the previous session
 * ended abruptly, opens a new session, and launches two loops that share one cancellation token,
 * plus one immediate capture. One loop takes a sample every five seconds; the other collects
 * Windows event evidence. Each capture first checks the session agent's heartbeat file and, within
 * a rate limit, relaunches the agent. After an abrupt session, a one-off task builds a health
 * report, writes JSON and text incident files, updates a findings-state file and alerts logged-on
 * users. Stop cancels and waits for the loops, then marks the session clean.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using AlleVex.Core.Models;
using AlleVex.Core.Services;

namespace AlleVex.MonitorService;

/// <summary>
/// Start and Stop are serialized by _sync and guarded by _isRunning, so a repeated Start or Stop
/// returns without effect.
/// </summary>
public sealed class MonitorWorker : IDisposable
{
    private readonly MonitoringModeService _monitoring = new();
    private readonly SecurityProcessWatch _securityWatch = new();
    private readonly object _sync = new();
    /// <summary>
    /// Pause between worker-loop captures, in seconds.
    /// </summary>
    private readonly int _intervalSeconds = 5;
    private CancellationTokenSource? _cancellation;
    private Task? _workerTask;
    private Task? _eventEvidenceTask;
    private bool _isRunning;
    /// <summary>
    /// Time of the last agent launch attempt; it enforces the two-minute gap between attempts.
    /// </summary>
    private DateTime _lastSessionAgentRestartAttempt = DateTime.MinValue;
    /// <summary>
    /// Launch attempts from the last hour, oldest first; this queue is also the lock object for
    /// agent maintenance.
    /// </summary>
    private readonly Queue<DateTime> _sessionAgentRestartAttempts = new();

    public void Start()
    {
        try
        {
            lock (_sync)
            {
            if (_isRunning)
            {
                return;
            }

            Directory.CreateDirectory(ServicePaths.MonitoringFolder);
            Directory.CreateDirectory(ServicePaths.IncidentFolder);
            Directory.CreateDirectory(ServicePaths.LogFolder);

            var recoverIncident = false;
            try
            {
                // The abrupt check runs before StartSession; if either call throws, the failure is
                // logged and startup still goes on to start the loops.
                recoverIncident = _monitoring.WasPreviousSessionAbrupt();
                _monitoring.StartSession("WindowsService");
            }
            catch (Exception ex)
            {
                TryWriteServiceError("Session startup failed: " + ex);
                try
                {
                    _monitoring.WriteHeartbeat(lastError: "Session startup failed: " + ex.Message);
                }
                catch
                {
                }
            }
            _cancellation = new CancellationTokenSource();
            // Both loops take the same token, so the single Cancel in Stop ends both.
            _workerTask = Task.Run(() => WorkerLoopAsync(_cancellation.Token));
            _eventEvidenceTask = Task.Run(() => EventEvidenceLoopAsync(_cancellation.Token));
            _isRunning = true;

            Log($"Monitor service started. Base={ServicePaths.BaseFolder}, Monitoring={ServicePaths.MonitoringFolder}, PID={Environment.ProcessId}, EXE={Environment.ProcessPath}");

            if (recoverIncident)
            {
                // Fire-and-forget; RecoverPreviousIncidentAsync logs its own failures.
                _ = Task.Run(RecoverPreviousIncidentAsync);
            }
            }

            // Runs outside _sync, so it can overlap the worker loop's first capture; the lock in
            // TryMaintainSessionAgent keeps the agent step to one caller at a time.
            _ = Task.Run(CaptureSafely);
        }
        catch (Exception ex)
        {
            TryWriteServiceError("Worker Start failed: " + ex);
            try { _monitoring.WriteHeartbeat(lastError: "Worker Start failed: " + ex.Message); } catch { }
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (!_isRunning)
            {
                return;
            }

            try
            {
                // Waits are bounded at 8 and 3 seconds; a timed-out Wait returns false and Stop
                // carries on, and any exception from Wait is ignored.
                _cancellation?.Cancel();
                _workerTask?.Wait(TimeSpan.FromSeconds(8));
                _eventEvidenceTask?.Wait(TimeSpan.FromSeconds(3));
            }
            catch
            {
            }
            finally
            {
                _cancellation?.Dispose();
                _cancellation = null;
                _workerTask = null;
                _eventEvidenceTask = null;
            }

            // Marks the session clean only after the loops have been cancelled and waited for.
            _monitoring.MarkCleanExit();
            _isRunning = false;

            Log("Monitor service stopped cleanly.");
        }
    }

    /// <summary>
    /// Marks the session clean without cancelling the loops or clearing _isRunning.
    /// </summary>
    public void MarkCleanShutdown()
    {
        _monitoring.MarkCleanExit();
        Log("Windows shutdown reported. Session marked clean.");
    }

    private async Task WorkerLoopAsync(CancellationToken token)
    {
        // Captures first and then waits; cancellation during the delay throws
        // OperationCanceledException and ends the loop.
        while (!token.IsCancellationRequested)
        {
            try
            {
                CaptureSafely();
            }
            catch (Exception ex)
            {
                TryWriteServiceError("Outer worker loop failed: " + ex);
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_intervalSeconds), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }


    /// <summary>
    /// All state is local. The evidence service is created on the first pass. If its constructor
    /// throws, evidence stays null and creation is retried next cycle. If only
    /// MachineEvidenceCollector.Save throws, evidence is already set, so that save is not repeated.
    /// </summary>
    private static async Task EventEvidenceLoopAsync(CancellationToken token)
    {
        WindowsEventEvidenceService? evidence = null;
        DateTime lastInventory = DateTime.MinValue;
        while (!token.IsCancellationRequested)
        {
            bool cycleProducedPendingEvents = false;
            try
            {
                if (evidence is null)
                {
                    evidence = new WindowsEventEvidenceService(ServicePaths.BaseFolder);
                    MachineEvidenceCollector.Save(ServicePaths.MonitoringFolder);
                }
                cycleProducedPendingEvents = evidence.CollectOnce(DateTime.Now, token);
                // lastInventory starts at MinValue, so the first cycle saves the inventory; after
                // that it is saved at most once per minute.
                if (DateTime.Now - lastInventory >= TimeSpan.FromMinutes(1))
                {
                    CrashArtifactInventory.Save(ServicePaths.MonitoringFolder);
                    lastInventory = DateTime.Now;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The filter limits this exit to our own cancellation; other
                // OperationCanceledExceptions reach the general catch and are logged.
                break;
            }
            catch (Exception ex)
            {
                TryWriteServiceError("Windows event evidence collection failed: " + ex);
            }

            try
            {
                // Drain pending events quickly; otherwise poll every 15 seconds.
                await Task.Delay(cycleProducedPendingEvents ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(15), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The order is agent check, sample, security tick, log. If sampling throws, the tick and the
    /// log line are skipped for that cycle, and the message goes to the heartbeat and the error
    /// log.
    /// </summary>
    private void CaptureSafely()
    {
        try
        {
            TryMaintainSessionAgent();
            var sample = _monitoring.CaptureSingleSample("WindowsService");
            _securityWatch.Tick();
            Log($"Sample captured. Session={sample.SessionId}, Source={sample.Source}, Timestamp={sample.Timestamp:O}, CPU={sample.CpuUsagePercent?.ToString("0.#") ?? "null"}, Ring={MonitoringModeService.GetRingBufferPath()}");
        }
        catch (Exception ex)
        {
            try
            {
                _monitoring.WriteHeartbeat(lastError: ex.Message);
            }
            catch
            {
            }
            TryWriteServiceError("Capture failed: " + ex);
        }
    }

    private void TryMaintainSessionAgent()
    {
        // Start's own capture and the worker loop's first one can run at once; one of them maintains the agent at a time.
        lock (_sessionAgentRestartAttempts)
        {
        try
        {
            // The heartbeat file holds a timestamp. A missing or unparseable file counts as stale,
            // and so does one older than 30 seconds: a stamp written 45 seconds ago is stale,
            // while one written 10 seconds ago returns here.
            var agentHeartbeat = MonitoringModeService.GetSessionAgentHeartbeatPath();
            var stale = true;
            if (File.Exists(agentHeartbeat) && DateTime.TryParse(File.ReadAllText(agentHeartbeat), out var ts))
            {
                stale = DateTime.Now - ts > TimeSpan.FromSeconds(30);
            }
            if (!stale) return;

            // Restart protection: do not enter a tight restart/crash loop if the
            // agent binary/runtime is invalid. Allow one attempt per two minutes
            // and no more than three within an hour.
            if (DateTime.Now - _lastSessionAgentRestartAttempt < TimeSpan.FromMinutes(2)) return;
            while (_sessionAgentRestartAttempts.Count > 0 && DateTime.Now - _sessionAgentRestartAttempts.Peek() > TimeSpan.FromHours(1)) _sessionAgentRestartAttempts.Dequeue();
            // With attempts at minutes 0, 2 and 4, a check at minute 6 finds three entries and is
            // blocked until the minute-0 entry is over an hour old and gets dequeued.
            if (_sessionAgentRestartAttempts.Count >= 3)
            {
                Log("SessionAgent appears stale/offline, but restart loop protection is active.");
                return;
            }

            var agentExe = FindSessionAgentExe();
            // Nothing is recorded when no executable is found, so a missing agent uses up none of
            // the three hourly attempts.
            if (string.IsNullOrWhiteSpace(agentExe)) { Log("SessionAgent appears stale/offline, but no deployed SessionAgent executable was found."); return; }
            // The attempt is recorded before launching, so a Process.Start that throws still
            // counts toward both limits.
            _lastSessionAgentRestartAttempt = DateTime.Now;
            _sessionAgentRestartAttempts.Enqueue(_lastSessionAgentRestartAttempt);

            Directory.CreateDirectory(MonitoringModeService.GetSessionAgentFolder());
            // The marker file holds the attempt time in round-trip format.
            File.WriteAllText(MonitoringModeService.GetSessionAgentRestartMarkerPath(), _lastSessionAgentRestartAttempt.ToString("O"));
            var psi = new ProcessStartInfo
            {
                FileName = agentExe,
                Arguments = "--background",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.WorkingDirectory = Path.GetDirectoryName(agentExe) ?? AppContext.BaseDirectory;
            // Disposing the handle releases only this process object; the launched agent keeps
            // running.
            using var proc = Process.Start(psi);
            Log("SessionAgent restart attempted. EXE=" + agentExe + ", PID=" + (proc?.Id.ToString() ?? "unknown"));
        }
        catch (Exception ex)
        {
            TryWriteServiceError("SessionAgent maintenance failed: " + ex);
        }
        }
    }

    /// <summary>
    /// Candidates are checked in order: a SessionAgent folder beside the base folder, then one
    /// inside it, then the base folder itself. The first one that exists is returned, or "" if none
    /// does. TrimEnd is needed because GetParent on a path with a trailing separator returns that
    /// same folder.
    /// </summary>
    private static string FindSessionAgentExe()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var parent = Directory.GetParent(baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName;
        return new[]
        {
            Path.Combine(parent ?? baseDirectory, "SessionAgent", "AlleVex.SessionAgent.exe"),
            Path.Combine(baseDirectory, "SessionAgent", "AlleVex.SessionAgent.exe"),
            Path.Combine(AppContext.BaseDirectory, "AlleVex.SessionAgent.exe")
        }.FirstOrDefault(File.Exists) ?? "";
    }

    private async Task RecoverPreviousIncidentAsync()
    {
        try
        {
            Log("Previous monitoring session appears abrupt. Creating incident report.");

            var healthService = new HealthReportService();
            var healthReport = await healthService.CreateReportAsync();

            // The id has one-second resolution. The same primary incident time always gives the
            // same id, so the existence check skips a repeat. When there is no primary incident,
            // the current time is used and the id is new each run.
            var incidentTime = healthReport.CrashInvestigation.PrimaryIncident?.TimeCreated ?? DateTime.Now;
            var incidentId = $"incident-{incidentTime:yyyy-MM-dd-HHmmss}";

            // IncidentAlreadyExists looks for the id plus ".json" in IncidentFolder.
            if (IncidentAlreadyExists(incidentId))
            {
                Log($"Incident {incidentId} already exists. Skipping duplicate report.");
                return;
            }

            var recentSamples = _monitoring.ReadRecentSamples();

            var incidentReport = new MonitorIncidentReport
            {
                IncidentId = incidentId,
                CreatedAt = DateTime.Now,
                PrimaryClassification = healthReport.CrashInvestigation.PrimaryIncident?.IncidentType.ToString() ?? "Unknown",
                Confidence = healthReport.CrashInvestigation.PrimaryIncident?.Confidence ?? 0,
                Summary = healthReport.CrashInvestigation.PrimaryIncident?.Summary ?? "Abrupt monitoring termination detected, but no primary incident could be classified.",
                LatestSamples = recentSamples.ToList(),
                HealthScore = healthReport.HealthScore,
                SecurityScore = healthReport.Scores.Security,
                StabilityScore = healthReport.Scores.Stability,
                CauseAssessments = healthReport.CrashInvestigation.CauseAssessments,
                WindowsEvents = healthReport.StabilityEvents,
                CrashInvestigation = healthReport.CrashInvestigation
            };

            var json = JsonSerializer.Serialize(incidentReport, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            var text = BuildIncidentText(incidentReport);

            // The report is saved before the finding state is updated and the user is notified;
            // each of those two steps catches its own errors.
            _monitoring.SaveIncidentReport(incidentId, json, text);
            UpdateFindingState(incidentReport);
            TryNotifyUser(incidentReport);

            Log($"Incident report created: {incidentId}");
        }
        catch (Exception ex)
        {
            TryWriteServiceError("Incident recovery failed: " + ex);
        }
    }

    private static bool IncidentAlreadyExists(string incidentId)
    {
        var path = Path.Combine(ServicePaths.IncidentFolder, incidentId + ".json");

        return File.Exists(path);
    }

    /// <summary>
    /// Builds the plain-text incident file with header, scores, cause assessments, events and
    /// samples, each list printed in stored order.
    /// </summary>
    private static string BuildIncidentText(MonitorIncidentReport report)
    {
        var sb = new StringBuilder();

        sb.AppendLine("AlleVex Background Monitor Incident Report");
        sb.AppendLine("============================================");
        sb.AppendLine($"Incident ID: {report.IncidentId}");
        sb.AppendLine($"Created: {report.CreatedAt:O}");
        sb.AppendLine($"Primary classification: {report.PrimaryClassification}");
        sb.AppendLine($"Confidence: {report.Confidence}%");
        sb.AppendLine($"Summary: {report.Summary}");
        sb.AppendLine();
        sb.AppendLine($"Scores: Health {report.HealthScore}/100 | Stability {report.StabilityScore}/100 | Security {report.SecurityScore}/100");
        sb.AppendLine();

        sb.AppendLine("Cause assessments:");
        foreach (var assessment in report.CauseAssessments)
        {
            sb.AppendLine($"- {assessment.Cause}: {assessment.Confidence}%");
            if (!string.IsNullOrWhiteSpace(assessment.Conclusion)) sb.AppendLine("  " + assessment.Conclusion);
            foreach (var item in assessment.SupportingEvidence) sb.AppendLine("  Supporting: " + item);
            foreach (var item in assessment.EvidenceAgainst) sb.AppendLine("  Against: " + item);
        }

        sb.AppendLine("Windows event evidence (full XML and event data are in the JSON report):");
        foreach (var evt in report.WindowsEvents)
        {
            sb.AppendLine($"- {evt.TimeCreated:O} | {evt.LogName} | {evt.ProviderName} | {evt.EventId} | {evt.Message}");
        }

        sb.AppendLine();
        sb.AppendLine("Latest monitoring samples:");

        foreach (var sample in report.LatestSamples)
        {
            // When TopExternalCpuProcess is blank, TopCpuProcess is shown; null numbers print as
            // "null", or as "Unavailable" for the overhead figure.
            sb.AppendLine($"- {sample.Timestamp:O} | Source {sample.Source} | Session {sample.SessionId} | CPU {sample.CpuUsagePercent?.ToString("0.#") ?? "null"}% | RAM {sample.RamUsageGb?.ToString("0.##") ?? "null"} GB | FG {sample.ForegroundProcess} | Top external CPU {(!string.IsNullOrWhiteSpace(sample.TopExternalCpuProcess) ? sample.TopExternalCpuProcess : sample.TopCpuProcess)} | Garreto overhead {sample.GarretoMonitoringOverheadPercent?.ToString("0.##") ?? "Unavailable"} | Top Mem {sample.TopMemoryProcess} | Uptime {sample.SystemUptime}");
        }

        return sb.ToString();
    }

    private static void UpdateFindingState(MonitorIncidentReport report)
    {
        try
        {
            var folder = ServicePaths.IncidentFolder;
            Directory.CreateDirectory(folder);

            var statePath = Path.Combine(folder, "findings-state.json");
            // A missing file, or JSON that deserializes to null, starts an empty list; malformed
            // JSON throws, is logged, and leaves the file unchanged.
            var states = File.Exists(statePath)
                ? JsonSerializer.Deserialize<List<FindingState>>(File.ReadAllText(statePath)) ?? new List<FindingState>()
                : new List<FindingState>();

            // The id has 26 characters: "incident-" plus a 17-character timestamp. Cutting it to
            // 24 drops the seconds, so two incidents with the same classification in the same
            // minute update one finding.
            var findingId = (report.PrimaryClassification + "-" + report.IncidentId.Substring(0, Math.Min(report.IncidentId.Length, 24))).ToLowerInvariant();

            var existing = states.FirstOrDefault(f => f.FindingId == findingId);
            if (existing is null)
            {
                states.Add(new FindingState
                {
                    FindingId = findingId,
                    FirstSeen = DateTime.Now,
                    LastSeen = DateTime.Now,
                    OccurrenceCount = 1,
                    CurrentState = "New",
                    Acknowledged = false
                });
            }
            else
            {
                // A repeat raises the count, marks the finding Recurring and clears any
                // acknowledgement.
                existing.LastSeen = DateTime.Now;
                existing.OccurrenceCount++;
                existing.CurrentState = "Recurring";
                existing.Acknowledged = false;
            }

            File.WriteAllText(statePath, JsonSerializer.Serialize(states, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
        catch (Exception ex)
        {
            TryWriteServiceError("Finding state update failed: " + ex);
        }
    }

    private static void TryNotifyUser(MonitorIncidentReport report)
    {
        try
        {
            var title = "AlleVex detected an unexpected shutdown.";
            var body = $"{title} A new local incident report was created. Primary classification: {report.PrimaryClassification}. Confidence: {report.Confidence}%.";

            // The pending file is overwritten each time, so it holds only the latest notice.
            var pendingPath = Path.Combine(ServicePaths.IncidentFolder, "notification-pending.txt");
            File.WriteAllText(pendingPath, body);

            // Session 0 cannot directly create normal Windows toast notifications into the user's desktop session.
            // The pending file remains as the durable cross-session breadcrumb.
            var psi = new ProcessStartInfo
            {
                FileName = "msg.exe",
                Arguments = $"* /TIME:30 \"{body}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            process?.WaitForExit(3000);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Appends a timestamped line to monitor-service.log; write failures are ignored.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(ServicePaths.LogFolder);
            File.AppendAllText(Path.Combine(ServicePaths.LogFolder, "monitor-service.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }


    /// <summary>
    /// Appends to monitor-errors.log and overwrites last-error.txt, which keeps only the newest
    /// message.
    /// </summary>
    private static void TryWriteServiceError(string message)
    {
        try
        {
            Directory.CreateDirectory(ServicePaths.LogFolder);
            File.AppendAllText(Path.Combine(ServicePaths.LogFolder, "monitor-errors.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}");
            File.WriteAllText(Path.Combine(ServicePaths.MonitoringFolder, "last-error.txt"), message);
        }
        catch
        {
        }
    }
    /// <summary>
    /// Calls Stop; if the worker is already stopped, that call returns early.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
