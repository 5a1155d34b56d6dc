/*
 * Lists the available hardware tests with their display metadata and maps each test id to a new
 * test instance. All and Create carry the same fifteen ids, so any id taken from All can be turned
 * into a runnable test by Create. Estimated durations are parsed out of the human-readable range
 * text once, while the list is built.
 */
using System.Text.RegularExpressions;

namespace AlleVex.Core.HardwareValidation;

public static class HardwareTestCatalog
{
    /// <summary>
    /// Built once by the static initializer and kept in this order. Only the combined CPU + GPU
    /// power entry passes consent = true.
    /// </summary>
    public static IReadOnlyList<HardwareTestDescriptor> All { get; } = new List<HardwareTestDescriptor>
    {
        D("cpu-comprehensive", "CPU", "Complete CPU validation", "Single-core, all-core, integer, floating-point, SIMD, cache and fixed checksum verification.", "Medium-high CPU", "~1-3 min"),
        D("cpu-singlecore", "CPU", "Single-core + affinity", "Pinned logical-worker checksum verification.", "One CPU thread", "~20-60 sec"),
        D("cpu-allcore", "CPU", "All-core integer", "Verified workload on every logical worker.", "High CPU", "~30-90 sec"),
        D("cpu-integer", "CPU", "Integer verification", "Prime checksum against an independent fixed result.", "Low-medium CPU", "~15-30 sec"),
        D("cpu-floatingpoint", "CPU", "Floating-point verification", "Bounded numerical series with a mathematical expected result.", "Medium CPU", "~20-45 sec"),
        D("cpu-simd", "CPU", "SIMD verification", "Hardware-vector output compared element-by-element with scalar output.", "Medium CPU/SIMD", "~20-45 sec"),
        D("cpu-cache", "CPU", "Cache + checksum", "Repeated cache-line access followed by fixed SHA-256 verification.", "Medium CPU/cache", "~20-45 sec"),
        D("ram-full-pattern-verification", "RAM", "Allocated RAM full patterns", "Zeros, ones, alternating, walking, address and pseudo-random patterns with every byte verified.", "Selected available RAM", "~2-20 min"),
        D("gpu-opencl-compute-render", "GPU", "GPU compute + render", "OpenCL deterministic compute/readback plus WinSAT Direct3D render when available.", "Medium-high GPU", "~1-4 min"),
        D("gpu-vram-pattern-readback", "GPU", "VRAM pattern readback", "Eight real GPU-buffer patterns with full readback verification and mismatch retest.", "Selected VRAM traffic", "~2-10 min"),
        D("power-delivery-cpuonly", "PSU/Power Delivery", "CPU-only power load", "Verified CPU load with safety telemetry and instability indicators.", "High CPU", "~10-60 sec"),
        D("power-delivery-gpuonly", "PSU/Power Delivery", "GPU-only power load", "Verified GPU compute load with reset/WHEA/thermal correlation.", "High GPU", "~10-60 sec"),
        D("power-delivery-combined", "PSU/Power Delivery", "Combined CPU + GPU load", "Explicitly approved combined load. Reports indicators only; never proves PSU failure.", "Very high combined", "~10-60 sec", true),
        D("storage-health-read-checksum", "Disks", "SMART/NVMe + safe reads", "Storage Management health, reliability counters, event XML and checksum reads. Temporary write is optional.", "Low storage I/O", "~1-5 min"),
        D("thermal-telemetry-validation", "Sensors", "Sensor availability", "Five live reads from safe Windows/vendor providers; missing sensors remain Unavailable.", "No artificial load", "~5 sec")
    };

    /// <summary>
    /// Returns a fresh instance on every call, and the CPU and power tests get their mode through
    /// the constructor. Matching is exact and case-sensitive, and any other id gives null, which
    /// TestPlanBuilder skips.
    /// </summary>
    public static IHardwareValidationTest? Create(string testId) => testId switch
    {
        "cpu-comprehensive" => new CpuValidationTest(CpuValidationMode.Comprehensive),
        "cpu-singlecore" => new CpuValidationTest(CpuValidationMode.SingleCore),
        "cpu-allcore" => new CpuValidationTest(CpuValidationMode.AllCore),
        "cpu-integer" => new CpuValidationTest(CpuValidationMode.Integer),
        "cpu-floatingpoint" => new CpuValidationTest(CpuValidationMode.FloatingPoint),
        "cpu-simd" => new CpuValidationTest(CpuValidationMode.Simd),
        "cpu-cache" => new CpuValidationTest(CpuValidationMode.Cache),
        "ram-full-pattern-verification" => new MemoryValidationTest(),
        "gpu-opencl-compute-render" => new GpuCoreValidationTest(),
        "gpu-vram-pattern-readback" => new VramValidationTest(),
        "power-delivery-cpuonly" => new PowerDeliveryValidationTest(PowerLoadMode.CpuOnly),
        "power-delivery-gpuonly" => new PowerDeliveryValidationTest(PowerLoadMode.GpuOnly),
        "power-delivery-combined" => new PowerDeliveryValidationTest(PowerLoadMode.Combined),
        "storage-health-read-checksum" => new StorageValidationTest(),
        "thermal-telemetry-validation" => new ThermalValidationTest(),
        _ => null
    };

    /// <summary>
    /// Short factory for catalog rows: the duration text is kept only as a parsed TimeSpan, and
    /// consent defaults to false.
    /// </summary>
    private static HardwareTestDescriptor D(string id, string category, string name, string description, string load, string duration, bool consent = false)
        => new()
        {
            TestId = id,
            Category = category,
            DisplayName = name,
            Description = description,
            EstimatedLoad = load,
            EstimatedDuration = ParseDuration(duration),
            RequiresExplicitConsent = consent
        };

    /// <summary>
    /// Takes the last number in the text as the estimate, so a range yields its upper bound. For
    /// example, "~1-3 min" gives numbers [1, 3] and returns 3 minutes, "~20-60 sec" gives 60
    /// seconds, and "~5 sec" gives 5 seconds.
    /// </summary>
    private static TimeSpan ParseDuration(string text)
    {
        // Collects every run of digits in order; the unit words are not parsed here.
        var numbers = Regex.Matches(text, @"\d+").Select(m => int.Parse(m.Value)).ToArray();
        // Any text containing "min", in any case, is read as minutes; everything else is read as
        // seconds.
        if (text.Contains("min", StringComparison.OrdinalIgnoreCase))
        {
            // With no digits in the text, minutes fall back to 1.
            return TimeSpan.FromMinutes(numbers.LastOrDefault(1));
        }

        // With no digits in the text, seconds fall back to 30.
        return TimeSpan.FromSeconds(numbers.LastOrDefault(30));
    }
}
