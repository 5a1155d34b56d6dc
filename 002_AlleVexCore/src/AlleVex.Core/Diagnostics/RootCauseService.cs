using AlleVex.Core.Models;
using AlleVex.Core.Services;

namespace AlleVex.Core.Diagnostics;

/// <summary>
/// Keeps a report's root causes in step with startup changes made after the scan. Each entry goes first in the list
/// (the app shows the first twelve) and replaces the one of its category from an earlier call on the same report.
/// </summary>
public sealed class RootCauseService
{
    private const string DisabledStartupCategory = "Startup items disabled by AlleVex";
    private const string RestoreCategory = "Startup item restore";
    private readonly StartupActionService _startupActionService = new();

    public HealthReport AddToReport(HealthReport report)
    {
        var disabled = _startupActionService.ReadDisabledItems();
        return Replace(report, DisabledStartupCategory, disabled.Count == 0 ? null : new RootCauseSnapshot
        {
            Category = DisabledStartupCategory,
            Confidence = "High",
            Summary = $"{disabled.Count} startup item(s) are disabled through AlleVex.",
            Evidence = string.Join("; ", disabled.Select(item => $"{item.Name} ({item.Source}, disabled {item.DisabledAtDisplay})")),
            RecommendedAction = "If a program or feature stopped working after one of these changes, restore that item from the Startup list."
        });
    }

    public HealthReport AddRestoreVerificationToReport(HealthReport report, bool verified)
    {
        return Replace(report, RestoreCategory, new RootCauseSnapshot
        {
            Category = RestoreCategory,
            Confidence = verified ? "High" : "Low",
            Summary = verified ? "The startup item restore was verified." : "The startup item restore was not verified.",
            Evidence = verified ? "The restore action reported success." : "The restore action reported a failure.",
            RecommendedAction = verified
                ? "Run another scan to refresh the startup list."
                : "Check the item in Windows startup settings, or try the restore again as administrator."
        });
    }

    private static HealthReport Replace(HealthReport report, string category, RootCauseSnapshot? entry)
    {
        report.RootCauses.RemoveAll(cause => cause.Category == category);
        if (entry is not null)
        {
            report.RootCauses.Insert(0, entry);
        }

        return report;
    }
}
