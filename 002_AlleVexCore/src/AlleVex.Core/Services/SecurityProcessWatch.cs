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
            var seen = new Dictionary<string, SecurityWatchAlertSnapshot>();
            foreach (var process in suspicious)
            {
                var id = AlertId(process);
                if (seen.ContainsKey(id)) continue;
                previous.TryGetValue(id, out var earlier);
                seen[id] = new SecurityWatchAlertSnapshot
                {
                    AlertId = id,
                    FirstSeen = earlier?.FirstSeen ?? now,
                    LastSeen = now,
                    SeenCount = (earlier?.SeenCount ?? 0) + 1,
                    ProcessId = process.ProcessId,
                    ProcessName = process.Name,
                    FilePath = process.FilePath,
                    CommandLine = process.CommandLine,
                    ParentProcessName = process.ParentProcessName,
                    Reason = process.SuspicionReason,
                    IsActive = true,
                    UserNotified = earlier?.UserNotified ?? false,
                    LastNotified = earlier?.LastNotified
                };
            }

            var alerts = seen.Values
                .Concat(previous.Values.Where(a => !seen.ContainsKey(a.AlertId)).Select(a => a.IsActive ? Inactive(a) : a))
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

    private static SecurityWatchAlertSnapshot Inactive(SecurityWatchAlertSnapshot alert) => new()
    {
        AlertId = alert.AlertId,
        FirstSeen = alert.FirstSeen,
        LastSeen = alert.LastSeen,
        SeenCount = alert.SeenCount,
        ProcessId = alert.ProcessId,
        ProcessName = alert.ProcessName,
        FilePath = alert.FilePath,
        CommandLine = alert.CommandLine,
        ParentProcessName = alert.ParentProcessName,
        Reason = alert.Reason,
        Severity = alert.Severity,
        IsActive = false,
        UserNotified = alert.UserNotified,
        LastNotified = alert.LastNotified
    };
}
