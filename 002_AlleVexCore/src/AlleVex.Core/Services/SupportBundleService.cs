using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using AlleVex.Core.HardwareValidation;
using AlleVex.Core.Models;

namespace AlleVex.Core.Services;

/// <summary>
/// Writes the monitoring data, service logs and incidents of the data folder into one local support ZIP, with
/// support-manifest.json listing every file's size and SHA-256 and what could not be collected. Nothing is uploaded.
/// </summary>
public sealed class SupportBundleService
{
    private const string ManifestName = "support-manifest.json";
    // Incidents are kept inside Monitoring (MonitoringModeService.GetIncidentFolder); the monitor service logs to ServiceLogs.
    private static readonly string[] Folders = ["Monitoring", "ServiceLogs"];
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// FileMode.Create replaces any existing ZIP at zipPath.
    /// </summary>
    public void Save(string baseFolder, string zipPath)
    {
        var manifest = new SupportManifest { CreatedAt = DateTime.Now, BaseFolder = baseFolder };
        using var stream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        // A missing or unreadable folder adds a warning instead of failing the bundle.
        foreach (var file in Folders.SelectMany(name => ListFiles(Path.Combine(baseFolder, name), manifest)))
        {
            AddFile(zip, baseFolder, file, manifest);
        }

        // The manifest is written last so it holds every file and warning collected above.
        using var manifestStream = zip.CreateEntry(ManifestName).Open();
        JsonSerializer.Serialize(manifestStream, manifest, JsonOptions);
    }

    private static List<string> ListFiles(string folder, SupportManifest manifest)
    {
        try
        {
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            manifest.Warnings.Add($"{folder}: {ex.Message}");
            return [];
        }
    }

    private static void AddFile(ZipArchive zip, string baseFolder, string file, SupportManifest manifest)
    {
        // Entry names are relative and use forward slashes, e.g. Monitoring\a\b.log becomes
        // Monitoring/a/b.log.
        var name = Path.GetRelativePath(baseFolder, file).Replace('\\', '/');
        byte[] content;
        try
        {
            // The monitor keeps its logs and ring buffer open for writing; sharing read/write lets us copy them anyway.
            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var buffer = new MemoryStream();
            source.CopyTo(buffer);
            // The file is read whole into memory so that its size and hash describe exactly the
            // bytes stored, even while the monitor keeps writing.
            content = buffer.ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read is left out of the ZIP and only named in Warnings.
            manifest.Warnings.Add($"{name}: {ex.Message}");
            return;
        }

        using (var entry = zip.CreateEntry(name).Open())
        {
            entry.Write(content);
        }

        manifest.Files.Add(new SupportManifestFile { Path = name, SizeBytes = content.Length, Sha256 = ResultVerificationEngine.Sha256Hex(content) });
    }

    private sealed class SupportManifest
    {
        public DateTime CreatedAt { get; init; }
        public string BaseFolder { get; init; } = "";
        public List<SupportManifestFile> Files { get; init; } = [];
        public List<string> Warnings { get; init; } = [];
    }

    private sealed class SupportManifestFile
    {
        public string Path { get; init; } = "";
        public long SizeBytes { get; init; }
        public string Sha256 { get; init; } = "";
    }
}
