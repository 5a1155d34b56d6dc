/*
 * Runs MonitorWorker and the services behind it against the shared machine-wide monitoring store,
 * judging results by the files they leave. These include the ring buffer of samples, the service
 * log, the evidence and crash-artifact files, incident reports after a killed session,
 * security-watch alerts and the service executable's entry log. The event-log cursor logic is
 * tested directly. Tests wait by polling files with short sleeps and bounded retry counts, not by
 * signals from the worker. Being in the Monitoring store collection, the class never runs
 * alongside the other tests that use the same folders.
 */
using System.Diagnostics;
using System.Text.Json;
using AlleVex.Core.Models;
using AlleVex.Core.Services;
using AlleVex.MonitorService;

namespace AlleVex.Tests;

[Collection("Monitoring store")]
public class MonitorWorkerTests
{
    /// <summary>
    /// Builds a path inside the monitoring folder that the worker and these tests share.
    /// </summary>
    private static string Monitoring(string name) => Path.Combine(ServicePaths.MonitoringFolder, name);

    [Fact]
    public void Running_monitor_samples_every_five_seconds_collects_evidence_and_a_clean_stop_leaves_no_incident()
    {
        // A session started and then marked clean sets the previous-session state, so the worker
        // below finds nothing abrupt and must write no incident.
        var previous = new MonitoringModeService();
        previous.StartSession("WindowsService");
        previous.MarkCleanExit();
        var started = DateTime.Now;
        // Incident files with the incident-2 prefix are counted beforehand, so the test can later
        // show that none was added.
        var incidentsBefore = Directory.GetFiles(ServicePaths.IncidentFolder, "incident-2*").Length;

        string sessionId;
        using (var worker = new MonitorWorker())
        {
            worker.Start();
            // The SessionId from session.json picks this run's lines out of a ring buffer that may
            // also hold earlier sessions.
            sessionId = JsonDocument.Parse(File.ReadAllText(Monitoring("session.json"))).RootElement.GetProperty("SessionId").GetString()!;
            // The samples taken at start have no CPU share yet; the next, five seconds later, has one. A busy machine may take longer.
            // The ring buffer may not exist until the first sample is written.
            var ring = MonitoringModeService.GetRingBufferPath();
            // Polls at most 120 times every 250 ms, about 30 seconds, until the ring file holds a
            // line of this session whose CPU share is not serialized as null.
            for (var wait = 0; wait < 120 && !(File.Exists(ring) && File.ReadLines(ring).Any(l => l.Contains(sessionId) && !l.Contains("\"CpuUsagePercent\":null"))); wait++)
                Thread.Sleep(250);
            // Stop, followed by Dispose at the end of the using block, is the clean shutdown whose
            // results are asserted below.
            worker.Stop();
        }

        var samples = File.ReadAllLines(MonitoringModeService.GetRingBufferPath())
            .Select(line => JsonSerializer.Deserialize<MonitoringTelemetrySnapshot>(line)!)
            .Where(sample => sample.SessionId == sessionId)
            .ToList();
        // At least two samples are needed: the one taken at start without a CPU share, and a later
        // one with it.
        Assert.True(samples.Count >= 2, $"{samples.Count} samples");
        Assert.Contains(samples, s => s.CpuUsagePercent is not null && s.RamUsageGb > 0 && s.AvailableRamGb > 0);
        Assert.Contains($"Sample captured. Session={sessionId}", File.ReadAllText(Path.Combine(ServicePaths.LogFolder, "monitor-service.log")));
        var status = JsonDocument.Parse(File.ReadAllText(Monitoring("event-evidence-status.json"))).RootElement;
        Assert.True(status.GetProperty("CheckedAt").GetDateTime() >= started);
        // Outside Windows the status must record an error for the System log; on Windows it must
        // not.
        Assert.Equal(!OperatingSystem.IsWindows(), status.GetProperty("Errors").TryGetProperty("System", out _));
        Assert.True(File.GetLastWriteTime(Monitoring("machine-evidence.json")) >= started);
        Assert.True(File.GetLastWriteTime(Monitoring("crash-artifacts.json")) >= started);
        // After the clean stop, a fresh service sees no abrupt previous session and the incident
        // count stays the same.
        Assert.False(new MonitoringModeService().WasPreviousSessionAbrupt());
        Assert.Equal(incidentsBefore, Directory.GetFiles(ServicePaths.IncidentFolder, "incident-2*").Length);
    }

    [Fact]
    public void A_killed_session_gets_an_incident_report_with_its_last_samples_on_the_next_start()
    {
        // The session is started and sampled but never marked clean, which the next start treats
        // as a session that was killed.
        var killed = new MonitoringModeService();
        killed.StartSession("WindowsService");
        var lastSample = killed.CaptureSingleSample("WindowsService");
        var started = DateTime.Now;

        string? incident = null;
        using (var worker = new MonitorWorker())
        {
            worker.Start();
            // Up to 60 polls every 500 ms, about 30 seconds, for an incident JSON written since
            // the test began.
            for (var wait = 0; wait < 60 && incident is null; wait++)
            {
                Thread.Sleep(500);
                incident = new DirectoryInfo(ServicePaths.IncidentFolder).GetFiles("incident-*.json")
                    .FirstOrDefault(f => f.LastWriteTime >= started)?.FullName;
            }
        }

        Assert.NotNull(incident);
        var report = JsonDocument.Parse(File.ReadAllText(incident)).RootElement;
        // The report's newest sample must belong to the killed session.
        Assert.Equal(lastSample.SessionId, report.GetProperty("LatestSamples").EnumerateArray().Last().GetProperty("SessionId").GetString());
        Assert.True(report.GetProperty("HealthScore").GetInt32() > 0);
        // A text version of the report, same name with a .txt extension, sits next to the JSON.
        Assert.Contains("Scores: Health", File.ReadAllText(Path.ChangeExtension(incident, ".txt")));
        Assert.True(File.GetLastWriteTime(Path.Combine(ServicePaths.IncidentFolder, "findings-state.json")) >= started);
        Assert.True(File.GetLastWriteTime(Path.Combine(ServicePaths.IncidentFolder, "notification-pending.txt")) >= started);
    }

    [Fact]
    public void A_program_started_from_Downloads_while_the_monitor_runs_gets_a_security_watch_alert()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // The GUID-based name is cut to 15 characters, helper- plus eight hex digits, so each
        // run's copy has its own name.
        var program = Path.Combine(downloads, $"helper-{Guid.NewGuid():N}"[..15]);
        Directory.CreateDirectory(downloads);
        File.Copy("/bin/sleep", program);
        using var process = Process.Start(program, "30");
        try
        {
            using var worker = new MonitorWorker();
            worker.Start();
            // The worker runs for 1.5 seconds while the copied process is alive, which is the
            // window it has to notice that process.
            Thread.Sleep(1500);
            worker.Stop();

            // Exactly one alert must point at this file, be active and carry the live process id.
            var alert = Assert.Single(new MonitoringModeService().ReadSecurityWatchAlerts(), a => a.FilePath == program);
            Assert.True(alert.IsActive);
            Assert.Equal(process.Id, alert.ProcessId);
            Assert.Contains("Temp or Downloads", alert.Reason);
        }
        finally
        {
            process.Kill();
            process.WaitForExit();
            File.Delete(program);
            // The alert file is deleted too, so this alert cannot turn up in later runs.
            File.Delete(Monitoring("security-watch-alerts.json"));
        }
    }

    [Fact]
    public async Task Install_and_uninstall_exit_non_zero_with_the_reason_in_the_entry_log_where_sc_exe_is_missing()
    {
        if (OperatingSystem.IsWindows()) return; // there they would really register the service
        var entryLog = Path.Combine(ServicePaths.LogFolder, "service-entry.log");
        foreach (var argument in new[] { "--install", "--uninstall" })
        {
            // The service executable is started from the test output folder once with each switch;
            // with no sc.exe, each run must fail.
            using var process = Process.Start(Path.Combine(AppContext.BaseDirectory, "AlleVex.MonitorService"), argument);
            await process.WaitForExitAsync();

            Assert.NotEqual(0, process.ExitCode);
            // The newest fatal line in the entry log must hold the process-start error, so the
            // failure is logged as well as reflected in the exit code.
            Assert.Contains("An error occurred trying to start process 'sc.exe'", File.ReadLines(entryLog).Last(l => l.Contains("Fatal Program.Main exception")));
        }
    }

    [Fact]
    public void The_event_cursor_starts_from_the_backfill_window_and_restarts_when_a_log_is_cleared()
    {
        // Fixed times make the results exact: the backfill start is now minus seven days, and the
        // creation time is what later cursors are compared with.
        var now = new DateTime(2026, 12, 10, 12, 0, 0);
        var created = new DateTime(2026, 1, 1);

        // With no saved cursor the result has record id 0, the log's creation time and a start
        // seven days back, and the query filters by time created.
        var (first, firstWarning) = WindowsEventEvidenceService.ResolveCursor("System", null, created, now);
        Assert.Equal(new EventEvidenceCursor(0, created, now.AddDays(-7)), first);
        Assert.Equal("", firstWarning);
        Assert.Contains("TimeCreated[@SystemTime >= '", WindowsEventEvidenceService.BuildQuery(first));

        // Once a record id is saved and the creation time matches, the cursor comes back unchanged
        // with no warning, and the query asks only for higher record ids.
        var saved = first with { RecordId = 4711 };
        Assert.Equal((saved, ""), WindowsEventEvidenceService.ResolveCursor("System", saved, created, now));
        Assert.Equal("*[System[EventRecordID > 4711]]", WindowsEventEvidenceService.BuildQuery(saved));

        // A creation time later than the saved one means the log was cleared, so the cursor drops
        // to record 0 and the warning says so.
        var (reset, warning) = WindowsEventEvidenceService.ResolveCursor("System", saved, created.AddDays(30), now);
        Assert.Equal(0, reset.RecordId);
        Assert.Contains("cleared", warning);
    }
}
