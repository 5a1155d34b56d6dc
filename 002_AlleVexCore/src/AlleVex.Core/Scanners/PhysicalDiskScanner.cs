/*
 * Lists physical disks by querying MSFT_PhysicalDisk through WMI and turns each numeric code into
 * text, keeping the raw code when no mapping exists. A disk is flagged when its health is Warning
 * or Unhealthy, or when any operational status is in FailingOperationalStates; the reason names
 * each cause. A failure anywhere in the query ends the scan with the disks read so far, which is
 * an empty list when the namespace is missing.
 */
using System.Management;
using AlleVex.Core.HardwareValidation;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

/// <summary>
/// Reads MSFT_PhysicalDisk from Windows Storage Management and turns its codes into the names Get-PhysicalDisk shows.
/// </summary>
public sealed class PhysicalDiskScanner
{
    private static readonly Dictionary<string, string> HealthNames = new()
    {
        ["0"] = "Healthy", ["1"] = "Warning", ["2"] = "Unhealthy", ["5"] = "Unknown"
    };

    private static readonly Dictionary<string, string> MediaNames = new()
    {
        ["0"] = "Unspecified", ["3"] = "HDD", ["4"] = "SSD", ["5"] = "SCM"
    };

    /// <summary>
    /// Indexed by the BusType code, so the order must match the codes: 11 is SATA and 17 is NVMe.
    /// </summary>
    private static readonly string[] BusNames =
    [
        "Unknown", "SCSI", "ATAPI", "ATA", "1394", "SSA", "Fibre Channel", "USB", "RAID", "iSCSI", "SAS", "SATA",
        "SD", "MMC", "Virtual", "File Backed Virtual", "Storage Spaces", "NVMe"
    ];

    /// <summary>
    /// Indexed by the operational status code: 2 is OK and 5 is Predictive Failure.
    /// </summary>
    private static readonly string[] OperationalNames =
    [
        "Unknown", "Other", "OK", "Degraded", "Stressed", "Predictive Failure", "Error", "Non-Recoverable Error",
        "Starting", "Stopping", "Stopped", "In Service", "No Contact", "Lost Communication", "Aborted", "Dormant",
        "Supporting Entity in Error", "Completed", "Power Mode"
    ];

    /// <summary>
    /// Compared with names, not codes, so each entry must match an OperationalNames string exactly.
    /// </summary>
    private static readonly HashSet<string> FailingOperationalStates =
    [
        "Degraded", "Stressed", "Predictive Failure", "Error", "Non-Recoverable Error", "No Contact", "Lost Communication",
        "Aborted", "Supporting Entity in Error"
    ];

    public Task<IReadOnlyList<PhysicalDiskSnapshot>> ScanAsync()
    {
        var results = new List<PhysicalDiskSnapshot>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT FriendlyName, SerialNumber, MediaType, BusType, Size, HealthStatus, OperationalStatus FROM MSFT_PhysicalDisk");

            using var disks = searcher.Get();
            foreach (ManagementObject item in disks)
            using (item)
            {
                var health = Name(HealthNames, item["HealthStatus"]);
                // OperationalStatus can hold several codes, which are split on commas. A code in
                // range becomes its name and anything else is kept as it is. For "2,5" the list is
                // OK, Predictive Failure, and the disk is flagged.
                var operational = StorageValidationTest.FormatWmiValue(item["OperationalStatus"])
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(code => int.TryParse(code, out var value) && value >= 0 && value < OperationalNames.Length ? OperationalNames[value] : code)
                    .ToList();
                var failing = operational.Where(FailingOperationalStates.Contains).ToList();
                var unhealthy = health is "Warning" or "Unhealthy";

                // An out-of-range or non-numeric BusType keeps its raw text, and a missing one
                // becomes "Unknown". Size converts bytes to GiB at two decimals, so 500107862016
                // gives 465.76, and a null Size gives 0. Empty reason parts are dropped before
                // joining.
                results.Add(new PhysicalDiskSnapshot
                {
                    FriendlyName = item["FriendlyName"]?.ToString()?.Trim() ?? "",
                    SerialNumber = item["SerialNumber"]?.ToString()?.Trim() ?? "",
                    MediaType = Name(MediaNames, item["MediaType"]),
                    BusType = int.TryParse(item["BusType"]?.ToString(), out var bus) && bus >= 0 && bus < BusNames.Length ? BusNames[bus] : item["BusType"]?.ToString() ?? "Unknown",
                    SizeGb = Math.Round(Convert.ToDouble(item["Size"] ?? 0) / 1024 / 1024 / 1024, 2),
                    HealthStatus = health,
                    OperationalStatus = string.Join(", ", operational),
                    IsWarning = unhealthy || failing.Count > 0,
                    WarningReason = string.Join(" ", new[]
                    {
                        unhealthy ? $"Windows reports the disk health as {health}." : "",
                        failing.Count > 0 ? $"Operational status: {string.Join(", ", failing)}." : ""
                    }.Where(text => text.Length > 0))
                });
            }
        }
        catch
        {
            // Windows Storage Management exists on Windows only.
        }

        return Task.FromResult<IReadOnlyList<PhysicalDiskSnapshot>>(results);
    }

    /// <summary>
    /// An unmapped code returns its own text, and a null or empty code returns "Unknown": MediaType
    /// 4 gives SSD, and 7 gives "7".
    /// </summary>
    private static string Name(Dictionary<string, string> names, object? code)
    {
        var text = code?.ToString() ?? "";
        return names.GetValueOrDefault(text, text.Length > 0 ? text : "Unknown");
    }
}
