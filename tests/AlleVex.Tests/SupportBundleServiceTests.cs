/*
 * Tests SupportBundleService.Save, which packs the Monitoring and ServiceLogs folders under a base
 * folder into a zip. The zip includes support-manifest.json, which lists each file's relative
 * path, SHA-256 hash and size along with any warnings. One test keeps the service log open for
 * writing during the save. The other points at a folder that does not exist and expects warnings
 * rather than an exception.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using AlleVex.Core.Services;

namespace AlleVex.Tests;

public class SupportBundleServiceTests
{
    [Fact]
    public void The_support_zip_lists_every_monitor_file_with_its_hash_even_one_held_open()
    {
        var baseFolder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(baseFolder, "Monitoring", "Incidents"));
        Directory.CreateDirectory(Path.Combine(baseFolder, "ServiceLogs"));
        File.WriteAllText(Path.Combine(baseFolder, "Monitoring", "session.json"), "{\"SessionId\":\"s1\"}");
        File.WriteAllText(Path.Combine(baseFolder, "Monitoring", "Incidents", "incident-1.txt"), "abrupt end");
        // The monitor appends to its log the way File.AppendAllText does: open for writing, shared for reading only.
        using var log = new FileStream(Path.Combine(baseFolder, "ServiceLogs", "monitor-service.log"), FileMode.Append, FileAccess.Write, FileShare.Read);
        // Flushing puts the bytes on disk while the stream stays open through Save.
        log.Write("2026-12-10 service started\n"u8);
        log.Flush();
        var zipPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "support.zip");

        new SupportBundleService().Save(baseFolder, zipPath);

        using var zip = ZipFile.OpenRead(zipPath);
        var manifest = ReadManifest(zip);
        var files = manifest.GetProperty("Files").EnumerateArray().ToList();
        // Paths are relative to the base folder with forward slashes, and they are sorted before
        // comparing because the manifest's order is not checked.
        Assert.Equal(
            ["Monitoring/Incidents/incident-1.txt", "Monitoring/session.json", "ServiceLogs/monitor-service.log"],
            files.Select(f => f.GetProperty("Path").GetString()).Order());
        Assert.All(files, f =>
        {
            var content = File.ReadAllBytes(Path.Combine(baseFolder, f.GetProperty("Path").GetString()!));
            // The hash is uppercase hex of SHA-256 over the file's bytes, and the zipped entry
            // must hold those same bytes.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(content)), f.GetProperty("Sha256").GetString());
            Assert.Equal(content.Length, f.GetProperty("SizeBytes").GetInt64());
            Assert.Equal(content, ReadEntry(zip, f.GetProperty("Path").GetString()!));
        });
        // Even the file held open must be read without a warning.
        Assert.Empty(manifest.GetProperty("Warnings").EnumerateArray());
    }

    [Fact]
    public void A_missing_base_folder_gives_a_zip_with_warnings_instead_of_an_exception()
    {
        var missing = Path.Combine(Path.GetTempPath(), "allevex-missing-" + Guid.NewGuid().ToString("N"));
        var zipPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "support.zip");

        new SupportBundleService().Save(missing, zipPath);

        using var zip = ZipFile.OpenRead(zipPath);
        var manifest = ReadManifest(zip);
        Assert.Empty(manifest.GetProperty("Files").EnumerateArray());
        // The warning names the missing Monitoring subfolder by its full path.
        Assert.Contains(manifest.GetProperty("Warnings").EnumerateArray(), w => w.GetString()!.Contains(Path.Combine(missing, "Monitoring")));
    }

    /// <summary>
    /// Clone gives an element that no longer depends on the parsed document.
    /// </summary>
    private static JsonElement ReadManifest(ZipArchive zip) =>
        JsonDocument.Parse(ReadEntry(zip, "support-manifest.json")).RootElement.Clone();

    /// <summary>
    /// Reads a named entry fully into memory; the null-forgiving GetEntry makes a missing entry
    /// throw and fail the test.
    /// </summary>
    private static byte[] ReadEntry(ZipArchive zip, string name)
    {
        using var stream = zip.GetEntry(name)!.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
