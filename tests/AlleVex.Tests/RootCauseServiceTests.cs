/*
 * Checks that RootCauseService adds a disabled-startup cause and a restore-verification cause at
 * the front of an existing HealthReport. The startup cause is driven by the disabled-startup store
 * on disk, which the test fills with one item and puts back afterwards.
 */
using System.Text.Json;
using AlleVex.Core.Diagnostics;
using AlleVex.Core.Models;

namespace AlleVex.Tests;

public class RootCauseServiceTests
{
    [Fact]
    public void Disabled_startup_items_and_the_restore_result_are_added_to_the_report()
    {
        // StartupActionService's store, as DisableAsync writes it on Windows; the user's own file is put back afterwards.
        var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlleVex", "StartupActions", "disabled-startup-items.json");
        var saved = File.Exists(store) ? File.ReadAllText(store) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(store)!);
        File.WriteAllText(store, JsonSerializer.Serialize(new[]
        {
            new DisabledStartupActionSnapshot { Id = "RegistryRun|HKCU|Run|Updater", Name = "Updater", Source = "HKCU Run", ActionKind = "RegistryRun", DisabledAt = DateTime.Now }
        }));
        try
        {
            var service = new RootCauseService();
            var report = new HealthReport { RootCauses = [new RootCauseSnapshot { Category = "Storage" }] };

            // The report goes through both calls twice, first with false and then with true, yet
            // ends with three causes, so repeating the calls does not pile up entries.
            service.AddRestoreVerificationToReport(service.AddToReport(report), false);
            var result = service.AddRestoreVerificationToReport(service.AddToReport(report), true);

            // The same object comes back, changed in place, with the restore entry first, the
            // startup entry second and the original Storage cause last.
            Assert.Same(report, result);
            Assert.Equal(3, result.RootCauses.Count);
            Assert.Contains("restore was verified", result.RootCauses[0].Summary);
            Assert.Contains("Updater (HKCU Run", result.RootCauses[1].Evidence);
            Assert.Equal("Storage", result.RootCauses[2].Category);
        }
        finally
        {
            // With no earlier file the test's store is deleted; otherwise the user's content is
            // written back.
            if (saved is null) File.Delete(store);
            else File.WriteAllText(store, saved);
        }
    }
}
