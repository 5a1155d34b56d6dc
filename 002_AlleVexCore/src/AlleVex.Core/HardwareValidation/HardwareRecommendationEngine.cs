/*
 * Turns a finished run into advice text. A safety-stop warning comes first if any result was
 * safety-stopped, then cause-specific steps for each cause whose assessment reaches 35, the
 * scorer's "Possible instability" threshold. Lines appear in the fixed order of the checks, not by
 * confidence. The results and assessments are only read, never changed.
 */
namespace AlleVex.Core.HardwareValidation;

public sealed class HardwareRecommendationEngine
{
    public List<string> BuildRecommendations(HardwareValidationRun run)
    {
        var recommendations=new List<string>();
        // The safety-stop line does not stop the cause checks below, so it can appear alongside
        // cause-specific advice.
        if(run.Results.Any(r=>r.Status==HardwareTestStatus.SafetyStopped))
            recommendations.Add("Review the safety stop reason before running more tests. Do not increase limits just to force a pass.");
        // With an empty CauseAssessments list none of these checks match, so only the safety-stop
        // line or the generic lines can result.
        if(run.CauseAssessments.Any(a=>a.Cause==HardwarePotentialCause.GpuVram && a.Confidence>=35))
        {
            recommendations.Add("Repeat VRAM validation with the same settings to confirm reproducibility.");
            recommendations.Add("Test the GPU in another known-good PC or test a known-good GPU in this PC before replacing hardware.");
        }
        if(run.CauseAssessments.Any(a=>a.Cause==HardwarePotentialCause.SystemRam && a.Confidence>=35))
        {
            recommendations.Add("Repeat memory validation with XMP/EXPO disabled manually in BIOS, then compare results.");
            recommendations.Add("Run MemTest86 outside Windows for confirmation because in-Windows tests cannot cover all memory.");
        }
        if(run.CauseAssessments.Any(a=>a.Cause==HardwarePotentialCause.PsuOrPowerDelivery && a.Confidence>=35))
            recommendations.Add("Do not replace the PSU solely from software evidence. Confirm with a known-good PSU, cable reseat, or measuring equipment.");
        if(run.CauseAssessments.Any(a=>a.Cause==HardwarePotentialCause.StorageController && a.Confidence>=35))
            recommendations.Add("Back up important data, check SMART/NVMe health, update storage controller/chipset drivers, and repeat a non-destructive read verification.");
        if(run.CauseAssessments.Any(a=>a.Cause==HardwarePotentialCause.CpuCore && a.Confidence>=35))
            recommendations.Add("Remove CPU overclock/undervolt, update BIOS/chipset, then repeat the CPU validation with the same settings to confirm reproducibility.");
        if(run.CauseAssessments.Any(a=>a.Cause==HardwarePotentialCause.GpuCoreHardware && a.Confidence>=35))
            recommendations.Add("Clean install the GPU driver, remove GPU overclock/undervolt, then repeat GPU core validation before replacing hardware.");
        if(run.CauseAssessments.Any(a=>a.Cause==HardwarePotentialCause.CoolingSystem && a.Confidence>=35))
            recommendations.Add("Clean dust, verify all fans, cooler mounting and thermal paste, then repeat the test while watching temperatures.");
        // The generic lines are added only when nothing else was, so a safety stop alone
        // suppresses them.
        if(recommendations.Count==0)
        {
            recommendations.Add("No strong hardware instability was detected. Keep Monitoring Mode enabled if the problem is intermittent.");
            recommendations.Add("Repeat the same validation after any BIOS, driver, XMP/EXPO or hardware configuration change so results can be compared.");
        }
        // Distinct keeps each line at most once in the returned list.
        return recommendations.Distinct().ToList();
    }
}
