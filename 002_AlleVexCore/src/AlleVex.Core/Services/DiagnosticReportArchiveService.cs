/*
 * Writes a health report to disk and reads it back. Save wraps the report in a small JSON
 * envelope, encrypts it with Windows DPAPI for the current user, and writes it after a 4-byte
 * signature and a one-byte format version. Load checks those header bytes, decrypts the rest and
 * deserializes it. Both methods share the signature, the extra entropy and the JSON options, so a
 * file can be read only when all three match and the same Windows user decrypts it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlleVex.Core.Models;

namespace AlleVex.Core.Services;

/// <summary>
/// Stores a AlleVex analysis in a locally protected archive which can be reopened later.
/// </summary>
public sealed class DiagnosticReportArchiveService
{
    public const string FileExtension = ".bpdiag";
    public const string FileFilter = "Garreto diagnostic archive (*.bpdiag)|*.bpdiag";
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BPDG");
    /// <summary>
    /// Passed as optional entropy to both Protect and Unprotect. A file written with a different
    /// value fails to decrypt, and Load reports that as a user profile error.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("AlleVex local report archive v1"));
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    public void Save(string path, HealthReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var archive = new DiagnosticReportArchive
        {
            AppName = "AlleVex",
            ArchiveVersion = 1,
            CreatedAt = DateTimeOffset.Now,
            Report = report
        };

        var plainJson = JsonSerializer.SerializeToUtf8Bytes(archive, JsonOptions);
        var protectedJson = ProtectedData.Protect(plainJson, Entropy, DataProtectionScope.CurrentUser);

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(Magic);
        // Format version byte. Load rejects any value other than 1, so a change to the envelope
        // layout needs a new value here and a matching branch in Load.
        stream.WriteByte(1);
        stream.Write(protectedJson);
    }

    public HealthReport Load(string path)
    {
        var content = File.ReadAllBytes(path);
        // The file needs at least one byte after the 5-byte header. A file holding only the
        // signature and version byte is rejected as foreign, not reported as empty.
        if (content.Length <= Magic.Length + 1 || !content.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException("This is not a Garreto diagnostic archive.");
        }

        var version = content[Magic.Length];
        if (version != 1)
        {
            throw new InvalidDataException($"This Garreto diagnostic archive uses an unsupported version: {version}.");
        }

        var protectedJson = content.AsSpan(Magic.Length + 1).ToArray();
        byte[] plainJson;

        try
        {
            plainJson = ProtectedData.Unprotect(protectedJson, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException("This archive cannot be opened by this Windows user profile.", exception);
        }

        var archive = JsonSerializer.Deserialize<DiagnosticReportArchive>(plainJson, JsonOptions)
            ?? throw new InvalidDataException("The Garreto diagnostic archive is empty or damaged.");

        return archive.Report ?? throw new InvalidDataException("The Garreto diagnostic archive does not contain a report.");
    }

    private sealed class DiagnosticReportArchive
    {
        public string AppName { get; init; } = "";
        public int ArchiveVersion { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
        public HealthReport? Report { get; init; }
    }
}
