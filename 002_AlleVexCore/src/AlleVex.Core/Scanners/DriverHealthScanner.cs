/*
 * Queries WMI Win32_PnPEntity for Plug and Play devices and keeps only the named ones that
 * AnalyzeDevice flags as warnings. Flagged entries are then merged when their normalized name,
 * manufacturer, status and error code match, and the result is sorted by name. If the query
 * throws, the exception is swallowed and whatever was collected before the failure is still
 * grouped and returned. The work runs synchronously and the result comes back as a completed task.
 */
using System.Management;

namespace AlleVex.Core.Scanners;

public sealed class DriverHealthScanner
{
    public Task<IReadOnlyList<Models.DriverIssueSnapshot>> ScanAsync()
    {
        var devices = new List<Models.DriverIssueSnapshot>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, DeviceID, Manufacturer, Status, ConfigManagerErrorCode FROM Win32_PnPEntity");

            using var entities = searcher.Get();
            // Each device object is disposed as soon as its properties have been read.
            foreach (ManagementObject device in entities)
            using (device)
            {
                // Missing properties become empty strings, so the later checks never see null.
                var name = device["Name"]?.ToString()?.Trim() ?? "";
                var deviceId = device["DeviceID"]?.ToString()?.Trim() ?? "";
                var manufacturer = device["Manufacturer"]?.ToString()?.Trim() ?? "";
                var status = device["Status"]?.ToString()?.Trim() ?? "";
                var errorCode = device["ConfigManagerErrorCode"]?.ToString()?.Trim() ?? "";

                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // Devices without a warning are dropped here; only flagged ones reach the grouping
                // step.
                var warning = AnalyzeDevice(name, manufacturer, status, errorCode);

                if (!warning.IsWarning)
                    continue;

                devices.Add(new Models.DriverIssueSnapshot
                {
                    Name = name,
                    DeviceId = deviceId,
                    Manufacturer = manufacturer,
                    Status = status,
                    ConfigManagerErrorCode = errorCode,
                    IsWarning = true,
                    WarningReason = warning.Reason
                });
            }
        }
        catch
        {
            // Keep diagnostics resilient if WMI class access is restricted.
        }

        // The key is trimmed and lowercased and leaves out DeviceId, so "Intel " and "intel"
        // entries for the same device name merge even with different IDs.
        var deduped = devices
            .GroupBy(d => new
            {
                Name = Normalize(d.Name),
                Manufacturer = Normalize(d.Manufacturer),
                Status = Normalize(d.Status),
                ErrorCode = Normalize(d.ConfigManagerErrorCode)
            })
            .Select(g =>
            {
                // The first entry stands for its group; with three matches, DeviceId becomes "3
                // matching devices grouped" and the reason gains "Grouped 3 duplicate/similar
                // entries."
                var first = g.First();
                var count = g.Count();

                return new Models.DriverIssueSnapshot
                {
                    Name = first.Name,
                    DeviceId = count > 1
                        ? $"{count} matching devices grouped"
                        : first.DeviceId,
                    Manufacturer = first.Manufacturer,
                    Status = first.Status,
                    ConfigManagerErrorCode = first.ConfigManagerErrorCode,
                    IsWarning = first.IsWarning,
                    WarningReason = count > 1
                        ? $"{first.WarningReason} Grouped {count} duplicate/similar entries."
                        : first.WarningReason
                };
            })
            .OrderBy(d => d.Name)
            .ToList();

        return Task.FromResult<IReadOnlyList<Models.DriverIssueSnapshot>>(deduped);
    }

    private sealed record DriverWarning(bool IsWarning, string Reason);

    /// <summary>
    /// The checks run in order and the first match wins. A degraded Intel XTU device with code 0
    /// would otherwise fall through to the generic status message.
    /// </summary>
    private static DriverWarning AnalyzeDevice(
        string name,
        string manufacturer,
        string status,
        string errorCode)
    {
        // Known Intel XTU degraded state: still reported, with a milder explanation.
        if (IsKnownLowRiskDegradedDevice(name, manufacturer, status, errorCode))
        {
            return new DriverWarning(
                true,
                "Device reports degraded state. This is often non-critical for Intel tuning/utility components, but should be checked if stability issues exist.");
        }

        // Non-numeric codes fail TryParse and fall through to the status check; a code of "22"
        // gives "Device Manager reports ConfigManagerErrorCode 22."
        if (!string.IsNullOrWhiteSpace(errorCode) &&
            int.TryParse(errorCode, out var parsedCode) &&
            parsedCode != 0)
        {
            return new DriverWarning(
                true,
                $"Device Manager reports ConfigManagerErrorCode {parsedCode}.");
        }

        // An empty status is not treated as a problem; any other value besides OK
        // (case-insensitive), such as "Error", becomes the reason.
        if (!string.IsNullOrWhiteSpace(status) &&
            !status.Equals("OK", StringComparison.OrdinalIgnoreCase))
        {
            return new DriverWarning(
                true,
                $"Device status is {status}.");
        }

        // A false result makes ScanAsync skip the device.
        return new DriverWarning(false, "");
    }

    private static bool IsKnownLowRiskDegradedDevice(
        string name,
        string manufacturer,
        string status,
        string errorCode)
    {
        // All four conditions must hold, and the error code must be exactly the string "0".
        return name.Contains("XTU", StringComparison.OrdinalIgnoreCase) &&
               manufacturer.Contains("Intel", StringComparison.OrdinalIgnoreCase) &&
               status.Equals("Degraded", StringComparison.OrdinalIgnoreCase) &&
               errorCode == "0";
    }

    private static string Normalize(string? value)
    {
        // Null or whitespace becomes an empty string, so missing values group together.
        return string.IsNullOrWhiteSpace(value)
            ? ""
            : value.Trim().ToLowerInvariant();
    }
}
