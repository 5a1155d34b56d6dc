using System.Text.Json;
using AlleVex.Core.Scanners;

namespace AlleVex.Core.Services;

/// <summary>Writes crash-artifacts.json: the crash dumps Windows currently keeps (memory dump, minidumps, LiveKernelReports, WER).</summary>
public static class CrashArtifactInventory
{
    public static void Save(string monitoringFolder)
    {
        Directory.CreateDirectory(monitoringFolder);
        var inventory = new { CollectedAt = DateTime.Now, DumpFiles = CrashCorrelationEngine.FindDumpFiles() };
        File.WriteAllText(Path.Combine(monitoringFolder, "crash-artifacts.json"), JsonSerializer.Serialize(inventory, new JsonSerializerOptions { WriteIndented = true }));
    }
}
