/*
 * Compares two hardware validation runs by counting failed results in each and turns the counts
 * into a verdict with a confidence score and supporting and opposing evidence. Both runs are
 * labelled by their baseline capture time in round-trip ("O") format. The two record classes are
 * plain data holders; Compare reads only the runs it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlleVex.Core.HardwareValidation
{
    public sealed class HardwareConfigurationRecord
    {
        public string ConfigurationId { get; init; } = "";
        public DateTime Timestamp { get; init; } = DateTime.Now;
        public string UserNotes { get; init; } = "";
        public Dictionary<string, string> ComponentDetails { get; init; } = new();
        public List<string> IncidentIds { get; init; } = new();
        public List<string> TestSessionIds { get; init; } = new();
    }

    public sealed class AbComparisonResult
    {
        public string ConfigurationA { get; init; } = "";
        public string ConfigurationB { get; init; } = "";
        public string Assessment { get; init; } = "";
        public double Confidence { get; init; }
        public List<string> Supporting { get; init; } = new();
        public List<string> Against { get; init; } = new();
    }

    public sealed class AbComparisonService
    {
        public AbComparisonResult Compare(HardwareValidationRun a, HardwareValidationRun b)
        {
            var failA = a.Results.Count(r => r.Status == HardwareTestStatus.Failed);
            var failB = b.Results.Count(r => r.Status == HardwareTestStatus.Failed);
            if (failA > 0 && failB == 0)
            {
                // Chosen only when A has at least one failure and B has none. Confidence starts at
                // 60 and adds 10 per failure in A, capped at 94: one failure gives 70, three give
                // 90, and four or more give 100, clamped to 94.
                return new AbComparisonResult { ConfigurationA = a.Baseline.CapturedAt.ToString("O"), ConfigurationB = b.Baseline.CapturedAt.ToString("O"), Assessment = "Configuration A is more strongly implicated than Configuration B under the tested workloads.", Confidence = Math.Clamp(60 + failA * 10, 0, 94), Supporting = { $"Configuration A had {failA} failed validation result(s).", "Configuration B had no failed validation results." }, Against = { "A/B confidence depends on tests being otherwise identical." } };
            }
            // Every other combination lands here: both clean, both failing, or only B failing.
            // Confidence is then a fixed 20 whatever the counts are.
            return new AbComparisonResult { ConfigurationA = a.Baseline.CapturedAt.ToString("O"), ConfigurationB = b.Baseline.CapturedAt.ToString("O"), Assessment = "A/B comparison did not isolate one configuration as clearly worse.", Confidence = 20, Supporting = { $"Configuration A failures: {failA}. Configuration B failures: {failB}." }, Against = { "More repeated tests may be needed." } };
        }
    }
}
