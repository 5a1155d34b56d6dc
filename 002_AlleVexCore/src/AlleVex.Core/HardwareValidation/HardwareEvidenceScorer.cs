/*
 * Turns a run's test results into a confidence score for each potential hardware cause. Score
 * creates one assessment per HardwarePotentialCause except Unknown. ApplyResult then adds weighted
 * points for each evidence item according to its component, and takes points away when a test of
 * that component passed. Finally each score is clamped, labelled and given a conclusion, and only
 * assessments that received points or notes are returned, highest first.
 */
namespace AlleVex.Core.HardwareValidation;

public sealed class HardwareEvidenceScorer
{
    private readonly HardwareScoringConfiguration _configuration=new();

    public List<HardwareCauseAssessment> Score(HardwareValidationRun run)
    {
        var assessments=Enum.GetValues<HardwarePotentialCause>().Where(c=>c!=HardwarePotentialCause.Unknown)
            .ToDictionary(c=>c,c=>new HardwareCauseAssessment{Cause=c});
        foreach(var result in run.Results) ApplyResult(result,assessments);

        foreach(var assessment in assessments.Values)
        {
            // Scores are capped at 95. For example, three High VRAM items from the event log add
            // 45 × 0.90 each, giving 121.5, which is stored as 95.
            assessment.Confidence=Math.Clamp(assessment.Confidence,0,95);
            assessment.Classification=ClassifyConfidence(assessment.Confidence);
            assessment.Conclusion=BuildConclusion(assessment);
        }
        // An assessment at zero that holds only Against notes is still returned.
        return assessments.Values.Where(a=>a.Confidence>0||a.Supporting.Count>0||a.Against.Count>0)
            .OrderByDescending(a=>a.Confidence).ToList();
    }

    /// <summary>
    /// Only Component and Severity choose the weight; Pcie and Unknown items add nothing. For
    /// example, a High GpuCore event with reliability 0.90 adds 35 × 0.90 × 1 = 31.5.
    /// </summary>
    private static void ApplyResult(HardwareTestResult result,Dictionary<HardwarePotentialCause,HardwareCauseAssessment> assessments)
    {
        foreach(var evidence in result.Evidence)
        {
            switch(evidence.Component)
            {
                case HardwareComponent.GpuVram:
                    Add(assessments[HardwarePotentialCause.GpuVram],evidence,
                        evidence.Severity is HardwareEvidenceSeverity.Critical or HardwareEvidenceSeverity.High?45:12); break;
                case HardwareComponent.GpuCore:
                    Add(assessments[HardwarePotentialCause.GpuCoreHardware],evidence,
                        evidence.Severity is HardwareEvidenceSeverity.Critical or HardwareEvidenceSeverity.High?35:10); break;
                case HardwareComponent.CpuCore:
                case HardwareComponent.CpuCache:
                    Add(assessments[HardwarePotentialCause.CpuCore],evidence,
                        evidence.Severity is HardwareEvidenceSeverity.Critical or HardwareEvidenceSeverity.High?40:12); break;
                case HardwareComponent.SystemRam:
                    Add(assessments[HardwarePotentialCause.SystemRam],evidence,
                        evidence.Severity is HardwareEvidenceSeverity.Critical or HardwareEvidenceSeverity.High?40:12); break;
                case HardwareComponent.Storage:
                    Add(assessments[HardwarePotentialCause.StorageController],evidence,
                        evidence.Severity is HardwareEvidenceSeverity.Critical or HardwareEvidenceSeverity.High?30:8); break;
                // Power delivery and thermal items add a flat 25 at any severity.
                case HardwareComponent.PowerDelivery:
                    // Never turn PSU Kernel-Power stress crashes into a direct PSU conclusion.
                    Add(assessments[HardwarePotentialCause.PsuOrPowerDelivery],evidence,25); break;
                case HardwareComponent.Thermal:
                    Add(assessments[HardwarePotentialCause.CoolingSystem],evidence,25); break;
            }
        }
        // The deduction is applied after this result's own evidence. Because results are processed
        // in run order, evidence from a later result can raise the score again.
        if(result.Status==HardwareTestStatus.Passed)
        {
            switch(result.Component)
            {
                case HardwareComponent.GpuCore:Against(assessments[HardwarePotentialCause.GpuCoreHardware],result.DisplayName+" passed with verified workload."); break;
                case HardwareComponent.CpuCore:
                    Against(assessments[HardwarePotentialCause.CpuCore],result.DisplayName+" passed verified calculations."); break;
                case HardwareComponent.SystemRam:Against(assessments[HardwarePotentialCause.SystemRam],result.DisplayName+" passed within in-Windows limits."); break;
                case HardwareComponent.Storage:Against(assessments[HardwarePotentialCause.StorageController],result.DisplayName+" did not detect safe read/write verification errors."); break;
            }
        }
    }

    private static void Add(HardwareCauseAssessment assessment,HardwareEvidence evidence,double weight)
    {
        // For example, weight 40 with reliability 0.05 (raised to 0.10) and reproducibility 0
        // (raised to 1) adds 4. Reliability above 1 is cut to 1.
        var reliability=Math.Clamp(evidence.Reliability,0.10,1); // Floor so no weak source is completely ignored.
        // Reproducibility 0 means single observation — always count at least 1.
        var repro=Math.Max(1,evidence.Reproducibility);
        assessment.Confidence+=weight*reliability*repro;
        // The observed value stands in when the description is empty.
        assessment.Supporting.Add(evidence.Description.Length>0?evidence.Description:evidence.ObservedValue);
    }

    private static void Against(HardwareCauseAssessment assessment,string reason)
    {
        // For example, 31.5 becomes 16.5, while 10 stops at 0. Each passing result deducts again.
        assessment.Confidence=Math.Max(0,assessment.Confidence-15); // Contradictory test lowers P, but does not erase independent evidence.
        assessment.Against.Add(reason);
    }

    /// <summary>
    /// Lower bounds are inclusive, so exactly 35 is "Possible instability" and exactly 0 is "No
    /// issue detected".
    /// </summary>
    private static string ClassifyConfidence(double confidence)=>confidence switch
    {
        >=85=>"Hardware fault strongly suspected",
        >=65=>"Likely instability",
        >=35=>"Possible instability",
        >0=>"Weak signal",
        _=>"No issue detected"
    };

    private static string BuildConclusion(HardwareCauseAssessment assessment)
    {
        if(assessment.Confidence>=85)
            return $"{assessment.Cause} is strongly suspected, but component replacement or repeat testing is still recommended before calling it confirmed.";
        if(assessment.Confidence>=65)
            return $"{assessment.Cause} is likely based on repeatable evidence, but alternatives remain.";
        if(assessment.Confidence>=35)
            return $"{assessment.Cause} is possible. More controlled/repeated testing is needed.";
        // Below 35 the text depends on supporting evidence rather than the score, so a cause with
        // evidence that passes pulled down to 0 still reads "Weak evidence only".
        if(assessment.Supporting.Count==0)
            return "Not supported by current validation evidence.";
        return "Weak evidence only. Do not replace hardware from this signal alone.";
    }
}
