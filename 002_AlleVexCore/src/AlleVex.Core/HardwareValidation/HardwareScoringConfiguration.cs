/*
 * Supplies per-cause tables of named evidence signals with integer weights, where a positive value
 * counts toward a potential cause and a negative value counts against it. Only GpuVram, CpuCore,
 * PsuOrPowerDelivery and StorageController have tables here; the other causes get none.
 */
namespace AlleVex.Core.HardwareValidation;

public sealed class HardwareScoringConfiguration
{
    /// <summary>
    /// Each instance calls CreateDefaultWeights for itself, so changing one configuration's tables
    /// does not touch another's.
    /// </summary>
    public Dictionary<HardwarePotentialCause, Dictionary<string, int>> Weights { get; init; } = CreateDefaultWeights();

    /// <summary>
    /// Builds new dictionaries on every call. The keys are plain strings with the default comparer,
    /// so a signal name must match exactly, including case, to pick up its weight.
    /// </summary>
    public static Dictionary<HardwarePotentialCause, Dictionary<string, int>> CreateDefaultWeights() => new()
    {
        [HardwarePotentialCause.GpuVram] = new()
        {
            ["reproducible-vram-mismatch"] = 45,
            ["same-address-range"] = 25,
            ["multiple-driver-versions"] = 20,
            ["normal-temperature"] = 15,
            ["extended-vram-pass"] = -30,
            ["single-game-only"] = -20
        },
        [HardwarePotentialCause.CpuCore] = new()
        {
            ["same-core-calculation-error"] = 40,
            ["whea-cache-hierarchy"] = 35,
            ["same-apic-id"] = 25,
            ["bios-defaults"] = 15,
            ["memory-test-pass"] = 10,
            ["per-core-pass"] = -30,
            ["undervolt-disabled-fix"] = -20
        },
        [HardwarePotentialCause.PsuOrPowerDelivery] = new()
        {
            ["combined-load-shutdown"] = 30,
            ["cpu-gpu-only-pass"] = 20,
            ["no-bugcheck"] = 15,
            ["normal-temperatures"] = 15,
            ["telemetry-ended-instantly"] = 10,
            ["gpu-driver-reset"] = -30,
            ["cpu-whea-exists"] = -25,
            ["known-good-psu-still-fails"] = -20
        },
        [HardwarePotentialCause.StorageController] = new()
        {
            ["disk-timeout-reset"] = 35,
            ["storport-reset"] = 30,
            ["ntfs-corruption"] = 25,
            ["ntfs-healthy-event"] = -20,
            ["smart-healthy"] = -10
        }
    };
}
