/*
 * Reads the last successful update search and installation times by running a PowerShell script in
 * a child process, then parsing its compressed JSON output. It also reports the wuauserv service
 * state. ScanAsync does not throw. Empty output and any exception both become IsAvailable false
 * with an error message, while the service state is still filled in. RunPowerShellAsync gives up
 * after 15 seconds and returns empty text, and ScanAsync reports that as "no data".
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;
/// <summary>
/// Reads Windows Update history read-only through the Microsoft.Update.Session COM API. The query is executed in a
/// short-lived PowerShell process so the main UI thread and non-STA thread-pool threads never touch a COM object directly.
/// </summary>
public sealed class WindowsUpdateScanner
{
    public async Task<WindowsUpdateSnapshot> ScanAsync()
    {
        try
        {
            // The service state is read before the query so that both the success path and the
            // empty-output path can use it. The catch block reads it again because this variable
            // is out of scope there.
            var serviceStatus = GetWindowsUpdateServiceStatus();
            var json = await RunPowerShellAsync("$ErrorActionPreference = 'Stop';\r\n$session = New-Object -ComObject Microsoft.Update.Session;\r\n$searcher = $session.CreateUpdateSearcher();\r\n[PSCustomObject]@{\r\n    LastSearchSuccessDate = $searcher.LastSearchSuccessDate;\r\n    LastInstallationSuccessDate = $searcher.LastInstallationSuccessDate;\r\n} | ConvertTo-Json -Compress");
            if (string.IsNullOrWhiteSpace(json))
            {
                return new WindowsUpdateSnapshot { IsAvailable = false, Error = "Windows Update COM query returned no data.", IsUpdateServiceRunning = serviceStatus.IsRunning, UpdateServiceStatus = serviceStatus.Status };
            }

            // Parse throws on malformed output, and the catch below turns that into an unavailable
            // result. The using statement releases the document's pooled buffers.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return new WindowsUpdateSnapshot
            {
                IsAvailable = true,
                LastSearchSuccessTime = GetDateTime(root, "LastSearchSuccessDate"),
                LastSuccessfulUpdateTime = GetDateTime(root, "LastInstallationSuccessDate"),
                IsUpdateServiceRunning = serviceStatus.IsRunning,
                UpdateServiceStatus = serviceStatus.Status
            };
        }
        catch (Exception ex)
        {
            var serviceStatus = GetWindowsUpdateServiceStatus();
            return new WindowsUpdateSnapshot { IsAvailable = false, Error = ex.Message, IsUpdateServiceRunning = serviceStatus.IsRunning, UpdateServiceStatus = serviceStatus.Status };
        }
    }

    /// <summary>
    /// Any exception, for example one raised because the service cannot be opened, maps to (false,
    /// "Unknown"). Otherwise Status is the enum name, such as "Running" or "Stopped".
    /// </summary>
    private static ServiceStatusResult GetWindowsUpdateServiceStatus()
    {
        try
        {
            using var service = new ServiceController("wuauserv");
            return new ServiceStatusResult(service.Status == ServiceControllerStatus.Running, service.Status.ToString());
        }
        catch
        {
            return new ServiceStatusResult(false, "Unknown");
        }
    }

    private static async Task<string> RunPowerShellAsync(string command)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is used.
        // This also avoids quoting problems with the multi-line script and its quotes.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encoded}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo);
        if (process is null) return "";
        // Both pipes are drained before the wait starts, so the child cannot stall on a full
        // output buffer and look like a timeout.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        var waitTask = process.WaitForExitAsync();
        // On timeout, Kill(true) ends the whole process tree, and any error while killing is
        // ignored. The empty string returned then becomes the "returned no data" result.
        if (await Task.WhenAny(waitTask, Task.Delay(TimeSpan.FromSeconds(15))) != waitTask)
        {
            try { if (!process.HasExited) process.Kill(true); } catch { }
            return "";
        }
        var output = await outputTask;
        // Standard error is drained but discarded. A failing script therefore shows only through
        // whatever standard output holds, and ScanAsync treats blank output as no data.
        await errorTask;
        return output.Trim();
    }

    /// <summary>
    /// Returns null when the property is missing, is not a JSON string (a JSON null, for example),
    /// or is blank. Otherwise the parsing is handed to BsodScanner.ParsePowerShellDate.
    /// </summary>
    private static DateTime? GetDateTime(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value)) return null;
        if (value.ValueKind != JsonValueKind.String) return null;
        var text = value.GetString();
        if (string.IsNullOrWhiteSpace(text)) return null;
        return BsodScanner.ParsePowerShellDate(text);
    }

    /// <summary>Small typed result for the Windows Update service state query.</summary>
    private sealed record ServiceStatusResult(bool IsRunning, string Status);
}
