/*
 * Lists the CPU workload modes, each with a fixed integer value.
 */
namespace AlleVex.Core.HardwareValidation;

public enum CpuValidationMode
{
    SingleCore = 0,
    AllCore = 1,
    Integer = 2,
    FloatingPoint = 3,
    Simd = 4,
    Cache = 5,
    Comprehensive = 6,
}
