/*
 * Scores how likely RAM, CPU, GPU, storage and power delivery are behind system instability, using
 * memory-module and BIOS data it reads itself through WMI plus event, temperature, driver and disk
 * snapshots that the caller supplies. Each category has an integer score and an evidence list. A
 * rule that matches adds a fixed amount and one explanatory sentence, however many events
 * triggered it. A separate list collects reasons not to blame the power supply. Scores are clamped
 * when the result is built, and a WMI failure leaves the modules empty and the BIOS fields at
 * "Unable to verify" instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

/// <summary>
/// Keeps no state, so one instance can run several scans at once.
/// </summary>
public sealed class HardwareDiagnosticsScanner
{
    /// <summary>
    /// Runs the blocking WMI queries and event counting on the thread pool so that callers can
    /// await the result.
    /// </summary>
    public Task<HardwareDiagnosticsSnapshot> ScanAsync(
        SystemSnapshot system,
        IReadOnlyList<EventLogSnapshot> events,
        IReadOnlyList<TemperatureSnapshot> temperatures,
        IReadOnlyList<DriverIssueSnapshot> driverIssues,
        IReadOnlyList<PhysicalDiskSnapshot> physicalDisks)
    {
        return Task.Run(() => Scan(system, events, temperatures, driverIssues, physicalDisks));
    }

    private static HardwareDiagnosticsSnapshot Scan(
        SystemSnapshot system,
        IReadOnlyList<EventLogSnapshot> events,
        IReadOnlyList<TemperatureSnapshot> temperatures,
        IReadOnlyList<DriverIssueSnapshot> driverIssues,
        IReadOnlyList<PhysicalDiskSnapshot> physicalDisks)
    {
        // Both WMI reads come before any scoring and never throw, so the scoring below always
        // runs, even with no module data.
        var memoryModules = ReadMemoryModules();
        var (biosVersion, biosReleaseDate) = ReadBiosInfo();

        var ramEvidence = new List<string>();
        var cpuEvidence = new List<string>();
        var gpuEvidence = new List<string>();
        var storageEvidence = new List<string>();
        var powerEvidence = new List<string>();
        var evidenceAgainstPower = new List<string>();

        // Scores start at zero and only ever increase; the amounts added here are the only way
        // they change.
        var ram = 0;
        var cpu = 0;
        var gpu = 0;
        var storage = 0;
        var power = 0;

        // For example, four modules add 15 to ram; three or fewer add nothing.
        if (memoryModules.Count >= 4)
        {
            ram += 15;
            ramEvidence.Add("Four or more memory modules appear to be installed. This can reduce memory-controller stability margins when XMP/EXPO is active.");
        }

        // A module reporting 0 for either speed is skipped, because ToInt returns 0 for a missing
        // or unparsable value; Configured 3600 against Speed 3200 adds 20.
        if (memoryModules.Any(m => m.ConfiguredClockSpeedMhz > 0 && m.SpeedMhz > 0 && m.ConfiguredClockSpeedMhz > m.SpeedMhz))
        {
            ram += 20;
            ramEvidence.Add("Configured memory speed appears above module-reported speed. This may indicate an XMP/EXPO or overclocked profile.");
        }

        // WHEA: CPU/RAM/power confidence only. Do NOT add GPU.
        var whea = events.Count(e =>
            e.ProviderName.Contains("WHEA", StringComparison.OrdinalIgnoreCase));

        // The score rises by a flat 25/20 whether there is one WHEA event or fifty; the count only
        // appears in the evidence text.
        if (whea > 0)
        {
            cpu += 25;
            ram += 20;
            cpuEvidence.Add($"{whea} WHEA hardware event(s) found. WHEA can indicate CPU, RAM, PCIe or motherboard instability depending on details.");
            ramEvidence.Add("WHEA evidence exists and should be checked for memory/cache/controller wording.");
            evidenceAgainstPower.Add("WHEA evidence exists, so PSU should not be concluded by exclusion until CPU/RAM/PCIe are checked.");
        }

        // Display/TDR/GPU task reset evidence. EventID 4101 is Display Driver TDR.
        var displayEvents = events.Count(e => !e.Level.Contains("Information", StringComparison.OrdinalIgnoreCase) && (
            (e.EventId == 4101 && e.ProviderName.Contains("Display", StringComparison.OrdinalIgnoreCase)) ||
            e.ProviderName.Contains("Display", StringComparison.OrdinalIgnoreCase) ||
            e.Message.Contains("ROOT\\DISPLAY", StringComparison.OrdinalIgnoreCase)));

        // A flat 30 for any count; Information-level entries were excluded by the filter above.
        if (displayEvents > 0)
        {
            gpu += 30;
            gpuEvidence.Add($"{displayEvents} display/GPU driver event(s) found.");
            evidenceAgainstPower.Add("GPU driver reset evidence exists, which can explain crashes better than PSU in some cases.");
        }

        // A GPU reading is recognised only by "GPU" in its source name.
        if (temperatures.Any(t => t.Source.Contains("GPU", StringComparison.OrdinalIgnoreCase) && t.IsWarning))
        {
            gpu += 15;
            gpuEvidence.Add("GPU temperature warning was observed.");
        }

        // IsRelevantStorageEvent decides per event which provider rules apply.
        var storageEvents = events.Count(IsRelevantStorageEvent);
        if (storageEvents > 0)
        {
            storage += 25;
            storageEvidence.Add($"{storageEvents} relevant Disk/NTFS/Storport warning/error event(s) found. Informational storage events are ignored.");
        }

        if (physicalDisks.Any(d => d.IsWarning))
        {
            storage += 30;
            storageEvidence.Add("Windows reported one or more physical disk warnings.");
        }

        // 41/6008 may indicate abrupt shutdown, but do not call PSU without support.
        var unexpectedShutdown = events.Count(e =>
            (e.EventId == 41 && e.ProviderName.Contains("Kernel-Power", StringComparison.OrdinalIgnoreCase)) ||
            (e.EventId == 6008 && e.ProviderName.Contains("EventLog", StringComparison.OrdinalIgnoreCase)));

        // This is the only place that adds to power without a matching temperature or WHEA reason,
        // so power alone never exceeds 25 here.
        if (unexpectedShutdown > 0)
        {
            power += 20;
            powerEvidence.Add($"{unexpectedShutdown} Kernel-Power/EventLog unexpected shutdown event(s) found. This is crash-cause evidence, not confirmation of PSU failure.");
        }

        // All returns true for an empty list, so with no temperature readings at all the extra 5
        // is still added; for example, two shutdown events and no readings give power 25.
        if (unexpectedShutdown > 0 && temperatures.All(t => !t.IsCritical))
        {
            power += 5;
            powerEvidence.Add("Available temperatures do not show critical overheating around the scan window.");
        }

        // Adds CPU evidence text only and leaves the cpu score unchanged.
        if (driverIssues.Any(d => d.Name.Contains("XTU", StringComparison.OrdinalIgnoreCase)))
        {
            cpuEvidence.Add("Intel XTU component is degraded. This is reported separately and is not automatically treated as CPU failure.");
        }

        // Power delivery is capped at 85 while the other categories are capped at 95; the evidence
        // lists are passed through as built.
        return new HardwareDiagnosticsSnapshot
        {
            MemoryModules = memoryModules,
            BiosVersion = biosVersion,
            BiosReleaseDate = biosReleaseDate,
            RamInstabilityConfidence = Math.Clamp(ram, 0, 95),
            CpuInstabilityConfidence = Math.Clamp(cpu, 0, 95),
            GpuInstabilityConfidence = Math.Clamp(gpu, 0, 95),
            StorageInstabilityConfidence = Math.Clamp(storage, 0, 95),
            PowerDeliveryConfidence = Math.Clamp(power, 0, 85),
            RamEvidence = ramEvidence,
            CpuEvidence = cpuEvidence,
            GpuEvidence = gpuEvidence,
            StorageEvidence = storageEvidence,
            PowerEvidence = powerEvidence,
            EvidenceAgainstPower = evidenceAgainstPower
        };
    }

    /// <summary>
    /// Creates one snapshot per Win32_PhysicalMemory instance. The catch wraps the whole loop, so a
    /// failure partway returns the modules already read rather than an empty list.
    /// </summary>
    private static List<MemoryModuleSnapshot> ReadMemoryModules()
    {
        var modules = new List<MemoryModuleSnapshot>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT BankLabel, Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory");

            using var collection = searcher.Get();
            foreach (var module in collection.Cast<ManagementObject>())
            using (module)
            {
                // Capacity comes in bytes; dividing by 1024 three times gives GiB, so 17179869184
                // becomes 16.
                var capacityBytes = ToDouble(module["Capacity"]);

                modules.Add(new MemoryModuleSnapshot
                {
                    BankLabel = module["BankLabel"]?.ToString() ?? "",
                    Manufacturer = module["Manufacturer"]?.ToString() ?? "",
                    PartNumber = module["PartNumber"]?.ToString()?.Trim() ?? "",
                    CapacityGb = capacityBytes / 1024d / 1024d / 1024d,
                    SpeedMhz = ToInt(module["Speed"]),
                    ConfiguredClockSpeedMhz = ToInt(module["ConfiguredClockSpeed"])
                });
            }
        }
        catch
        {
            // Do not invent values.
        }

        return modules;
    }

    /// <summary>
    /// Reads only the first Win32_BIOS instance; no instance or any query failure gives "Unable to
    /// verify" for both fields.
    /// </summary>
    private static (string Version, string ReleaseDate) ReadBiosInfo()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");

            using var collection = searcher.Get();
            using var bios = collection.Cast<ManagementObject>().FirstOrDefault();

            if (bios is null)
                return ("Unable to verify", "Unable to verify");

            var releaseRaw = bios["ReleaseDate"]?.ToString() ?? "";
            var releaseDate = releaseRaw;

            try
            {
                // The WMI release date is a DMTF datetime string. If it cannot be parsed, the raw
                // text is kept, which is empty when the property was null.
                releaseDate = ManagementDateTimeConverter.ToDateTime(releaseRaw).ToString("yyyy-MM-dd");
            }
            catch
            {
                // Keep raw value.
            }

            return (bios["SMBIOSBIOSVersion"]?.ToString() ?? "Unknown", releaseDate);
        }
        catch
        {
            return ("Unable to verify", "Unable to verify");
        }
    }

    /// <summary>
    /// Returns 0 for null or non-numeric input, which the speed comparison treats as unknown.
    /// </summary>
    private static int ToInt(object? value)
        => int.TryParse(value?.ToString(), out var result) ? result : 0;

    /// <summary>
    /// Providers are checked in the order Storport, Ntfs, Disk, and the first whose name matches
    /// decides. A listed event ID counts even at Information level: an Information Disk event with
    /// ID 7 counts, while one with ID 10 does not.
    /// </summary>
    private static bool IsRelevantStorageEvent(EventLogSnapshot e)
    {
        var isWarningOrError =
            e.Level.Contains("Warning", StringComparison.OrdinalIgnoreCase) ||
            e.Level.Contains("Error", StringComparison.OrdinalIgnoreCase) ||
            e.Level.Contains("Critical", StringComparison.OrdinalIgnoreCase);

        if (e.ProviderName.Contains("Storport", StringComparison.OrdinalIgnoreCase))
        {
            return isWarningOrError || e.EventId is 129 or 153 or 5612;
        }

        if (e.ProviderName.Contains("Ntfs", StringComparison.OrdinalIgnoreCase))
        {
            return isWarningOrError || e.EventId is 55 or 98 or 130 or 137 or 140;
        }

        if (e.ProviderName.Contains("Disk", StringComparison.OrdinalIgnoreCase))
        {
            return isWarningOrError || e.EventId is 7 or 11 or 15 or 51 or 129 or 153 or 157;
        }

        return false;
    }

    /// <summary>
    /// Returns 0 for null or unparsable input, so an unknown capacity shows as 0 GB.
    /// </summary>
    private static double ToDouble(object? value)
        => double.TryParse(value?.ToString(), out var result) ? result : 0;
}
