/*
 * Exercises the health scanners against real processes, files and synthetic event records.
 * ProcessScanner is checked end to end by launching copies of /bin/sleep, and directly through its
 * static GetSuspicionReason rule. FileThreatScanner is checked through a file planted in the
 * Startup folder it scans, and HardwareDiagnosticsScanner through two hand-built event snapshots.
 * MalwareArtifactScanner is checked through a fake self-test folder and an exfil archive in the
 * temp folder. Each test that starts a process or writes to disk undoes this in a finally block,
 * so a failed assertion leaves no stray process or file behind.
 */
using System.Diagnostics;
using AlleVex.Core.Models;
using AlleVex.Core.Scanners;

namespace AlleVex.Tests;

public class HealthScannerTests
{
    [Fact]
    public async Task A_process_started_from_a_Downloads_folder_is_suspicious_and_the_same_program_in_its_usual_place_is_not()
    {
        // A GUID folder under temp keeps runs apart; the copy sits under both the temp folder and
        // a folder named Downloads, and the expected reason names both kinds of place.
        var downloads = Path.Combine(Path.GetTempPath(), "allevex-scan-" + Guid.NewGuid().ToString("N"), "Downloads");
        Directory.CreateDirectory(downloads);
        var copy = Path.Combine(downloads, "sleep");
        File.Copy("/bin/sleep", copy);
        // Both children run the same binary with a 60 second sleep so they outlive the scan; only
        // their location differs.
        using var fromDownloads = Process.Start(copy, "60");
        using var ordinary = Process.Start("/bin/sleep", "60");

        try
        {
            var processes = await new ProcessScanner().ScanAsync();

            // Assert.Single matches by process id, so each child must appear exactly once in the
            // scan result.
            var flagged = Assert.Single(processes, p => p.ProcessId == fromDownloads.Id);
            Assert.True(flagged.IsSuspicious);
            Assert.Equal(copy, flagged.FilePath);
            Assert.Contains("Temp or Downloads", flagged.SuspicionReason);
            var usual = Assert.Single(processes, p => p.ProcessId == ordinary.Id);
            Assert.False(usual.IsSuspicious);
            // A process that is not flagged carries an empty reason rather than null.
            Assert.Equal("", usual.SuspicionReason);
        }
        finally
        {
            // Both children are killed even when an assertion fails. The copy is waited for before
            // its folder, which holds the running executable, is deleted.
            fromDownloads.Kill();
            ordinary.Kill();
            fromDownloads.WaitForExit();
            Directory.Delete(Path.GetDirectoryName(downloads)!, true);
        }
    }

    /// <summary>
    /// Each row gives a process name, a path relative to the user profile or empty for none, a
    /// command line, and a fragment the returned reason must contain; for example svchost under
    /// AppData must give the look-alike reason and invoice.pdf.exe the double-extension reason.
    /// </summary>
    [Theory]
    [InlineData("svchost", "AppData/Roaming/svchost.exe", "", "resembles a Windows/system/security component")]
    [InlineData("invoice.pdf", "Documents/invoice.pdf.exe", "", "double extension")]
    [InlineData("powershell", "", "powershell.exe -enc SQBFAFgA", "scripting or system execution tools")]
    [InlineData("rundll32", "", @"rundll32.exe C:\Users\a\AppData\Roaming\x.dll,Run", "rundll32 with a user-writable AppData path")]
    [InlineData("beacon", "AlleVex-SelfTest/run-1/beacon.exe", "", "threat-simulation")]
    [InlineData("xmrig", "Tools/xmrig.exe", "", "miners")]
    public void The_process_rule_names_why_a_process_is_suspicious(string name, string relativePath, string commandLine, string reason)
    {
        // An empty relative path stays an empty full path, so the command-line rows test the rule
        // with no file location at all.
        var path = relativePath.Length > 0 ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), relativePath) : "";

        Assert.Contains(reason, ProcessScanner.GetSuspicionReason(name, path, commandLine));
    }

    /// <summary>
    /// These rows use stock Windows locations with ordinary arguments, and the rule must return
    /// exactly an empty string for them.
    /// </summary>
    [Theory]
    [InlineData("svchost", @"C:\Windows\System32\svchost.exe", @"C:\Windows\system32\svchost.exe -k netsvcs")]
    [InlineData("powershell", @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", "powershell.exe -NoProfile -File build.ps1")]
    public void The_process_rule_leaves_ordinary_processes_alone(string name, string path, string commandLine)
    {
        Assert.Equal("", ProcessScanner.GetSuspicionReason(name, path, commandLine));
    }

    [Fact]
    public async Task A_file_named_like_a_system_process_in_the_Startup_folder_is_suspicious()
    {
        // The Startup folder is taken from the scanner's own directory list, so the file lands
        // where ScanAsync looks; First throws if no listed directory ends in Startup.
        var startup = FileThreatScanner.GetScanDirectories().First(d => d.EndsWith("Startup"));
        Directory.CreateDirectory(startup);
        var fake = Path.Combine(startup, "svchost.exe");
        // The 4096 zero bytes give the file a non-empty body; the asserted reason depends on its
        // name and place.
        File.WriteAllBytes(fake, new byte[4096]);

        try
        {
            var threats = await new FileThreatScanner().ScanAsync();

            var flagged = Assert.Single(threats, t => t.FilePath == fake);
            Assert.Contains("resembles a Windows/system/security component", flagged.Reason);
        }
        finally
        {
            // Only the planted file is removed; the Startup folder created above stays.
            File.Delete(fake);
        }
    }

    [Fact]
    public async Task Hardware_diagnostics_count_a_display_driver_reset_but_not_an_informational_display_event()
    {
        var scanner = new HardwareDiagnosticsScanner();

        // Each scan gets one event and empty remaining inputs. An informational Display event must
        // add nothing, while a warning with event id 4101 must give a confidence of exactly 30.
        var informational = await scanner.ScanAsync(new SystemSnapshot(), [new EventLogSnapshot { ProviderName = "Microsoft-Windows-Display", EventId = 1, Level = "Information" }], [], [], []);
        var reset = await scanner.ScanAsync(new SystemSnapshot(), [new EventLogSnapshot { ProviderName = "Display", EventId = 4101, Level = "Warning" }], [], [], []);

        Assert.Equal(0, informational.GpuInstabilityConfidence);
        Assert.Equal(30, reset.GpuInstabilityConfidence);
    }

    [Fact]
    public async Task Simulator_output_is_listed_as_self_test_with_older_runs_grouped_and_an_exfil_package_outside_it_is_high_risk()
    {
        var id = Guid.NewGuid().ToString("N");
        var simulator = Path.Combine(Path.GetTempPath(), "AlleVex-SelfTest-" + id);
        // Two runs are created. The older one's write time is pushed back two days, so its files
        // must be folded into one grouped entry at the simulator root instead of being listed.
        var oldRun = Directory.CreateDirectory(Path.Combine(simulator, "run-old"));
        var newRun = Directory.CreateDirectory(Path.Combine(simulator, "run-new"));
        File.WriteAllText(Path.Combine(oldRun.FullName, "heartbeat.log"), "beat");
        File.WriteAllText(Path.Combine(newRun.FullName, "collected-data.txt"), "data");
        Directory.SetLastWriteTime(oldRun.FullName, DateTime.Now.AddDays(-2));
        // The zip lies directly in temp, outside the simulator folder, so it is classified on its
        // own rather than as self-test output.
        var package = Path.Combine(Path.GetTempPath(), $"exfil-{id}.zip");
        File.WriteAllText(package, "zip");

        try
        {
            var artifacts = await new MalwareArtifactScanner().ScanAsync();

            var current = Assert.Single(artifacts, a => a.FilePath.StartsWith(newRun.FullName));
            Assert.Equal("Self-test collection file", current.ArtifactType);
            var historical = Assert.Single(artifacts, a => a.FilePath == simulator);
            Assert.Equal("Historical Simulator runs", historical.ArtifactType);
            Assert.StartsWith("1 earlier simulator run(s)", historical.Name);
            // No entry may point into the old run itself; it shows up only through the grouped
            // summary whose name starts with the run count.
            Assert.DoesNotContain(artifacts, a => a.FilePath.StartsWith(oldRun.FullName));
            var exfil = Assert.Single(artifacts, a => a.FilePath == package);
            Assert.Equal(("Exfil package", "High", true), (exfil.ArtifactType, exfil.RiskLevel, exfil.IsSuspicious));
        }
        finally
        {
            // Recursive delete removes both runs and their files.
            Directory.Delete(simulator, true);
            File.Delete(package);
        }
    }
}
