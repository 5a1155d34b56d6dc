using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlleVex.Core.Models;
using AlleVex.Core.Scanners;

namespace AlleVex.Core.Services;

/// <summary>
/// The monitor's live malware watch: on each tick the running processes are judged with ProcessScanner's rules, and every
/// suspicious executable keeps one alert in security-watch-alerts.json (first and last seen, how often, still running or not).
/// </summary>
public sealed class SecurityProcessWatch
{
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public void Tick()
    {
        var suspicious = new ProcessScanner().ScanAsync().GetAwaiter().GetResult().Where(p => p.IsSuspicious).ToList();
        lock (Sync)
        {
            var now = DateTime.Now;
            var previous = new MonitoringModeService().ReadSecurityWatchAlerts().ToDictionary(a => a.AlertId);
            var running = suspicious.GroupBy(AlertId).ToDictionary(g => g.Key, g => g.First());
            var alerts = running.Keys.Union(previous.Keys)
                .Select(id => Alert(id, previous.GetValueOrDefault(id), running.GetValueOrDefault(id), now))
                .OrderByDescending(a => a.LastSeen)
                .ToList();
            Directory.CreateDirectory(MonitoringModeService.GetMonitoringFolder());
            MonitoringModeService.WriteAllText(MonitoringModeService.SecurityWatchAlertsPath, JsonSerializer.Serialize(alerts, JsonOptions));
        }
    }

    // One alert per executable (or per name when the path cannot be read), so a restarted program counts as seen again.
    private static string AlertId(ProcessSnapshot process)
    {
        var key = (process.FilePath.Length > 0 ? process.FilePath : process.Name).ToLowerInvariant();
        return "watch-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();
    }

    // The alert's state after this tick: seen again while running, kept but inactive once the process is gone.
    private static SecurityWatchAlertSnapshot Alert(string id, SecurityWatchAlertSnapshot? earlier, ProcessSnapshot? running, DateTime now) => new()
    {
        AlertId = id,
        FirstSeen = earlier?.FirstSeen ?? now,
        LastSeen = running is null ? earlier!.LastSeen : now,
        SeenCount = (earlier?.SeenCount ?? 0) + (running is null ? 0 : 1),
        ProcessId = running?.ProcessId ?? earlier!.ProcessId,
        ProcessName = running?.Name ?? earlier!.ProcessName,
        FilePath = running?.FilePath ?? earlier!.FilePath,
        CommandLine = running?.CommandLine ?? earlier!.CommandLine,
        ParentProcessName = running?.ParentProcessName ?? earlier!.ParentProcessName,
        Reason = running?.SuspicionReason ?? earlier!.Reason,
        Severity = earlier?.Severity ?? "Warning",
        IsActive = running is not null,
        UserNotified = earlier?.UserNotified ?? false,
        LastNotified = earlier?.LastNotified
    };
}
