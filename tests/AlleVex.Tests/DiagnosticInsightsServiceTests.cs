/*
 * Checks DiagnosticInsightsService.BuildAndPersist on three inputs. The first is the score and
 * issue trend between two consecutive reports. The second is how startup entries become disable
 * actions, with security items protected. The third is how monitor samples read from the ring
 * buffer become resource spikes.
 */
using System.Text.Json;
using AlleVex.Core.Models;
using AlleVex.Core.Services;

namespace AlleVex.Tests;

// BuildAndPersist reads the monitoring store and writes the machine-wide baseline, so these tests run one at a time.
[Collection("Monitoring store")]
public class DiagnosticInsightsServiceTests
{
    [Fact]
    public void A_second_scan_is_compared_with_the_first_scans_baseline()
    {
        // Removing the baseline makes the first call a first scan, so it has no previous scan to
        // compare with.
        File.Delete(DiagnosticInsightsService.GetBaselinePath());
        var service = new DiagnosticInsightsService();

        var first = service.BuildAndPersist(new HealthReport { HealthScore = 90, Issues = [Issue(HealthSeverity.Warning, "Low disk space"), Issue(HealthSeverity.Info, "Note")] });
        var second = service.BuildAndPersist(new HealthReport { HealthScore = 70, Issues = [Issue(HealthSeverity.Critical, "WHEA errors"), Issue(HealthSeverity.Info, "Note")] });

        Assert.False(first.Trend.HasPreviousScan);
        Assert.True(File.Exists(DiagnosticInsightsService.GetBaselinePath()));
        Assert.True(second.Trend.HasPreviousScan);
        // ScoreDelta is current minus previous: 70 - 90 = -20.
        Assert.Equal((90, 70, -20), (second.Trend.PreviousScore, second.Trend.CurrentScore, second.Trend.ScoreDelta));
        // WHEA errors is the one new critical issue. Low disk space is missing from the second
        // report and counts as the one resolved issue. Note is in both reports, so it adds
        // nothing.
        Assert.Equal((1, 0, 1), (second.Trend.NewCriticalIssues, second.Trend.NewWarningIssues, second.Trend.ResolvedIssues));
        Assert.Contains("90 -> 70", second.Trend.Summary);
    }

    [Fact]
    public void Startup_items_carry_the_target_StartupActionService_parses_and_security_items_are_protected()
    {
        var report = new HealthReport
        {
            StartupEntries =
            [
                new StartupEntrySnapshot { Name = "Updater", Command = @"C:\Apps\updater.exe", Source = "HKCU Run" },
                new StartupEntrySnapshot { Name = "SecurityHealth", Command = @"%windir%\system32\SecurityHealthSystray.exe", Source = "HKLM Run" }
            ]
        };

        var items = new DiagnosticInsightsService().BuildAndPersist(report).StartupImpact;

        var updater = items.Single(i => i.Name == "Updater");
        // The action target joins hive, Run key path and value name with '|', so an HKCU Run entry
        // named Updater maps to the HKCU Run key with value Updater.
        Assert.Equal(("RegistryRun", @"HKCU|Software\Microsoft\Windows\CurrentVersion\Run|Updater"), (updater.ActionKind, updater.ActionTarget));
        Assert.True(updater.CanDisable && !updater.IsProtected);
        var security = items.Single(i => i.Name == "SecurityHealth");
        // The SecurityHealth tray entry is marked protected and therefore cannot be disabled.
        Assert.True(security.IsProtected && !security.CanDisable);
    }

    [Fact]
    public void Monitor_samples_over_the_thresholds_become_resource_spikes()
    {
        // Clearing history and starting a session gives a fresh session; the hand-written samples
        // below reuse its id.
        var monitor = new MonitoringModeService();
        monitor.ClearHistory();
        monitor.StartSession("WindowsService");
        var sessionId = monitor.CaptureSingleSample("WindowsService").SessionId;
        var now = DateTime.Now;
        // Overwrites the ring buffer with one JSON sample per line: a CPU peak of 97%, a RAM low
        // of 0.4 GB free, and a calm sample.
        File.WriteAllLines(MonitoringModeService.GetRingBufferPath(), new[]
        {
            new MonitoringTelemetrySnapshot { SessionId = sessionId, Timestamp = now.AddSeconds(-10), CpuUsagePercent = 97, AvailableRamGb = 6, TopCpuProcess = "stress (95%)" },
            new MonitoringTelemetrySnapshot { SessionId = sessionId, Timestamp = now.AddSeconds(-5), CpuUsagePercent = 20, AvailableRamGb = 0.4, TopMemoryProcess = "leaky (9000 MB)" },
            new MonitoringTelemetrySnapshot { SessionId = sessionId, Timestamp = now, CpuUsagePercent = 15, AvailableRamGb = 6 }
        }.Select(sample => JsonSerializer.Serialize(sample)));
        monitor.StartSession("WindowsService");

        var spikes = new DiagnosticInsightsService().BuildAndPersist(new HealthReport()).ResourceSpikes;

        // Only the two samples past a threshold become spikes, and the calm 15% sample yields
        // none. The assert fixes the order as RAM then CPU, the reverse of the sample order.
        Assert.Equal([("RAM", "0.4 GB free", "leaky (9000 MB)"), ("CPU", "97%", "stress (95%)")], spikes.Select(s => (s.Category, s.Value, s.ProcessName)));
    }

    private static HealthIssue Issue(HealthSeverity severity, string title) => new() { Severity = severity, Title = title };
}
