/*
 * Runs HealthReportService.CreateReportAsync on the real user folders and monitoring store. One
 * test scans a clean machine, then plants suspicious files and starts a copied program from
 * Downloads. It checks threats, issues, a lower security score and the trend against the clean
 * scan. The other test shows that simulator output is informational and outside the security
 * score. It also shows that recent live-watch alerts keep their severity, while one last seen
 * three days earlier is left out.
 */
using System.Diagnostics;
using System.Text.Json;
using AlleVex.Core.Models;
using AlleVex.Core.Services;

namespace AlleVex.Tests;

/// <summary>
/// Shares the monitoring store collection, so it never runs alongside tests that rewrite the
/// baseline or the alert file.
/// </summary>
[Collection("Monitoring store")]
public class HealthReportServiceTests
{
    [Fact]
    public async Task A_scan_reports_threats_in_the_user_folders_and_a_process_from_Downloads_and_compares_with_the_last_scan()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // A system process name placed in Downloads, a script in temp and a program in Downloads
        // must each be flagged; random suffixes keep the paths unique.
        var fakeSystemName = Path.Combine(downloads, "svchost.exe");
        var script = Path.Combine(Path.GetTempPath(), $"update-{Guid.NewGuid():N}.ps1");
        // "tool-" plus eight hex characters gives the 13 characters kept.
        var program = Path.Combine(downloads, $"tool-{Guid.NewGuid():N}"[..13]);
        var service = new HealthReportService();

        // The clean report is the previous scan for the trend asserts, and it must not yet mention
        // any of the three paths.
        var clean = await service.CreateReportAsync();
        Assert.DoesNotContain(clean.Issues, i => new[] { fakeSystemName, script, program }.Any(i.Description.Contains));

        Directory.CreateDirectory(downloads);
        File.WriteAllBytes(fakeSystemName, new byte[4096]);
        File.WriteAllText(script, "powershell -nop -w hidden -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQAKQA=\nInvoke-WebRequest http://example.invalid/p.exe -OutFile $env:TEMP\\p.exe; Start-Process $env:TEMP\\p.exe");
        // Copies /bin/sleep so a real process runs from Downloads. The argument 60 keeps it alive
        // through the scan, and this step needs a Unix system.
        File.Copy("/bin/sleep", program);
        using var fromDownloads = Process.Start(program, "60");
        try
        {
            var report = await service.CreateReportAsync();

            Assert.Contains(report.FileThreats, t => t.FilePath == fakeSystemName && t.IsSuspicious);
            Assert.Contains(report.FileThreats, t => t.FilePath == script && t.IsSuspicious);
            Assert.Contains(report.Issues, i => i.Severity >= HealthSeverity.Warning && i.Description.Contains(fakeSystemName));
            Assert.Contains(report.Issues, i => i.Severity >= HealthSeverity.Warning && i.Description.Contains(script));
            Assert.Contains(report.Processes, p => p.ProcessId == fromDownloads.Id && p.IsSuspicious);
            Assert.True(report.Scores.Security < clean.Scores.Security, $"{report.Scores.Security} vs {clean.Scores.Security}");
            Assert.True(report.DiagnosticInsights.Trend.HasPreviousScan);
            Assert.Equal(clean.HealthScore, report.DiagnosticInsights.Trend.PreviousScore);
            // ScoreDelta must equal this report's score minus the clean scan's score.
            Assert.Equal(report.HealthScore - clean.HealthScore, report.DiagnosticInsights.Trend.ScoreDelta);
        }
        finally
        {
            // Kills the program and waits for it to exit before its file is deleted below.
            fromDownloads.Kill();
            fromDownloads.WaitForExit();
            foreach (var file in new[] { fakeSystemName, script, program }) File.Delete(file);
        }
    }

    [Fact]
    public async Task Self_test_output_is_informational_and_kept_out_of_the_score_while_live_alerts_keep_their_severity()
    {
        var simulator = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "AlleVexThreatSimulator");
        var alertsPath = Path.Combine(MonitoringModeService.GetMonitoringFolder(), "security-watch-alerts.json");
        var service = new HealthReportService();
        var clean = await service.CreateReportAsync();

        // Files under the AlleVexThreatSimulator folder in Downloads must show as Info self-test
        // items and raise SelfTestDetection while leaving Security unchanged.
        Directory.CreateDirectory(Path.Combine(simulator, "run-1"));
        File.WriteAllBytes(Path.Combine(simulator, "run-1", "beacon.exe"), new byte[2048]);
        Directory.CreateDirectory(MonitoringModeService.GetMonitoringFolder());
        // Three alerts: an active critical one, an inactive warning from two hours ago that is
        // still reported, and a critical one three days old that the report leaves out.
        File.WriteAllText(alertsPath, JsonSerializer.Serialize(new[]
        {
            new SecurityWatchAlertSnapshot { AlertId = "a", ProcessName = "dropper", Severity = "Critical", LastSeen = DateTime.Now, IsActive = true },
            new SecurityWatchAlertSnapshot { AlertId = "b", ProcessName = "updater", Severity = "Warning", LastSeen = DateTime.Now.AddHours(-2), IsActive = false },
            new SecurityWatchAlertSnapshot { AlertId = "c", ProcessName = "old", Severity = "Critical", LastSeen = DateTime.Now.AddDays(-3), IsActive = false }
        }));
        try
        {
            var report = await service.CreateReportAsync();

            Assert.Contains(report.Issues, i => i.Severity == HealthSeverity.Info && i.Title == "Self-test item artifact: beacon.exe");
            Assert.Equal(clean.Scores.Security, report.Scores.Security);
            Assert.True(report.Scores.SelfTestDetection > clean.Scores.SelfTestDetection);
            Assert.Contains(report.Issues, i => i.Severity == HealthSeverity.Critical && i.Title == "Live malware warning: dropper");
            Assert.Contains(report.Issues, i => i.Severity == HealthSeverity.Warning && i.Title == "Live malware warning: updater");
            Assert.DoesNotContain(report.Issues, i => i.Title == "Live malware warning: old");
        }
        finally
        {
            // Removes the simulator tree and the alert file so later scans start clean.
            Directory.Delete(simulator, true);
            File.Delete(alertsPath);
        }
    }
}
