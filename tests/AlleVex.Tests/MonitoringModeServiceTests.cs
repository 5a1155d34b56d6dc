/*
 * Tests MonitoringModeService's session bookkeeping and its ring buffer of telemetry, a file
 * holding one JSON snapshot per line. A session counts as abrupt until MarkCleanExit is called.
 * The next instance reports this through WasPreviousSessionAbrupt and ReadLastSession. Sampling,
 * trimming, damaged lines and ClearHistory are checked through the file the service writes. Some
 * tests call ClearHistory first or write the buffer directly, since other runs leave samples
 * behind.
 */
using System.Text.Json;
using AlleVex.Core.Models;
using AlleVex.Core.Services;

namespace AlleVex.Tests;

// The monitoring store is one machine-wide folder, so every test that touches it runs in this collection, one at a time.
[CollectionDefinition("Monitoring store", DisableParallelization = true)]
public class MonitoringStoreCollection;

[Collection("Monitoring store")]
public class MonitoringModeServiceTests
{
    [Fact]
    public void An_unclean_session_is_reported_abrupt_by_the_next_start_until_one_ends_cleanly()
    {
        var incidentId = "incident-test-" + Guid.NewGuid().ToString("N");
        var first = new MonitoringModeService();
        first.StartSession("WindowsService");
        // Samples are 1.1 seconds apart so that each after the first has an interval to compute a
        // CPU share from; the first has none and stays null.
        var samples = Enumerable.Range(0, 3).Select(_ => { Thread.Sleep(1100); return first.CaptureSingleSample("WindowsService"); }).ToList();
        // A unique incident id lets the saved files be found and removed at the end.
        first.SaveIncidentReport(incidentId, "{}", "text");

        Assert.Null(samples[0].CpuUsagePercent);
        Assert.All(samples.Skip(1), s => Assert.NotNull(s.CpuUsagePercent));
        Assert.All(samples.Skip(1), s => Assert.True(s.RamUsageGb > 0 && s.AvailableRamGb > 0));
        Assert.NotEmpty(samples[2].TopProcessMemory);
        Assert.NotEqual("", samples[2].TopCpuProcess);

        // A new instance, with no MarkCleanExit in between, sees the first session as abrupt;
        // StartSession then records that session's last sample.
        var restarted = new MonitoringModeService();
        Assert.True(restarted.WasPreviousSessionAbrupt());
        restarted.StartSession("WindowsService");
        var last = restarted.ReadLastSession();
        Assert.True(last.TelemetryEndedAbruptly);
        Assert.False(last.LastSessionEndedCleanly);
        Assert.Equal(samples[2].Timestamp, last.LastSampleBeforeShutdown?.Timestamp);
        // The recent samples are exactly the three from the first session, in order.
        Assert.Equal(samples.Select(s => s.Timestamp), restarted.ReadRecentSamples().Select(s => s.Timestamp));

        restarted.CaptureSingleSample("WindowsService");
        // A sample taken after MarkCleanExit still leaves the session counted as clean by the next
        // instance.
        restarted.MarkCleanExit();
        restarted.CaptureSingleSample("WindowsService");
        Assert.False(new MonitoringModeService().WasPreviousSessionAbrupt());

        // ClearHistory empties the ring buffer but keeps incident files, which are checked and
        // then deleted one by one.
        restarted.ClearHistory();
        Assert.Empty(new MonitoringModeService().ReadRecentSamples());
        foreach (var saved in new[] { incidentId + ".json", incidentId + ".txt" })
        {
            Assert.True(File.Exists(Path.Combine(MonitoringModeService.GetIncidentFolder(), saved)));
            File.Delete(Path.Combine(MonitoringModeService.GetIncidentFolder(), saved));
        }
    }

    [Fact]
    public void A_sample_taken_before_any_session_leaves_no_session_behind()
    {
        var service = new MonitoringModeService();
        // Clearing first removes samples left by other tests from the shared buffer.
        service.ClearHistory();

        var sample = service.CaptureSingleSample("PipelineTest");

        Assert.Contains(service.ReadRecentSamples(), s => s.Timestamp == sample.Timestamp && s.Source == "PipelineTest");
        // Sampling with no session started still records the sample but leaves no session that
        // reads as abrupt.
        Assert.False(new MonitoringModeService().WasPreviousSessionAbrupt());
    }

    [Fact]
    public void The_ring_buffer_is_trimmed_to_the_newest_samples_once_it_is_full()
    {
        var service = new MonitoringModeService();
        service.StartSession("WindowsService");
        var oldest = DateTime.Now.AddHours(-3);
        // With MaxSamples as N, the file gets N + N/10 lines, five seconds apart; were N 1000,
        // that would be 1100 lines.
        var full = MonitoringModeService.MaxSamples + MonitoringModeService.MaxSamples / 10;
        File.WriteAllLines(MonitoringModeService.GetRingBufferPath(), Enumerable.Range(0, full)
            .Select(i => JsonSerializer.Serialize(new MonitoringTelemetrySnapshot { Timestamp = oldest.AddSeconds(i * 5) })));

        var sample = service.CaptureSingleSample("WindowsService");

        var lines = File.ReadAllLines(MonitoringModeService.GetRingBufferPath()).Where(l => l.Length > 0).ToList();
        Assert.Equal(MonitoringModeService.MaxSamples, lines.Count);
        // One more sample makes N + N/10 + 1 lines, so the buffer is cut to the newest N; the
        // first kept line is index full + 1 − N, which is 101 when N is 1000.
        Assert.Equal(oldest.AddSeconds((full + 1 - MonitoringModeService.MaxSamples) * 5), JsonSerializer.Deserialize<MonitoringTelemetrySnapshot>(lines[0])!.Timestamp);
        Assert.Equal(sample.Timestamp, JsonSerializer.Deserialize<MonitoringTelemetrySnapshot>(lines[^1])!.Timestamp);
        service.CaptureSingleSample("WindowsService");
        // The next sample is not trimmed back to N: it is appended, leaving N + 1 lines.
        Assert.Equal(MonitoringModeService.MaxSamples + 1, File.ReadAllLines(MonitoringModeService.GetRingBufferPath()).Length);
    }

    [Fact]
    public void A_damaged_last_line_is_skipped_and_sampling_goes_on()
    {
        var service = new MonitoringModeService();
        service.ClearHistory();
        service.StartSession("WindowsService");
        var samples = new[] { service.CaptureSingleSample("WindowsService"), service.CaptureSingleSample("WindowsService") };
        // Appends a line cut off mid-JSON with no newline, as a write stopped partway would leave
        // it.
        File.AppendAllText(MonitoringModeService.GetRingBufferPath(), "{\"Timestamp\":\"2026-12-");

        var restarted = new MonitoringModeService();
        restarted.StartSession("WindowsService");
        // The cut-off line is skipped by ReadRecentSamples and by the last-session record, which
        // still points at the second real sample.
        Assert.Equal(samples.Select(s => s.Timestamp), restarted.ReadRecentSamples().Select(s => s.Timestamp));
        Assert.Equal(samples[1].Timestamp, restarted.ReadLastSession().LastSampleBeforeShutdown?.Timestamp);

        var next = restarted.CaptureSingleSample("WindowsService");
        var ring = File.ReadAllLines(MonitoringModeService.GetRingBufferPath());
        // The next sample ends up as a readable last line of its own, not joined to the damaged
        // fragment.
        Assert.Equal(next.Timestamp, JsonSerializer.Deserialize<MonitoringTelemetrySnapshot>(ring[^1])!.Timestamp);
    }
}
