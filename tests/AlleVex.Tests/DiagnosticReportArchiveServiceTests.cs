using AlleVex.Core.Services;

namespace AlleVex.Tests;

public class DiagnosticReportArchiveServiceTests
{
    // Save and a real Load need Windows DPAPI; the header check comes first and runs everywhere.
    [Fact]
    public void Loading_a_file_without_the_archive_header_is_refused()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report.bpdiag");
        // The file holds valid JSON, so only the missing archive header can explain the refusal.
        File.WriteAllText(path, "{\"Report\":{}}");

        Assert.Throws<InvalidDataException>(() => new DiagnosticReportArchiveService().Load(path));
    }
}
