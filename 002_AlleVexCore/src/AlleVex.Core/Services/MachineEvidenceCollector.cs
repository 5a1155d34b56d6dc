/*
 * Gathers one snapshot of the host and writes it as indented JSON to machine-evidence.json in the
 * given folder, creating the folder first. The snapshot holds the OS, architecture, memory, the
 * entry assembly's version and path, and a hardware baseline.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using AlleVex.Core.HardwareValidation;

namespace AlleVex.Core.Services;

/// <summary>Writes machine-evidence.json: what this machine is and which monitor build watched it, beside the incidents.</summary>
public static class MachineEvidenceCollector
{
    public static void Save(string monitoringFolder)
    {
        // BootTime is now minus TickCount64, the milliseconds since system start. Memory is bytes
        // divided by 2^30, so 17179869184 bytes gives 16.0. The hardware capture blocks
        // synchronously and cannot be cancelled.
        var evidence = new
        {
            CollectedAt = DateTime.Now,
            BootTime = DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64),
            OperatingSystem = RuntimeInformation.OSDescription,
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            TotalMemoryGb = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824d, 2),
            ServiceVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "",
            ServicePath = Environment.ProcessPath ?? "",
            Hardware = new HardwareBaselineService().CaptureAsync(CancellationToken.None).GetAwaiter().GetResult()
        };
        Directory.CreateDirectory(monitoringFolder);
        File.WriteAllText(Path.Combine(monitoringFolder, "machine-evidence.json"), JsonSerializer.Serialize(evidence, new JsonSerializerOptions { WriteIndented = true }));
    }
}
