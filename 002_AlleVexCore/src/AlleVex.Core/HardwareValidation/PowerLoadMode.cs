/*
 * What a power load stresses: CPU, GPU or both together.
 */
namespace AlleVex.Core.HardwareValidation;

public enum PowerLoadMode
{
    CpuOnly = 0,
    GpuOnly = 1,
    Combined = 2,
}
