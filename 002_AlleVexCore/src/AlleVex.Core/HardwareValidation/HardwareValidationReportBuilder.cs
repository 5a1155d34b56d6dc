/*
 * Turns a validation run into a plain-text report by appending fixed sections to a StringBuilder
 * in order. The sections are: a header with the session and primary assessment, a per-test
 * summary, evidence grouped by kind, safety triggers, cause assessments, recommendations from a
 * HardwareRecommendationEngine, and fixed limitation and privacy text. The run is only read, never
 * changed. Evidence and safety triggers are gathered across all results and sorted by time, so
 * entries from different tests interleave chronologically. The returned string can be handed to
 * the storage service's SaveRun as reportText.
 */
using System.Text;

namespace AlleVex.Core.HardwareValidation;

public sealed class HardwareValidationReportBuilder
{
    /// <summary>
    /// One engine per builder, reused by every Build call.
    /// </summary>
    readonly HardwareRecommendationEngine _recommendations = new();
    public string Build(HardwareValidationRun run)
    {
        var sb = new StringBuilder();
        sb.AppendLine("ALLEVEX HARDWARE VALIDATION REPORT");
        sb.AppendLine("==============================================");
        sb.AppendLine();
        sb.AppendLine($"Session: {run.SessionId}");
        sb.AppendLine($"Profile: {run.Profile}");
        // The "o" round-trip format writes ISO 8601 with fractional seconds and, for local or UTC
        // values, the offset marker, so timestamps read back unambiguously.
        sb.AppendLine($"Started: {run.StartedAt:o}");
        sb.AppendLine($"Ended: {run.EndedAt:o}");
        sb.AppendLine();
        sb.AppendLine("Primary assessment:");
        sb.AppendLine(run.PrimaryAssessment);
        sb.AppendLine();
        sb.AppendLine($"Classification: {run.PrimaryClassification}");
        // The "0" custom format rounds to a whole number, so 87.4 prints as 87%.
        sb.AppendLine($"Confidence: {run.OverallConfidence:0}%");
        // This line appears only when WasInterrupted is true. A reason set on an uninterrupted run
        // is not printed.
        if (run.WasInterrupted) sb.AppendLine($"Recovery/interruption: {run.InterruptionReason}");

        sb.AppendLine();
        sb.AppendLine("Test summary:");
        foreach (var result in run.Results)
        {
            // Each test gets a header line followed by indented detail lines. Completed checks,
            // warnings and mismatches add one line per entry and nothing when their lists are
            // empty.
            sb.AppendLine($"- {result.DisplayName}: {result.Status} | {result.Classification} | Confidence {result.Confidence:0}% | Verified mismatches {result.VerifiedMismatches}");
            sb.AppendLine($"  Workload: {result.Workload}");
            sb.AppendLine($"  Intensity: {result.Intensity}; duration {result.Duration}");
            sb.AppendLine($"  Limitation: {result.Limitation}");
            foreach (var check in result.CompletedChecks) sb.AppendLine($"  Completed: {check}");
            foreach (var warning in result.WarningsDetail) sb.AppendLine($"  Warning: {warning}");
            foreach (var mismatch in result.Mismatches)
                sb.AppendLine($"  MISMATCH: {mismatch.Timestamp:o} | {mismatch.Phase} | offset {mismatch.Offset} | expected {mismatch.Expected} | actual {mismatch.Actual}");
        }

        sb.AppendLine();
        // This fixed array sets the section order. Any evidence whose Kind is outside these four
        // values is never printed. The switch default only ever labels EvidenceAgainst here.
        foreach (var kind in new[] { HardwareEvidenceKind.Observed, HardwareEvidenceKind.Correlated, HardwareEvidenceKind.Inferred, HardwareEvidenceKind.EvidenceAgainst })
        {
            sb.AppendLine(kind switch {
                HardwareEvidenceKind.Observed => "FINDINGS:",
                HardwareEvidenceKind.Correlated => "MATCHED SIGNALS:",
                HardwareEvidenceKind.Inferred => "LIKELY LEADS:",
                _ => "EVIDENCE AGAINST:"
            });
            // Flattens evidence from every result and filters it by the current kind. OrderBy is
            // stable, so items with equal timestamps keep their result order.
            var items = run.Results.SelectMany(r => r.Evidence).Where(e => e.Kind == kind).OrderBy(e => e.Timestamp).ToList();
            // An empty section still prints its heading, followed by a placeholder line.
            if (items.Count == 0) sb.AppendLine("- None recorded.");
            foreach (var e in items)
                sb.AppendLine($"- {e.Timestamp:o} | {e.Component} | {e.Source} | observed={e.ObservedValue} | expected={e.ExpectedValue} {e.Unit} | {e.Description}");
            sb.AppendLine();
        }


        sb.AppendLine("SAFETY TRIGGERS:");
        var safetyTriggers = run.Results.SelectMany(r => r.SafetyTriggers).OrderBy(t => t.Timestamp).ToList();
        if (safetyTriggers.Count == 0) sb.AppendLine("- None.");
        foreach (var trigger in safetyTriggers)
            sb.AppendLine($"- {trigger.Timestamp:o} | {trigger.Level} | limit={trigger.LimitId} | current={trigger.CurrentValue?.ToString() ?? "Unavailable"} {trigger.Unit} | threshold={trigger.ThresholdValue?.ToString() ?? "Unavailable"} {trigger.Unit} | provider={trigger.SensorOrProvider} | phase={trigger.TestPhase} | {trigger.Message}");
        sb.AppendLine();
        sb.AppendLine("Cause assessment:");
        // Assessments are printed in the order the run holds them, without sorting by confidence.
        foreach (var c in run.CauseAssessments)
        {
            sb.AppendLine($"- {c.Cause}: {c.Confidence:0}% - {c.Classification}");
            // Supporting and Against lines are omitted when empty; otherwise their entries are
            // joined with "; ".
            if (c.Supporting.Count > 0) sb.AppendLine($"  Supporting: {string.Join("; ", c.Supporting)}");
            if (c.Against.Count > 0) sb.AppendLine($"  Against: {string.Join("; ", c.Against)}");
            sb.AppendLine($"  Conclusion: {c.Conclusion}");
        }

        sb.AppendLine();
        sb.AppendLine("Recommended next steps:");
        // Each string returned by the engine becomes one bullet.
        foreach (var recommendation in _recommendations.BuildRecommendations(run))
            sb.AppendLine($"- {recommendation}");

        sb.AppendLine();
        sb.AppendLine("Limitations:");
        // This limitation and privacy text is identical in every report, whatever tests ran.
        sb.AppendLine("- In-Windows memory validation cannot test memory reserved or actively used by Windows.");
        sb.AppendLine("- GPU core/VRAM validation requires the GPU driver's OpenCL runtime; Direct3D render validation also depends on WinSAT. Unsupported measurements are reported as Unable to verify.");
        sb.AppendLine("- A passing test means no error was detected in this exact workload and time window. It is never a guarantee that a component is fault-free.");
        sb.AppendLine("- Administrator rights do not grant unrestricted kernel access. AlleVex uses documented read-only Windows interfaces and never loads unsigned, vulnerable or bypass drivers.");
        sb.AppendLine("- Software can strongly suspect PSU, motherboard or board-level power delivery issues, but confirmation usually requires A/B component testing or measuring equipment.");
        sb.AppendLine("- No BIOS settings, voltages, clocks or destructive disk actions are changed automatically.");

        sb.AppendLine();
        sb.AppendLine("Privacy:");
        sb.AppendLine("- Results are stored locally only. No telemetry, dumps, hashes, serial numbers or reports are uploaded automatically.");
        return sb.ToString();
    }
}
